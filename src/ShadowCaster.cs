using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Base of the shadow casters. Each frame it gathers the caster's polygons (CShadow,
/// GetShadowInfo) and throws each one away from every active shadow-casting LightSource onto
/// the floor, or onto the back wall when that stands in the way and is vertical, as the
/// WestOfLoathing shadow tunables say. The shadow geometry goes to this object's MeshFilter, if
/// it has one; drawing is the renderer's business.
/// </summary>
public abstract class ShadowCaster : MonoBehaviour {
	const float BACK_WALL_Z = 384f;

	public ShadowGroup group { get; set; }
	public bool hasShadow { get; private set; }	// it had polygons last frame
	public float yBottom { get; private set; }	// their lowest point

	ShadowableObjectInfo m_soi;
	List<Vector3> m_aryPos = new List<Vector3>();
	List<Vector2> m_aryUv = new List<Vector2>();
	List<int> m_aryiPos = new List<int>();
	Vector3[] m_aPosShadow;
	Mesh m_mesh;

	protected abstract int CShadow();
	protected abstract void GetShadowInfo(int iShadow, ref ShadowableObjectInfo soi);

	// A renderer that projects on the GPU asks for this first; only mesh casters can give it.
	protected virtual bool FTryGetGPUShadowInfo(ref GPUShadowableObjectInfo gsoi) {
		return false;
	}

	protected void CreateShadowInfo(int cPoints, ref ShadowableObjectInfo soi) {
		if (soi.aPos == null || soi.aPos.Length != cPoints) {
			soi.aPos = new Vector3[cPoints];
			soi.aSt = new Vector2[cPoints];
		}
		soi.tex = null;
		soi.nrm = Vector3.zero;
	}

	void LateUpdate() {
		m_aryPos.Clear();
		m_aryUv.Clear();
		m_aryiPos.Clear();
		// Shadows fall on the floor, or from the bottom on the group's (or this caster's) lowest point.
		float yFloor = !WestOfLoathing.SHADOW_CAST_FROM_BOTTOM ? 0 : group != null ? group.yFloor : yBottom;
		float yMin = float.MaxValue;
		int cShadow = CShadow();
		for (int iShadow = 0; iShadow < cShadow; iShadow++) {
			GetShadowInfo(iShadow, ref m_soi);
			float yTop = float.MinValue;
			foreach (Vector3 pos in m_soi.aPos) {
				yMin = Mathf.Min(yMin, pos.y);
				yTop = Mathf.Max(yTop, pos.y);
			}
			foreach (LightSource light in LightSource.lights) {
				if (light != null && light.castShadows && light.active) {
					AddShadow(PosLight(light, yTop), yFloor);
				}
			}
		}
		hasShadow = cShadow > 0;
		if (hasShadow) {
			yBottom = yMin;
		}
		if (m_mesh == null) {
			m_mesh = new Mesh();
			MeshFilter meshfil = GetComponent<MeshFilter>();
			if (meshfil != null) {
				meshfil.mesh = m_mesh;
			}
		}
		m_mesh.Clear();
		m_mesh.vertices = m_aryPos.ToArray();
		m_mesh.uv = m_aryUv.ToArray();
		m_mesh.triangles = m_aryiPos.ToArray();
	}

	// The light is held at least the minimum height over the polygon's top and the minimum
	// floor distance from the caster, so shadows never stretch without end.
	Vector3 PosLight(LightSource light, float yTop) {
		Vector3 pos = light.transform.position;
		Vector3 posCaster = transform.position;
		pos.y = Mathf.Max(pos.y, yTop + WestOfLoathing.MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER);
		Vector2 dXz = new Vector2(pos.x - posCaster.x, pos.z - posCaster.z);
		float sMin = WestOfLoathing.MIN_LIGHT_XZ_FROM_SHADOW_CASTER;
		if (dXz.magnitude < sMin) {
			dXz = (dXz.sqrMagnitude > 0 ? dXz.normalized : Vector2.right) * sMin;
			pos.x = posCaster.x + dXz.x;
			pos.z = posCaster.z + dXz.y;
		}
		return pos;
	}

	// One polygon's shadow from one light, as a triangle fan in local space; none if any corner
	// has nowhere to fall.
	void AddShadow(Vector3 posLight, float yFloor) {
		int cPos = m_soi.aPos.Length;
		if (m_aPosShadow == null || m_aPosShadow.Length != cPos) {
			m_aPosShadow = new Vector3[cPos];
		}
		for (int i = 0; i < cPos; i++) {
			if (!FProject(posLight, m_soi.aPos[i], yFloor, out m_aPosShadow[i])) {
				return;
			}
		}
		Vector2 sizeTex = m_soi.tex != null ? new Vector2(m_soi.tex.width, m_soi.tex.height) : Vector2.one;
		int iPos0 = m_aryPos.Count;
		for (int i = 0; i < cPos; i++) {
			m_aryPos.Add(transform.InverseTransformPoint(m_aPosShadow[i]));
			m_aryUv.Add(m_soi.aSt[i] / sizeTex);
			if (i >= 2) {
				m_aryiPos.Add(iPos0);
				m_aryiPos.Add(iPos0 + i - 1);
				m_aryiPos.Add(iPos0 + i);
			}
		}
	}

	// Where the line from the light through pos lands beyond pos: the floor at yFloor, or the back
	// wall first if it is vertical. Climbing the wall upward is refused under DONT_SHADOW_UPWARD.
	static bool FProject(Vector3 posLight, Vector3 pos, float yFloor, out Vector3 posShadow) {
		posShadow = pos;
		Vector3 dPos = pos - posLight;
		float t = dPos.y < 0 ? (yFloor - posLight.y) / dPos.y : float.MaxValue;
		if (WestOfLoathing.VERTICAL_BACK_SHADOW_WALL && dPos.z > 0) {
			t = Mathf.Min(t, (BACK_WALL_Z - posLight.z) / dPos.z);
		}
		if (t == float.MaxValue || (dPos.y >= 0 && WestOfLoathing.DONT_SHADOW_UPWARD)) {
			return false;
		}
		posShadow = posLight + dPos * Mathf.Max(t, 1);
		return true;
	}
}
