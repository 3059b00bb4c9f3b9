using UnityEngine;

/// <summary>
/// Loads a text file of the game's data by its resource path without extension ("game/data"): from
/// Resources, or failing that from the asset bundles, which keep it under its extension.
/// </summary>
public static class TextLoader {
	public static TextAsset Load(string strPath, string strExt) {
		TextAsset ta = LoadIfPresent(strPath, strExt);
		if (ta == null) {
			Debug.LogError("TextLoader: [" + strPath + strExt + "] wasn't found");
		}
		return ta;
	}

	public static TextAsset LoadIfPresent(string strPath, string strExt) {
		TextAsset ta = Resources.Load<TextAsset>(strPath);
		if (ta == null) {
			ta = AssetBundleManager.Load<TextAsset>(strPath + strExt);
		}
		return ta;
	}
}
