using UnityEngine;
using System;

// will raise an event when it is clicked. note that it will be raised when "selected",
// which is when you click and hold on an object. it won't raise a released event
// when you let go because you may drag it.
public class NamedShootable : MonoBehaviour {
	public string id;
	public Shootable shootable;

	/// <summary>
	/// Raised with this id when the shootable is hit; there is no release event.
	/// </summary>
	public event Action<string> onHit;

	void Awake() {
		if (shootable == null) {
			shootable = GetComponent<Shootable>();
		}
		if (shootable != null) {
			shootable.onShoot += OnShoot;
		}
	}

	void OnShoot(Vector3 posHit) {
		onHit?.Invoke(id);
	}
}
