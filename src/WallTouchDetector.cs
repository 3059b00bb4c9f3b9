using UnityEngine;

using System;

/// <summary>
/// The back wall's side of the drag-to-walk touch: it shares GroundTouchDetector's touch state,
/// and while the drag stays on the wall it reports the point at the wall's foot below it.
/// </summary>
public class WallTouchDetector : Shootable {
	public Action<Vector3> onTouch;

	protected override void Start() {
		base.Start();
		onShoot += OnShoot;
	}

	private void OnShoot(Vector3 pos) {
		GroundTouchDetector.isTouching = true;
	}

	void Update() {
		if (ClockState.IsPaused(ClockState.Clock.World) || !GroundTouchDetector.isTouching) {
			return;
		}
		if (!WorldInteraction.isDragging ||
			(Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad)
		) {
			GroundTouchDetector.isTouching = false;
			return;
		}
		var cam = UpRender.worldCamera;
		if (cam == null) {
			GroundTouchDetector.isTouching = false;
			return;
		}
		var ray = cam.ScreenPointToRay((Vector3)WorldInteraction.dragPosition);
		if (FDetectHit(this, ray, out var pos)) {
			onTouch?.Invoke(transform.TransformPoint(transform.InverseTransformPoint(pos).WithY(0)));
		}
	}
}
