/*
 * A Shootable that starts a touch when shot and, each unpaused frame while a world drag lasts,
 * raycasts from the drag position and reports hits on itself through onTouch.
 */
using UnityEngine;

using System;

public class GroundTouchDetector : Shootable {
	public Action<Vector3> onTouch;

	Vector3 m_posTouchLast;
	/// <summary>
	/// Static, so every detector shares one flag: shooting any of them sets it, and any detector's
	/// Update can clear it.
	/// </summary>
	public static bool isTouching;

	protected override void Start() {
		base.Start();
		onShoot += OnShoot;
	}

	private void OnShoot(Vector3 pos) {
		isTouching = true;
	}

	void Update() {
		if (ClockState.IsPaused(ClockState.Clock.World) || !isTouching) {
			return;
		}

		// stop touching if we're no longer dragging or we're loading
		if (!WorldInteraction.isDragging ||
			(Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad)
		) {
			isTouching = false;
			return;
		}

		// raycast to see if we're still touching
		var cam = UpRender.worldCamera;
		if (cam == null) {
			isTouching = false;
			return;
		}
		var ray = cam.ScreenPointToRay((Vector3)WorldInteraction.dragPosition);
		if (FDetectHit(this, ray, out var pos)) {
			m_posTouchLast = pos;
			onTouch?.Invoke(m_posTouchLast);
		}
	}

	protected override void OnDrawGizmos() {
		base.OnDrawGizmos();
		Gizmos.color = Color.red;
		Gizmos.DrawSphere(m_posTouchLast, 5f);
	}
}
