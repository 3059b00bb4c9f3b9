/*
 * Makes each triangle of a mesh renderer's first submesh a shadow caster. CShadow checks the mesh,
 * caches its vertices, first UV set and indices, and returns the triangle count; GetShadowInfo
 * reads triangle iShadow from that cache, so CShadow must run first. FTryGetGPUShadowInfo instead
 * hands over the whole mesh, material and transform.
 */
using System.Collections.Generic;
using UnityEngine;

public class MeshShadowCaster : ShadowCaster {
	public MeshRenderer sourceMesh;

	List<Vector3> m_aryPos;
	List<Vector2> m_aryUv;
	List<int> m_aryiPos;

#region overrides

	override protected int CShadow() {
		if (sourceMesh == null || !sourceMesh.enabled) {
			return 0;
		}
		var meshfil = sourceMesh.GetComponent<MeshFilter>();
		if (meshfil == null) {
			return 0;
		}
		var mesh = meshfil.mesh;
		if (mesh == null) {
			return 0;
		}
		// Only triangles are accepted, since indices are read in groups of three.
		if (mesh.GetTopology(0) != MeshTopology.Triangles) {
			return 0;
		}
		if (m_aryPos == null) {
			m_aryPos = new List<Vector3>();
			m_aryUv = new List<Vector2>();
			m_aryiPos = new List<int>();
		}
		mesh.GetVertices(m_aryPos);
		mesh.GetUVs(0, m_aryUv);
		mesh.GetTriangles(m_aryiPos, 0);
		return m_aryiPos.Count / 3;
	}

	override protected void GetShadowInfo(int iShadow, ref ShadowableObjectInfo soi) {
		CreateShadowInfo(3, ref soi);
		if (sourceMesh == null || !sourceMesh.enabled) {
			return;
		}
		// Without a Texture2D main texture, soi keeps only what CreateShadowInfo set up.
		soi.tex = sourceMesh.material.mainTexture as Texture2D;
		if (soi.tex == null) {
			return;
		}
		var xfrm = sourceMesh.transform;
		Vector2 size;
		// UVs are scaled to texel coordinates of the main texture.
		size.x = soi.tex.width;
		size.y = soi.tex.height;
		var iPos = iShadow * 3;
		for (int i = 0; i < 3; i++) {
			soi.aPos[i] = xfrm.TransformPoint(m_aryPos[m_aryiPos[iPos + i]]);
			soi.aSt[i] = Vector2.Scale(m_aryUv[m_aryiPos[iPos + i]], size);
		}
		// The normal's sign follows the triangle's winding.
		soi.nrm = Vector3.Cross(
			soi.aPos[1] - soi.aPos[0],
			soi.aPos[2] - soi.aPos[0]).normalized;
	}

	override protected bool FTryGetGPUShadowInfo(ref GPUShadowableObjectInfo gsoi) {
		if (sourceMesh == null || !sourceMesh.enabled) {
			return false;
		}
		var meshfil = sourceMesh.GetComponent<MeshFilter>();
		if (meshfil == null) {
			return false;
		}
		var mesh = meshfil.mesh;
		if (mesh == null) {
			return false;
		}
		if (mesh.GetTopology(0) != MeshTopology.Triangles) {
			return false;
		}
		gsoi.matrix = sourceMesh.transform.localToWorldMatrix;
		gsoi.mat = sourceMesh.material;
		gsoi.mesh = mesh;
		return true;
	}

#endregion
}
