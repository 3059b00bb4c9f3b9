/*
 * Drives the title screen: on push it spawns the title UI and a shooting reticle under the UI
 * root, and SetState hooks sign-hit and shot events while the screen is live and unhooks them on
 * pop. Sign hits are mapped by name to character creation, loading, options or a continue attempt
 * after a half-second delay, or to quitting. OnUpdate watches for the C shortcut and changed
 * add-on content. The scene request it reports changes its uid when the clamped save count
 * changes.
 */
using UnityEngine;

public class TitleStateWaa : GameState {

	enum State {
		Nil,
		Ready,
		Popped,
	}

	public const string NAME = "title_waa";
	public const float SIGN_BUTTON_DELAY = 0.5f;

	private const string TITLE_WAA = "title_screen";
	private const string TITLE_UI = "prefabs/ui/title_screen";
	private const string RETICLE_UI = "prefabs/ui/shootable_reticle";

	private State m_state;
	private GameObject m_gobjUI;
	private TitleScreenUI m_titleui;
	private GameObject m_gobjReticle;

	private int m_uidWaareq;

	/// <summary>
	/// Returns true on every call; the uid, bumped in OnEnter, is what distinguishes a request made
	/// after the save count changed.
	/// </summary>
	public override bool FTryGetWaareq( ref WaaRequest waareq ) {
		waareq.waaid = TITLE_WAA;
		waareq.uid = m_uidWaareq;
		waareq.flags |= WaaRequestFlags.FadeUI;
		return true;
	}

	// -1 means that continue has never been known validity at all. It should be reset
	// by changes in the .saveCount
	private int m_cSave = -1;

	public TitleStateWaa() :
		base( NAME, GameStateFlags.IgnoreMouselook | GameStateFlags.IgnorePlayerInput | GameStateFlags.IsMenuState | GameStateFlags.FreeMouse ) {
	}

	/// <summary>
	/// Handlers are added on leaving Nil and removed on entering Popped; the UI is shown only in
	/// Ready.
	/// </summary>
	private void SetState( State state ) {
		var stateOld = m_state;
		if( stateOld == State.Nil ) {
			Shootable.onShootAnything += OnShootAnything;
			SignSwing.onHit += OnButton;
		}
		m_state = state;
		if( m_state == State.Popped ) {
			SignSwing.onHit -= OnButton;
			Shootable.onShootAnything -= OnShootAnything;
		}

		if( state == State.Ready ) {
			if( m_gobjUI != null ) {
				m_gobjUI.SetActive( true );
			}
		} else {
			if( m_gobjUI != null ) {
				m_gobjUI.SetActive( false );
			}
		}
	}

	public override void OnPush() {
		WestOfLoathing.SetPlatformConstantsOnPlayer();

		m_gobjUI = GameObject.Instantiate( PrefabLoader.Load<GameObject>( TITLE_UI ) );
		m_gobjUI.transform.SetParent( UI.instance.transform, false );
		m_titleui = m_gobjUI.GetComponent<TitleScreenUI>();

		m_gobjReticle = GameObject.Instantiate( PrefabLoader.Load<GameObject>( RETICLE_UI ) );
		m_gobjReticle.transform.SetParent( UI.instance.transform, false );

		SetState( State.Ready );
	}
	
	public override void OnEnter() {
		// Entering the title screen. If this is the first time we've seen the title screen this character, update our save count
		int cSave = SavedGame.saveCount;
		// Counts above 2 collapse to 2, so with saves going 0, 1, 2, 5 the uid bumps three times
		// and not again once the count passes 2.
		if( cSave > 2 ) {
			cSave = 2;
		}
		if( cSave != m_cSave ) {
			m_cSave = cSave;
			++m_uidWaareq;
		}
	}

	public override void OnUpdate() {
		// Input is ignored while the scene is loading or about to load.
		if( Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad ) {
			return;
		}

		switch( m_state ) {
		case State.Ready:
			// The C shortcut skips the sign delay and clears the controller choice before
			// continuing.
			if( Controls.ui.GetKeycode( KeyCode.C ) ) {
				Controls.SetNoController();
				TryContinue( 0f );
			} else if( DLC.FIsDlcChanged() ) {
				statemachineCur.Push( new ConfirmState( "New stuff!", 
					"New content has been installed! We're going to load it up right now!",
					"Great!", null, OnConfirmLoadDlc ) );
			} else {
				WestOfLoathing.HandleMenuKeys();
			}
			break;
		}
	}

	private void OnConfirmLoadDlc( bool fLoadIt ) {
		statemachineCur.Push( new LoadNewAssetBundlesState() );
	}

	public override void OnPop() {
		if( m_gobjUI != null ) {
			GameObject.Destroy( m_gobjUI );
		}
		if( m_gobjReticle != null ) {
			GameObject.Destroy( m_gobjReticle );
		}
		SetState( State.Popped );
	}

	private void OnButton( string str ) {
		// Sign hits count only when the state machine reports this state by name, so hits while
		// another state is reported are dropped.
		if( !WestOfLoathing.instance.state_machine.IsState( name ) ) {
			return;
		}

		switch( str ) {
		case "new_game":
			// A MAX_SAVES of 0 or less disables the character limit.
			if( WestOfLoathing.MAX_SAVES > 0 && SavedGame.saveCount >= WestOfLoathing.MAX_SAVES ) {
				WestOfLoathing.instance.state_machine.Push( new ConfirmState(
					"Too many characters!",
					"We can only let you keep " + WestOfLoathing.MAX_SAVES + " saved characters, and you've got that many already. If you'd like, you can delete an old character from the SWITCH CHARACTER screen.",
					"Well, shoot.",
					null,
					null ) );
			} else {
				WestOfLoathing.instance.state_machine.Push( new DelayState(
					new CreateCharacterStateWaa(),
					SIGN_BUTTON_DELAY ) );
			}
			break;
		case "continue":
			TryContinue( SIGN_BUTTON_DELAY );
			break;
		case "load":
			WestOfLoathing.instance.state_machine.Push( new DelayState(
				new LoadState( m_titleui != null ? m_titleui.isActingOnGamepadPress : false ),
				SIGN_BUTTON_DELAY ) );
			break;
		case "options":
			WestOfLoathing.instance.state_machine.Push( new DelayState(
				new OptionsState(),
				SIGN_BUTTON_DELAY ) );
			break;
		case "quit":
			WestOfLoathing.instance.QuitGame();
			break;
		// An empty name is accepted silently rather than logged.
		case "":
			break;
		default:
			Debug.Log( "TitleStateWaa: unhandled button [" + str + "]" );
			break;
		}
	}

	private void TryContinue( float dTDelay ) {
		// Continuing needs the player model to report it can load; otherwise a notice about
		// missing add-on content is shown instead.
		if( MPlayer.instance.FCanLoad() ) {
			WestOfLoathing.instance.state_machine.Push( new DelayState( new LoadLastSavedState(), dTDelay, true ) );
		} else {
			this.PushState( new ConfirmState( "Requires DLC",
				"The character you selected has been saved with add-on content, but that content isn't loaded right now. You can check your game installation and try again, or choose another character to play.", "Huh" ) );
		}
	}

	private void OnShootAnything( Vector3 posHit ) {
		SoundPlayer.Ricochet();
	}
}
