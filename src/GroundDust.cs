/*
 * When a Shootable among its children is shot, spawns a copy of dustPrefab at the hit point and
 * parents it here, keeping its world position.
 */
using System;
using UnityEngine;

public class GroundDust : MonoBehaviour {
	public Transform dustPrefab;

	Shootable m_shtable;

	// components
	private void Start() {
		m_shtable = GetComponentInChildren<Shootable>();
		if (m_shtable != null) {
			m_shtable.onShoot += OnShoot;
		}
	}

	private void OnShoot(Vector3 pos) {
		if (dustPrefab != null) {
			var xfrm = UnityEngine.Object.Instantiate(dustPrefab);
			xfrm.position = pos;
			xfrm.SetParent(transform, true);
		}
	}
}
