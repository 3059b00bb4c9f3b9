using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Casts one shadow per triangle of a skinned mesh (a Puppet2D body), baked in its current pose
/// each frame.
/// </summary>
public class SkinnedShadowCaster : ShadowCaster {
	public SkinnedMeshRenderer sourceMesh;

	Mesh m_meshBaked;
	List<Vector3> m_aryPos = new List<Vector3>();
	List<Vector2> m_aryUv = new List<Vector2>();
	List<int> m_aryiPos = new List<int>();

	override protected int CShadow() {
		if (sourceMesh == null || !sourceMesh.enabled) {
			return 0;
		}
		if (m_meshBaked == null) {
			m_meshBaked = new Mesh();
		}
		sourceMesh.BakeMesh(m_meshBaked);
		m_meshBaked.GetVertices(m_aryPos);
		m_meshBaked.GetUVs(0, m_aryUv);
		m_meshBaked.GetTriangles(m_aryiPos, 0);
		return m_aryiPos.Count / 3;
	}

	override protected void GetShadowInfo(int iShadow, ref ShadowableObjectInfo soi) {
		CreateShadowInfo(3, ref soi);
		soi.tex = sourceMesh.material.mainTexture as Texture2D;
		// UVs become texel coordinates of the main texture, as for MeshShadowCaster.
		Vector2 size = soi.tex != null ? new Vector2(soi.tex.width, soi.tex.height) : Vector2.one;
		Transform xfrm = sourceMesh.transform;
		for (int i = 0; i < 3; i++) {
			int iPos = m_aryiPos[iShadow * 3 + i];
			soi.aPos[i] = xfrm.TransformPoint(m_aryPos[iPos]);
			soi.aSt[i] = iPos < m_aryUv.Count ? Vector2.Scale(m_aryUv[iPos], size) : Vector2.zero;
		}
		soi.nrm = Vector3.Cross(
			soi.aPos[1] - soi.aPos[0],
			soi.aPos[2] - soi.aPos[0]).normalized;
	}
}
