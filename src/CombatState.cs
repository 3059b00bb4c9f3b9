using UnityEngine;

/// <summary>
/// Owns a fight set up by the initfight script ops: asks for the fight's WAA, starts the
/// CombatManager found there once it has loaded and ticks it every frame. When the fight ends it
/// queues the fight's win or lose script to run after the way back, then pops.
/// </summary>
public class CombatState : GameState {
	public const string NAME = "combat";

	private static CombatState s_stateCur;
	private static int s_uidFight;

	private string m_waaid;
	private int m_uid;
	private CombatManager m_combat;

	public static bool isActive { get { return s_stateCur != null; } }

	public CombatState() :
		base( NAME, GameStateFlags.Exclusive ) {
	}

	/// <summary>
	/// The running fight counts as lost on its next update.
	/// </summary>
	public static void ForceSurrender() {
		if( CombatManager.instance != null ) {
			CombatManager.instance.ForceSurrender();
		}
	}

	public override void OnPush() {
		s_stateCur = this;
		m_waaid = CombatManager.waaid;
		// A fresh uid makes every fight reload its WAA, even the same arena twice in a row.
		m_uid = ++s_uidFight;
	}

	/// <summary>
	/// The combat speed option (read again when the options close) runs the world clock and the
	/// sounds at its rate for the fight.
	/// </summary>
	public override void OnEnter() {
		ClockState.SetClockRatio( MPlayer.instance.combatSpeed, ClockState.Clock.World );
		SoundPlayer.instance.PushAudioRate( MPlayer.instance.combatSpeed );
	}

	public override bool FTryGetWaareq( ref WaaRequest waareq ) {
		waareq = WaaRequest.None;
		waareq.waaid = m_waaid;
		waareq.uid = m_uid;
		return true;
	}

	public override void OnUpdate() {
		if( m_combat == null ) {
			// The manager lives in the fight's WAA, so it can start only once that has loaded.
			var waa = Waa.instance;
			bool fLoaded = waa != null && !waa.isLoadingOrGoingToLoad && waa.waareqCur.uid == m_uid && waa.waareqCur.waaid == m_waaid;
			if( !fLoaded && !string.IsNullOrEmpty( m_waaid ) ) {
				return;
			}
			// An unknown WAA leaves the old one in place, and a fight without initfight has none.
			if( !fLoaded || waa.waaid != m_waaid || CombatManager.instance == null ) {
				Debug.LogError( "CombatState: no fight found in WAA [" + m_waaid + "]" );
				PopSelf();
				return;
			}
			m_combat = CombatManager.instance;
			m_combat.onCompleteCombat += OnCompleteCombat;
			m_combat.StartCombat();
		}
		m_combat.OnUpdate();
	}

	public override void OnPop() {
		ClockState.SetClockRatio( 1, ClockState.Clock.World );
		SoundPlayer.instance.PopAudioRate();
		if( m_combat != null ) {
			m_combat.onCompleteCombat -= OnCompleteCombat;
		}
		if( s_stateCur == this ) {
			s_stateCur = null;
		}
	}

	private void OnCompleteCombat( CombatResult result ) {
		string strScript;
		string strState;
		if( result == CombatResult.Won ) {
			strScript = CombatManager.winscript;
			strState = CombatManager.winscriptState;
		} else {
			strScript = CombatManager.losescript;
			strState = CombatManager.losescriptState;
		}
		// Popping hands the WAA request back to the state below, and the script runs once that
		// WAA has loaded again.
		if( !string.IsNullOrEmpty( strScript ) ) {
			Waa.RunAfterNextTransition( strScript, strState );
		}
		PopSelf();
	}
}
