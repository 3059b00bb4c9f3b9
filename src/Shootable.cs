using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Something that can be shot (clicked): a flat shape in this object's local XY plane, either a
/// polygon (points) or a triangle set. A shot is a ray; the nearest hit among the active
/// shootables raises its onShoot and then onShootAnything with the world hit point. A fresh
/// press on the world (WorldInteraction) is shot through the world camera.
/// </summary>
public class Shootable : MonoBehaviour {
	public Vector2[] points;
	public Action<Vector3> onShoot;
	public static Action<Vector3> onShootAnything;

	Vector2[] m_aPosTri;
	ushort[] m_aiTri;

	static List<Shootable> s_aryShootable = new List<Shootable>();
	static bool s_fWasDragging;

	void Awake() {
		s_aryShootable.Add(this);
	}

	void OnDestroy() {
		s_aryShootable.Remove(this);
	}

	protected virtual void Start() {
	}

	// The first shootable to look in a frame turns a new press into the shot.
	void LateUpdate() {
		Camera cam = UpRender.worldCamera;
		if (cam == null) {
			return;
		}
		bool fDragging = WorldInteraction.isDragging;
		if (fDragging == s_fWasDragging) {
			return;
		}
		s_fWasDragging = fDragging;
		if (fDragging) {
			ShootAt(cam.ScreenPointToRay((Vector3)WorldInteraction.dragPosition));
		}
	}

	public void SetPoly(Vector2[] aPos) {
		points = aPos;
		m_aiTri = null;
	}

	// Sprite mesh triangles; scale is the sprite's, since this object does not share its scale.
	public void SetTriangles(Vector2[] aPos, ushort[] aiTri, Vector3 scale) {
		m_aPosTri = new Vector2[aPos.Length];
		for (int i = 0; i < aPos.Length; i++) {
			m_aPosTri[i] = Vector2.Scale(aPos[i], scale);
		}
		m_aiTri = aiTri;
		points = null;
	}

	public Bounds localBounds {
		get {
			Vector2[] aPos = m_aiTri != null ? m_aPosTri : points;
			Bounds bounds = new Bounds();
			if (aPos == null || aPos.Length == 0) {
				return bounds;
			}
			Vector2 posMin = aPos[0], posMax = aPos[0];
			foreach (Vector2 pos in aPos) {
				posMin = Vector2.Min(posMin, pos);
				posMax = Vector2.Max(posMax, pos);
			}
			bounds.SetMinMax(posMin, posMax);
			return bounds;
		}
	}

	public static void ShootAt(Ray ray) {
		Vector3 posOrigin = ray.GetPoint(0);
		Shootable shootableHit = null;
		Vector3 posHit = Vector3.zero;
		float sSqrHit = float.MaxValue;
		foreach (Shootable shootable in s_aryShootable) {
			Vector3 pos;
			if (shootable == null || !shootable.isActiveAndEnabled || !FDetectHit(shootable, ray, out pos)) {
				continue;
			}
			float sSqr = (pos - posOrigin).sqrMagnitude;
			if (sSqr < sSqrHit) {
				sSqrHit = sSqr;
				shootableHit = shootable;
				posHit = pos;
			}
		}
		if (shootableHit != null) {
			shootableHit.Shoot(posHit);
		}
	}

	// A shot at the middle of the shape, for menus driven without a pointer.
	public void FakeOnShoot() {
		Shoot(transform.TransformPoint(localBounds.center));
	}

	void Shoot(Vector3 pos) {
		onShoot?.Invoke(pos);
		onShootAnything?.Invoke(pos);
	}

	/// <summary>
	/// Meets the ray with the local z = 0 plane (either side, in front of the ray's origin) and
	/// tests the meeting point against the shape; pos is that point in world space.
	/// </summary>
	public static bool FDetectHit(Shootable shootable, Ray ray, out Vector3 pos) {
		pos = Vector3.zero;
		Transform xfm = shootable.transform;
		Vector3 posOrigin = xfm.InverseTransformPoint(ray.GetPoint(0));
		Vector3 dPos = xfm.InverseTransformPoint(ray.GetPoint(1)) - posOrigin;
		if (Mathf.Abs(dPos.z) < 1e-6f) {
			return false;
		}
		float t = -posOrigin.z / dPos.z;
		if (t < 0) {
			return false;
		}
		Vector2 posLocal = new Vector2(posOrigin.x + dPos.x * t, posOrigin.y + dPos.y * t);
		if (!shootable.FContains(posLocal)) {
			return false;
		}
		pos = xfm.TransformPoint(posLocal);
		return true;
	}

	bool FContains(Vector2 pos) {
		if (m_aiTri != null) {
			for (int i = 0; i + 2 < m_aiTri.Length; i += 3) {
				if (FInTriangle(pos, m_aPosTri[m_aiTri[i]], m_aPosTri[m_aiTri[i + 1]], m_aPosTri[m_aiTri[i + 2]])) {
					return true;
				}
			}
			return false;
		}
		if (points == null) {
			return false;
		}
		// Even-odd rule: inside when a ray to +x crosses the outline an odd number of times.
		bool fIn = false;
		for (int i = 0, j = points.Length - 1; i < points.Length; j = i++) {
			Vector2 pos0 = points[i], pos1 = points[j];
			if ((pos0.y > pos.y) != (pos1.y > pos.y) && pos.x < pos0.x + (pos1.x - pos0.x) * (pos.y - pos0.y) / (pos1.y - pos0.y)) {
				fIn = !fIn;
			}
		}
		return fIn;
	}

	// Inside or on the edge, whichever way the triangle winds.
	static bool FInTriangle(Vector2 pos, Vector2 pos0, Vector2 pos1, Vector2 pos2) {
		float d0 = Cross(pos1 - pos0, pos - pos0);
		float d1 = Cross(pos2 - pos1, pos - pos1);
		float d2 = Cross(pos0 - pos2, pos - pos2);
		return !((d0 < 0 || d1 < 0 || d2 < 0) && (d0 > 0 || d1 > 0 || d2 > 0));
	}

	static float Cross(Vector2 v0, Vector2 v1) {
		return v0.x * v1.y - v0.y * v1.x;
	}

	protected virtual void OnDrawGizmos() {
		if (points == null) {
			return;
		}
		Gizmos.color = Color.yellow;
		for (int i = 0, j = points.Length - 1; i < points.Length; j = i++) {
			Gizmos.DrawLine(transform.TransformPoint(points[j]), transform.TransformPoint(points[i]));
		}
	}
}
