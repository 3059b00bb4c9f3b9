using UnityEngine;

/// <summary>
/// Follows targetTransform's world position on the chosen axes, after it has moved each frame.
/// </summary>
public class TrackTransform : MonoBehaviour {
	public Transform targetTransform;
	public bool x = true;
	public bool y = true;
	public bool z = true;

	void LateUpdate() {
		if (targetTransform == null) {
			return;
		}
		Vector3 pos = transform.position;
		Vector3 posTarget = targetTransform.position;
		if (x) pos.x = posTarget.x;
		if (y) pos.y = posTarget.y;
		if (z) pos.z = posTarget.z;
		transform.position = pos;
	}
}
