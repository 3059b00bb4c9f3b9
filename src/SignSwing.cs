using System;
using UnityEngine;

/// <summary>
/// A title-screen sign: when its Shootable is shot it swings, dying away, and raises onHit with
/// its uiName (the menu button id, e.g. "new_game").
/// </summary>
public class SignSwing : MonoBehaviour {
	public string uiName;
	public float swingDegrees = 15f;
	public float swingsPerSecond = 1.5f;
	public float damping = 2f;	// the swing shrinks by e^-damping each second

	public static Action<string> onHit;

	Quaternion m_rotRest;
	float m_tSwing = -1;

	void Start() {
		m_rotRest = transform.localRotation;
		Shootable shootable = GetComponentInChildren<Shootable>();
		if (shootable != null) {
			shootable.onShoot += OnShoot;
		}
	}

	void OnShoot(Vector3 pos) {
		m_tSwing = 0;
		onHit?.Invoke(uiName);
	}

	void Update() {
		if (m_tSwing < 0) {
			return;
		}
		m_tSwing += Time.deltaTime;
		float uSwing = Mathf.Exp(-damping * m_tSwing);
		if (uSwing < 0.01f) {
			m_tSwing = -1;
			transform.localRotation = m_rotRest;
			return;
		}
		float deg = swingDegrees * uSwing * Mathf.Sin(2 * Mathf.PI * swingsPerSecond * m_tSwing);
		transform.localRotation = m_rotRest * Quaternion.Euler(0, 0, deg);
	}
}
