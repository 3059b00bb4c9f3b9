/*
 * Defines a quadratic Bezier curve through three control points in local space and maps a
 * parameter u from 0 to 1 to world positions and unit tangents. Tangents are found by finite
 * difference with a step of TANGENT_DU. Gizmos draw the curve in ten segments, with cubes at the
 * control points.
 */
using UnityEngine;

public class RowOfStuff : MonoBehaviour {
	public Vector3 pos0, pos1, pos2;

	/// <summary>
	/// Sums the legs of the control polygon, which is an upper bound on the curve's true length;
	/// for example, legs of 3 and 4 give 7.
	/// </summary>
	public float length {
		get {
			return (pos1-pos0).magnitude + (pos2-pos1).magnitude;
		}
	}

	public Vector3 PosFromU( float u) {
		Transform transform = base.transform;
		return transform.TransformPoint( PosLocalFromU( u));
	}

	public Vector3 PosLocalFromU( float u) {
		// Nested lerps give the quadratic Bezier; for example, u = 0.5 gives 0.25*pos0 + 0.5*pos1
		// + 0.25*pos2.
		return Vector3.Lerp( Vector3.Lerp( pos0, pos1, u), Vector3.Lerp( pos1, pos2, u), u);
	}

	public Vector3 TangentFromU( float u) {
		Vector3 posMe = PosLocalFromU( u);
		float uN = u + TANGENT_DU;
		Vector3 vecDt;
		// Above u = 0.99 a forward step would pass 1, so a backward difference is used, with the
		// subtraction reversed so the tangent still points toward increasing u.
		if( uN > 1) {
			uN = u - TANGENT_DU;
			vecDt = posMe - PosLocalFromU( uN);
		} else {
			vecDt = PosLocalFromU( uN) - posMe;
		}
		Transform transform = base.transform;
		// TransformDirection ignores scale, so under non-uniform scale this direction can differ
		// from the one PosAndTangentFromU returns.
		return transform.TransformDirection( vecDt.normalized);
	}

	public void PosAndTangentFromU( float u, out Vector3 pos, out Vector3 tan) {
		pos = PosFromU( u);
		// This version differences world positions, so the tangent includes the transform's scale.
		float uN = u + TANGENT_DU;
		Vector3 vecDt;
		if( uN > 1) {
			uN = u - TANGENT_DU;
			vecDt = pos - PosFromU( uN);
		} else {
			vecDt = PosFromU( uN) - pos;
		}
		tan = vecDt.normalized;
	}

	void OnDrawGizmos() {
		DrawGizmo( Color.grey, Color.grey*0.5f);
	}

	void OnDrawGizmosSelected() {
		DrawGizmo( Color.blue, Color.green);
	}

	void DrawGizmo( Color colBase, Color colAnchor) {
		Transform transform = base.transform;
		Gizmos.color = colAnchor;
		Vector3 posPrev = transform.TransformPoint( pos0);
		Gizmos.DrawWireCube( posPrev, Vector3.one);
		Gizmos.color = colBase;
		for( int i = 1; i < 10; i++) {
			Vector3 pos = PosFromU( i*0.1f);
			Gizmos.DrawLine( posPrev, pos);
			posPrev = pos;
		}
		Vector3 posEnd = transform.TransformPoint( pos2);
		Gizmos.DrawLine( posPrev, posEnd);
		Gizmos.DrawWireCube( posEnd, Vector3.one);
		Gizmos.DrawWireCube( transform.TransformPoint( this.pos1), Vector3.one);
	}

	const float TANGENT_DU = 0.01f;
}
