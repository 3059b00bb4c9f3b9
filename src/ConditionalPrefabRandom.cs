/*
 * On Awake, instantiates one prefab picked at random from the list and parents it under this
 * transform, keeping the prefab's local transform values.
 */
using UnityEngine;

/// <summary>
/// Pick a random game object and instantiate it.
/// </summary>
public class ConditionalPrefabRandom : MonoBehaviour
{
    public GameObject[] prefabs;

    private void Awake()
    {
        if (prefabs == null || prefabs.Length == 0)
        {
            return;
        }

        // The upper bound is excluded, so with 3 prefabs i is 0, 1 or 2; a null entry spawns
        // nothing.
        int i = Random.Range(0, prefabs.Length);

        GameObject gobj = prefabs[i];
        if (gobj != null)
        {
            Transform tfParent = transform;
            GameObject gobjNew = Instantiate(gobj);
            Transform tfNew = gobjNew.transform;
            tfNew.SetParent(tfParent, false);
        }
    }
}
