/*
 * Runs startup as a chain of steps taken in enum order, at most one step per update. SetState
 * performs a step's one-time entry work when it is entered, and OnUpdate decides each frame
 * whether the current step is finished, advancing through SetNextState. Some steps wait on a
 * condition, others on a one-second real-time timeout or a frame count, and reaching Done calls
 * the completion callback. Platform updates are pumped every frame once the platform step has been
 * entered.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class StartupState : GameState {

	public const string NAME = "startup";
	/// <summary>
	/// Seconds of real time the splash and platform steps wait before moving on anyway.
	/// </summary>
	private const float MAX_STATE_TIME = 1f;

	private System.Action m_onComplete;
	private State m_state;
	private float m_tState;
	private int m_cBeat;

	private AsyncOperation m_asyncLoadScene;
	private SplashScreen m_splash;

	public StartupState( System.Action onComplete ) :
		base( NAME, GameStateFlags.RunApplicationInBackground ) {
		m_onComplete = onComplete;
	}

	/// <summary>
	/// Expects an object named splash_screen with a SplashScreen component, since the splash steps
	/// use it without a null check.
	/// </summary>
	public override void OnPush() {
		var gobj = GameObject.Find( "splash_screen" );
		m_splash = gobj.GetComponent<SplashScreen>();
	}

	private void SetNextState() {
		// Relies on the enum declaration order, so reordering State members reorders startup.
		SetState( m_state + 1 );
	}

	private void SetState( State state ) {
		// Re-entering the current step does nothing, so entry work runs once; the default case in
		// OnUpdate relies on this to call the completion callback only once.
		if( m_state == state ) {
			return;
		}

		m_state = state;
		// Real time, unaffected by time scale, so the one-second timeouts hold even while game
		// time is paused.
		m_tState = Time.realtimeSinceStartup;

		switch( m_state ) {
		case State.SetCulture:
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture( "en-US" );
			break;

		case State.SetResolution:
			VideoOptions.ForceReasonableResolution();
			break;

		case State.PatchSaveFilePath:
			SavedGame.EnsureProperSavePath();
			break;

		case State.ShowSplash:
			m_splash.show = true;
			break;

		case State.ProcessArguments:
			ProcessArguments();
			break;

		case State.StartPlatformStuff:
			Platform.OnStart();
			break;

		case State.Beat:
			// Wait at least one frame to ensure things get settled
			m_cBeat = 0;
			break;

		case State.LoadPermaFlags:
			SavedGame.LoadPermaflags();
			Rumble.Init();
			break;

		case State.LoadAssetBundles:
			AssetBundleManager.Init();
			break;

		case State.CreateInputManager:
			GameObject.Instantiate( PrefabLoader.Load<GameObject>( "prefabs/input_manager" ) );
			break;

		case State.LoadMainScene:
			m_asyncLoadScene = AssetBundleManager.LoadSceneAdditiveAsync( "West of Loathing" );
			break;

		case State.LoadData:
			ModelLoader.Instance.LoadLocal();
			break;

		case State.ChooseKeymapping:
			Controls.InitializeKeyMappings();
			break;

		case State.CreateWaa:
			GameObject.Instantiate( WestOfLoathing.instance.waaPrefab );
			break;

		case State.HideSplash:
			m_splash.show = false;
			break;

		case State.SetPlatformConstants:
			WestOfLoathing.SetPlatformConstantsOnPlayer();
			break;

		case State.BeatBeforeDone:
			m_cBeat = 0;
			break;

		case State.Done:
			if( m_onComplete != null ) {
				m_onComplete();
			}
			break;
		}
	}

	public override void OnUpdate() {
		if( m_state >= State.StartPlatformStuff ) {
			Platform.OnUpdate();
		}

		switch( m_state ) {
		case State.Nil:
			SetNextState();
			break;
		case State.ProcessArguments:
			SetNextState();
			break;
		case State.SetResolution:
			SetNextState();
			break;
		case State.PatchSaveFilePath:
			SetNextState();
			break;
		case State.SetCulture:
			SetNextState();
			break;
		case State.ShowSplash:
			if( m_splash.isFullyOn || Time.realtimeSinceStartup - m_tState > MAX_STATE_TIME ) {
				SetNextState();
			}
			break;
		case State.LoadPermaFlags:
			SetNextState();
			break;
		case State.StartPlatformStuff:
			if( Platform.FIsReady() || Time.realtimeSinceStartup - m_tState > MAX_STATE_TIME ) {
				SetNextState();
			}
			break;
		case State.Beat:
			// With m_cBeat at 0 the step is entered in one update and left in the next, so later
			// steps run at least one frame after earlier ones.
			if( m_cBeat > 0 ) {
				--m_cBeat;
			} else {
				SetNextState();
			}
			break;
		case State.LoadAssetBundles:
			if( AssetBundleManager.FTryCompleteInit() ) {
				SetNextState();
			}
			break;
		case State.CreateInputManager:
			SetNextState();
			break;
		case State.LoadMainScene:
			// A null operation is treated as finished, so a scene load that returns nothing does
			// not stall startup.
			if( m_asyncLoadScene == null || m_asyncLoadScene.isDone ) {
				m_asyncLoadScene = null;
				SetNextState();
			}
			break;
		case State.LoadData:
			SetNextState();
			break;
		case State.AcquireFocus:
			SetNextState();
			break;
		case State.WaitForPlatformStuff:
			SetNextState();
			break;
		case State.ChooseKeymapping:
			SetNextState();
			break;
		case State.CreateWaa:
			SetNextState();
			break;
		case State.HideSplash:
			if( m_splash.isFullyOff || Time.realtimeSinceStartup - m_tState > MAX_STATE_TIME ) {
				SetNextState();
			}
			break;
		case State.SetPlatformConstants:
			SetNextState();
			break;
		case State.BeatBeforeDone:
			if( m_cBeat > 0 ) {
				--m_cBeat;
			} else {
				SetNextState();
			}
			break;
		// Only Done reaches here, and SetState ignores the repeat, so the state idles after
		// completion.
		default:
			SetState( State.Done );
			break;
		}
	}

	public override void OnPop() {
	}

	enum State {
		Nil,
		SetCulture,
		SetResolution,
		PatchSaveFilePath,
		ShowSplash,
		StartPlatformStuff,
		Beat,
		LoadPermaFlags,
		ProcessArguments,
		LoadAssetBundles,
		CreateInputManager,
		LoadMainScene,
		LoadData,
		AcquireFocus,
		WaitForPlatformStuff,
		ChooseKeymapping,
		CreateWaa,
		HideSplash,
		SetPlatformConstants,
		BeatBeforeDone,
		Done,
	}

	/// <summary>
	/// Calls are removed at compile time unless the VERBOSE symbol is defined.
	/// </summary>
	[Conditional( "VERBOSE" )]
	private static void Log( string str ) {
		Debug.Log( "[startup state] " + str );
	}

	/// <summary>
	/// Runs after LoadPermaFlags, so the loaded permaflags don't overwrite what it sets.
	/// </summary>
	private static void ProcessArguments() {
		foreach( var strArg in System.Environment.GetCommandLineArgs() ) {
			if( strArg == "--reset-nightmode" ) {
				MPlayer.instance.nightmodeEnabled = false;
				MPlayer.instance.nightmodeLevel = 0.5f;
			}
		}
	}
}
