/*
 * Loads an asset by name from Resources, then from AssetBundleManager with ".prefab" appended, and
 * returns null if neither yields it.
 */
using System;
using UnityEngine;

public class PrefabLoader
{
    public static T Load<T>(string strName) where T : UnityEngine.Object
    {
        T prefab = Resources.Load<T>(strName);
        if (prefab != null)
            return prefab;

        prefab = AssetBundleManager.Load<T>(strName + ".prefab");
        if (prefab != null)
            return prefab;

        return null;
    }
}
