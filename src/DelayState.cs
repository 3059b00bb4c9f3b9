using UnityEngine;

/// <summary>
/// Waits, then hands over: either puts the next state in its own place or runs an action and pops.
/// With fFadeUIFirst it also holds the UI fader on and waits until the screen is covered, so the
/// change happens out of sight. Without it the wait only moves the change out of the caller's
/// frame; a wrapped state that fades does so on its own.
/// </summary>
public class DelayState : GameState {
	public const string NAME = "delay";

	private GameState m_stateNext;
	private System.Action m_onDone;
	private float m_dT;
	private float m_tStart;
	private bool m_fFadeUIFirst;
	private bool m_fDone;

	public DelayState( GameState stateNext, float dT, bool fFadeUIFirst = false ) :
		base( NAME, fFadeUIFirst ? GameStateFlags.FadeUI : GameStateFlags.Default ) {
		m_stateNext = stateNext;
		m_dT = dT;
		m_fFadeUIFirst = fFadeUIFirst;
	}

	public DelayState( System.Action onDone, float dT, bool fFadeUIFirst ) :
		base( NAME, fFadeUIFirst ? GameStateFlags.FadeUI : GameStateFlags.Default ) {
		m_onDone = onDone;
		m_dT = dT;
		m_fFadeUIFirst = fFadeUIFirst;
	}

	public override void OnPush() {
		// Real time, so the delay runs even while game clocks are paused.
		m_tStart = Time.realtimeSinceStartup;
	}

	public override void OnUpdate() {
		if( m_fDone || Time.realtimeSinceStartup - m_tStart < m_dT ) {
			return;
		}
		if( m_fFadeUIFirst && FadeState.instance != null && !FadeState.instance.uiFader.isOn ) {
			return;
		}
		m_fDone = true;

		if( m_stateNext != null ) {
			// The next state goes on top before this one leaves, so the state below is neither
			// entered nor exited by the swap, and a held fade never drops in between.
			statemachineCur.Push( m_stateNext );
			PopSelf();
		} else {
			// The action may pop this state itself (returning to the title pops everything).
			if( m_onDone != null ) {
				m_onDone();
			}
			PopSelf();
		}
	}
}
