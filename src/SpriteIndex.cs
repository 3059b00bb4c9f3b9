/*
 * Asset that maps sprite names to sprites. Before saving, the dictionary is flattened into the
 * serialized sprites array. OnEnable rebuilds the dictionary from that array, keyed by each
 * sprite's name, and then drops the array.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "NewSpriteIndex", menuName = "Sprite Index")]
public class SpriteIndex : ScriptableObject, ISerializationCallbackReceiver
{
    public string[] aStrPrefix { get { return prefixes; } }

    public Sprite SprForName(string strName)
	{
        Sprite spr;
        bool success = spritemap.TryGetValue(strName, out spr);
        if (!success) return null;
        else return spr;
	}

    public void OnBeforeSerialize()
    {
        // A null or empty map saves as a null array, and OnEnable then leaves the map empty.
        if (spritemap == null || spritemap.Count == 0)
        {
            sprites = null;
            return;
        }

        sprites = new Sprite[spritemap.Count];
        int i = 0;
        foreach (Sprite spr in spritemap.Values)
        {
            sprites[i] = spr;
            i++;
        }
    }

    public void OnAfterDeserialize()
    {
    }

    public void OnEnable()
    {
        spritemap = new Dictionary<string, Sprite>();
        if (sprites == null) return;

        foreach (Sprite spr in sprites)
        {
            // Null entries are skipped; a later sprite with the same name overwrites an earlier
            // one.
            if (spr != null) spritemap[spr.name] = spr;
        }

        sprites = null;
    }

    public Dictionary<string, Sprite> spritemap;

    [SerializeField]
    private Sprite[] sprites;

    [SerializeField]
    private string[] prefixes;
}
