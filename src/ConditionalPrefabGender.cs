using UnityEngine;

/// <summary>
/// Instantiate an object if we match the sex criteria.
/// </summary>
public class ConditionalPrefabGender : MonoBehaviour
{
    public GameObject femalePrefab;
    public GameObject malePrefab;

    /// <summary>
    /// Spawns one prefab as a sibling with the same local transform; gender 1, also the default,
    /// selects malePrefab.
    /// </summary>
    private void Awake()
    {
        // XXX: For debugability, this should be set to something invalid when not in play mode.
        if (MPlayer.instance == null)
        {
            // Outside a running game no player exists, so nothing is spawned.
            return;
        }

        GameObject gobjPrefab;
        if (MPlayer.instance.GetInt("gender", 1, true) == 1)
        {
            gobjPrefab = malePrefab;
        }
        else
        {
            gobjPrefab = femalePrefab;
        }

        if (gobjPrefab != null)
        {
            GameObject gobjInst = Instantiate(gobjPrefab);
            Transform tfParent = transform;
            Transform tfThis = gobjInst.transform;
            // Parented to this object's parent rather than to this object, so local position,
            // rotation and scale are copied across.
            tfThis.SetParent(tfParent.parent, false);
            tfThis.localPosition = tfParent.localPosition;
            tfThis.localRotation = tfParent.localRotation;
            tfThis.localScale = tfParent.localScale;
        }
    }
}
