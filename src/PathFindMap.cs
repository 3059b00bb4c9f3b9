using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Path finder for the overworld map, in map space, around the box obstacles MapScroll gives it.
/// Paths run straight between the start, the goal and the obstacles' corners (held a little off
/// each box), and the shortest such route is found. Touching a box's edge is not entering it.
/// </summary>
public static class PathFindMap {
	public struct Obstacle {
		public Vector2 min;
		public Vector2 max;
	}

	const float MARGIN = 1f;	// how far corners and cut paths stay off a box

	static List<Obstacle> s_aryObs = new List<Obstacle>();
	static List<Vector2> s_aryPosLast;

	public static void SetObstacles(List<Obstacle> aryObs) {
		s_aryObs = new List<Obstacle>(aryObs);
	}

	/// <summary>
	/// The shortest route from posFrom to posTo, both ends included, or null when either end is
	/// inside an obstacle or the obstacles close the way.
	/// </summary>
	public static List<Vector2> AryposFindPath(Vector2 posFrom, Vector2 posTo) {
		if (FBlocked(posFrom) || FBlocked(posTo)) {
			return null;
		}
		List<Vector2> aryPos = new List<Vector2> { posFrom, posTo };
		foreach (Obstacle ob in s_aryObs) {
			for (int i = 0; i < 4; i++) {
				Vector2 pos = new Vector2(i % 2 == 0 ? ob.min.x - MARGIN : ob.max.x + MARGIN, i < 2 ? ob.min.y - MARGIN : ob.max.y + MARGIN);
				if (!FBlocked(pos)) {
					aryPos.Add(pos);
				}
			}
		}
		// Dijkstra from node 0 (the start) to node 1 (the goal).
		int cPos = aryPos.Count;
		float[] aS = new float[cPos];
		int[] aiPrev = new int[cPos];
		bool[] aFDone = new bool[cPos];
		for (int i = 0; i < cPos; i++) {
			aS[i] = float.MaxValue;
			aiPrev[i] = -1;
		}
		aS[0] = 0;
		while (true) {
			int iCur = -1;
			for (int i = 0; i < cPos; i++) {
				if (!aFDone[i] && aS[i] < float.MaxValue && (iCur < 0 || aS[i] < aS[iCur])) {
					iCur = i;
				}
			}
			if (iCur < 0) {
				return null;
			}
			if (iCur == 1) {
				break;
			}
			aFDone[iCur] = true;
			for (int i = 0; i < cPos; i++) {
				float s = aS[iCur] + (aryPos[i] - aryPos[iCur]).magnitude;
				if (!aFDone[i] && s < aS[i] && UEnter(aryPos[iCur], aryPos[i]) < 0) {
					aS[i] = s;
					aiPrev[i] = iCur;
				}
			}
		}
		List<Vector2> aryPath = new List<Vector2>();
		for (int i = 1; i >= 0; i = aiPrev[i]) {
			aryPath.Insert(0, aryPos[i]);
		}
		s_aryPosLast = aryPath;
		return aryPath;
	}

	/// <summary>
	/// Cuts the path where it first runs into an obstacle, stopping just short of it, and returns
	/// the length cut off: 0 for a clear path, float.MaxValue when it cannot leave its start.
	/// </summary>
	public static float GAdjustPath(List<Vector2> aryPos) {
		if (aryPos.Count == 0 || FBlocked(aryPos[0])) {
			return float.MaxValue;
		}
		for (int i = 1; i < aryPos.Count; i++) {
			Vector2 pos0 = aryPos[i - 1];
			Vector2 pos1 = aryPos[i];
			float u = UEnter(pos0, pos1);
			if (u < 0) {
				continue;
			}
			float s = (pos1 - pos0).magnitude;
			Vector2 posStop = pos0 + (pos1 - pos0) * Mathf.Max(0, u - MARGIN / s);
			float gCut = (pos1 - posStop).magnitude;
			for (int j = i + 1; j < aryPos.Count; j++) {
				gCut += (aryPos[j] - aryPos[j - 1]).magnitude;
			}
			aryPos.RemoveRange(i + 1, aryPos.Count - i - 1);
			aryPos[i] = posStop;
			return i == 1 && u * s <= MARGIN ? float.MaxValue : gCut;
		}
		return 0;
	}

	// The same on a path of Vector3 points (x and y are the map position).
	public static float GAdjustPath(List<Vector3> aryPos) {
		List<Vector2> aryPos2 = aryPos.ConvertAll(pos => (Vector2)pos);
		float g = GAdjustPath(aryPos2);
		aryPos.RemoveRange(aryPos2.Count, aryPos.Count - aryPos2.Count);
		if (aryPos2.Count > 0) {
			aryPos[aryPos2.Count - 1] = aryPos2[aryPos2.Count - 1];
		}
		return g;
	}

	// The last path found, in the space of xfm.
	public static void DrawGizmos(Transform xfm) {
		if (s_aryPosLast == null) {
			return;
		}
		Gizmos.color = Color.green;
		for (int i = 1; i < s_aryPosLast.Count; i++) {
			Gizmos.DrawLine(xfm.TransformPoint(s_aryPosLast[i - 1]), xfm.TransformPoint(s_aryPosLast[i]));
		}
	}

	static bool FBlocked(Vector2 pos) {
		foreach (Obstacle ob in s_aryObs) {
			if (pos.x > ob.min.x && pos.x < ob.max.x && pos.y > ob.min.y && pos.y < ob.max.y) {
				return true;
			}
		}
		return false;
	}

	// The fraction along pos0..pos1 where it first enters any obstacle, or -1 if it never does.
	static float UEnter(Vector2 pos0, Vector2 pos1) {
		float uFirst = -1;
		Vector2 dPos = pos1 - pos0;
		foreach (Obstacle ob in s_aryObs) {
			// Liang-Barsky clip against the open box.
			float u0 = 0, u1 = 1;
			if (FClip(-dPos.x, pos0.x - ob.min.x, ref u0, ref u1) && FClip(dPos.x, ob.max.x - pos0.x, ref u0, ref u1)
				&& FClip(-dPos.y, pos0.y - ob.min.y, ref u0, ref u1) && FClip(dPos.y, ob.max.y - pos0.y, ref u0, ref u1)
				&& (uFirst < 0 || u0 < uFirst)) {
				uFirst = u0;
			}
		}
		return uFirst;
	}

	static bool FClip(float p, float q, ref float u0, ref float u1) {
		if (p == 0) {
			return q > 0;
		}
		float u = q / p;
		if (p < 0) {
			u0 = Mathf.Max(u0, u);
		} else {
			u1 = Mathf.Min(u1, u);
		}
		return u0 < u1;
	}
}
