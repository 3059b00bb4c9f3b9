using UnityEngine;

/// <summary>
/// Boot splash on the scene object "splash_screen": fades in while show is set and out when it is
/// cleared, over fadeTime seconds of real time.
/// </summary>
public class SplashScreen : MonoBehaviour {
	public float fadeTime = 0.5f;

	/// <summary>
	/// Visibility from 0 (gone) to 1 (fully shown).
	/// </summary>
	private float m_u;

	public bool show { get; set; }
	public bool isFullyOn { get { return m_u >= 1f; } }
	public bool isFullyOff { get { return m_u <= 0f; } }

	void Update() {
		float dU = fadeTime > 0f ? Time.unscaledDeltaTime / fadeTime : 1f;
		m_u = show ? Mathf.Min( 1f, m_u + dU ) : Mathf.Max( 0f, m_u - dU );
	}
}
