using UnityEngine;

/// <summary>
/// One shadow-casting polygon from a ShadowCaster: its corners in world space, their texel
/// coordinates in tex, and its face normal.
/// </summary>
public struct ShadowableObjectInfo {
	public Texture2D tex;
	public Vector3[] aPos;
	public Vector2[] aSt;
	public Vector3 nrm;
}
