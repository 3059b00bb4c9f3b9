using UnityEngine;

/// <summary>
/// Full-screen fade curtain driven by a push count: while anything holds it pushed it fades on
/// (covering what is behind it), otherwise it fades off, over fadeTime seconds of real time.
/// </summary>
public class Fader : MonoBehaviour {
	public float fadeTime = 0.5f;

	private int m_cPush;
	private int m_cTickHold;
	/// <summary>
	/// Coverage from 0 (clear) to 1 (covered).
	/// </summary>
	private float m_u;

	public bool isOn { get { return m_u >= 1f; } }
	public bool isOff { get { return m_u <= 0f; } }

	public void Push() {
		++m_cPush;
	}

	/// <summary>
	/// An unmatched pop is ignored rather than owed to a later push.
	/// </summary>
	public void Pop() {
		if( m_cPush > 0 ) {
			--m_cPush;
		}
	}

	/// <summary>
	/// Covers at once; with nothing pushed it then fades off again.
	/// </summary>
	public void HideImmediately() {
		m_u = 1f;
	}

	public void ShowImmediately() {
		m_u = 0f;
	}

	/// <summary>
	/// Fades on for the next n frames as if pushed, then lets go.
	/// </summary>
	public void FadeForTicks( int n ) {
		m_cTickHold = n;
	}

	void Update() {
		float uTarget = ( m_cPush > 0 || m_cTickHold > 0 ) ? 1f : 0f;
		if( m_cTickHold > 0 ) {
			--m_cTickHold;
		}
		// Real time, so a fade finishes while game clocks are paused.
		float dU = fadeTime > 0f ? Time.unscaledDeltaTime / fadeTime : 1f;
		if( m_u < uTarget ) {
			m_u = Mathf.Min( uTarget, m_u + dU );
		} else {
			m_u = Mathf.Max( uTarget, m_u - dU );
		}
	}
}
