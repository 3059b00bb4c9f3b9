/*
 * Positions a side-view camera each frame from the player's x, the level's left and right edges
 * and the nearest interest point, then pulls it back along its view so a fixed width of the x axis
 * shows. The camera moves by a damped spring, or snaps when the jump is too large or Cut was
 * called. All math starts from the unshaken base position; shake is added only to the transform.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class FollowCamera : MonoBehaviour {
	public float moveSpring = 100f;
	public float middleSlack = 0.33333f;
	public float teleportCameraRange = 100f;
	public float interestSlack = 0.85f;
	public float interestSpeed = 600f;
	public float interestTime = 0.5f;
	public float edgeSlop;

	CameraShake m_camshake = new CameraShake();
	Camera m_cam;
	Vector3 m_posBaseLast;
	Vector3 m_posLast;
	Vector3 m_v;

	bool m_fHadInterest;
	float m_xInterest;
	float m_uInterest;
	bool m_fSuppressTeleportDueToInterest;
	bool m_fCut;

	/// <summary>
	/// The next LateUpdate snaps to its target instead of springing or slewing; the flag clears on
	/// that frame.
	/// </summary>
	public void Cut() {
		m_fCut = true;
	}

	void Start() {
		m_cam = GetComponent<Camera>();
		m_posBaseLast = transform.position;
		m_posLast = m_posBaseLast;
	}

	void LateUpdate() {
		// pause updating camera in some edge cases
		if (
			!m_fCut &&
			ClockState.IsPaused(ClockState.Clock.World) ||
			PlayerController.instance == null
		) {
			return;
		}

		// get dts
		float dt = ClockState.Dt(ClockState.Clock.World);

		// we're calculating the movement relative to the old camera position
		var pos0 = m_posBaseLast;
		var pos = pos0;

		/////////////////
		// middle stuff

		// get edge constraints on our position
		var dpos = -pos0;
		dpos.x = 0f;
		// Depth along the view to the line y = z = 0; tan of half the vertical fov times aspect
		// gives the view's horizontal half-width there.
		var cos = Vector3.Dot(transform.forward, dpos);
		var xLeft = Waa.instance != null ? Waa.instance.leftEdge : 0f;
		var xRight = Waa.instance != null ? Waa.instance.rightEdge : 1024f;
		float xMinCam = xLeft - edgeSlop;
		float xMaxCam = xRight + edgeSlop;

		// add in fov slop
		var dxFov = 0f;
		dxFov = Mathf.Tan(m_cam.fieldOfView * Mathf.Deg2Rad * 0.5f) * m_cam.aspect * cos;
		xMinCam += dxFov;
		xMaxCam -= dxFov;

		// When the level is narrower than the view the clamp range collapses, so the camera
		// centers between the edges.
		if (xMinCam >= xMaxCam) {
			pos.x = (xMinCam + xMaxCam) * 0.5f;
		} else {
			var xPlayer = PlayerController.instance.transform.position.x;
			var fHide = (Waa.instance != null && Waa.instance.hidePlayer) || Controls.isPlayerInputDisabled;
			var fHadInterest = false;
			Vector3 posInterest;
			if (Waa.instance != null && Waa.instance.FGetNearestInterestPosition(xPlayer, out posInterest)) {
				var dxInterest = posInterest.x - xPlayer;
				var dxInterestAllow = dxFov * 2f * interestSlack;
				// Interest counts within interestSlack of the full view width from the player, or
				// at any distance while the player is hidden or input is off; unhidden, the camera
				// aims halfway between them.
				if (Mathf.Abs(dxInterest) < dxInterestAllow || fHide) {
					if (!fHide) {
						dxInterest *= 0.5f;
					}
					var xInterest = Mathf.Clamp(xPlayer + dxInterest, xMinCam, xMaxCam);
					if (!m_fCut && m_fHadInterest) {
						var ddxInterest = xInterest - m_xInterest;
						var dxT = interestSpeed * dt;
						if (Mathf.Abs(ddxInterest) < dxT) {
							m_xInterest = xInterest;
						} else {
							m_xInterest += dxT * Mathf.Sign(ddxInterest);
						}
					} else {
						m_xInterest = xInterest;
					}
					fHadInterest = true;
				}
			}
			if (m_fCut || interestTime < 1e-6f) {
				m_uInterest = fHadInterest ? 1f : 0f;
			} else {
				if (fHadInterest) {
					// Blend weight ramps over interestTime: interestTime 0.5 and dt 0.1 add 0.2
					// per frame, five frames from 0 to 1.
					m_uInterest = Mathf.Min(1f, m_uInterest + dt / interestTime);
				} else {
					m_uInterest = Mathf.Max(0f, m_uInterest - dt / interestTime);
				}
			}
			if (fHadInterest) {
				m_fHadInterest = true;
			} else if (m_uInterest < 1e-8f) {
				m_fHadInterest = false;
			}

			// don't move the camera until we need to
			var dx = xPlayer - pos0.x;
			// Dead zone: with dxFov 300 and middleSlack 0.33333 the slop is about 100, so a player
			// 150 right of the camera moves it by only 50.
			var dxSlop = dxFov * middleSlack;
			if (dx < -dxSlop) {
				dx += dxSlop;
			} else if (dx > dxSlop) {
				dx -= dxSlop;
			} else {
				dx = 0f;
			}
			pos.x = Mathf.Clamp(pos0.x + dx, xMinCam, xMaxCam);
			pos.x = Mathf.Lerp(pos.x, m_xInterest, m_uInterest);
		}

		//////////
		// move camera out so we see the entire relevant x range

		var ray = m_cam.ScreenPointToRay(Vector3.zero);
		// Half of 512 scaled by aspect over 1.33333: 256 at 4:3, about 341 at 16:9; the camera
		// then sits back along the bottom-left corner ray, which meets the x axis dxShow left of
		// the target.
		float dxShow = 512f * m_cam.aspect / 1.33333f * 0.5f;
		float dzShow = dxShow / Mathf.Abs(ray.direction.x);
		pos = new Vector3(pos.x - dxShow, 0f, 0f) - ray.direction * dzShow;

		// if we're telelporting, cut back to the player
		var teleportDist = teleportCameraRange;
		// While interest is active large jumps still spring, and that lasts until the x gap drops
		// below 80% of teleportCameraRange.
		if (m_fHadInterest) {
			m_fSuppressTeleportDueToInterest = true;
		} else if (m_fSuppressTeleportDueToInterest &&
			Mathf.Abs(pos.x - pos0.x) < teleportDist * 0.8f) {
			m_fSuppressTeleportDueToInterest = false;
		}
		if (!m_fCut && (m_fSuppressTeleportDueToInterest || (pos - pos0).magnitude <= teleportDist)) {
			// spring moving
			var kSpring = Mathf.Sqrt(moveSpring);
			var damp = 2f * kSpring;
			var accel = (pos - pos0) * moveSpring - m_v * damp;
			m_v += accel * dt;
			var dpos2 = m_v * dt;
			var v = dpos2.magnitude;
			if (v <= (pos - pos0).magnitude) {
				pos = pos0 + dpos2;
			}
		} else {
			// Snap: target reached at once, velocity cleared and the cut consumed.
			m_fCut = false;
			m_v = Vector3.zero;
		}

		// Stored before shake so shake offsets never carry into the next frame's start.
		m_posBaseLast = pos;

		// handle shake
		var dpos3 = m_camshake.DposUpdateShake();
		m_posLast = m_posBaseLast + dpos3;

		// set result
		transform.position = (Vector3)m_posLast;
	}
}
