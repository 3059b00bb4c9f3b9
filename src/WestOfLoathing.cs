using UnityEngine;
using System;
using System.Linq;
using System.Diagnostics;
using UnityEngine.SceneManagement;

/// <summary>
/// Global game controller. Awake publishes this component as the static instance, so the static
/// properties below fall back to defaults until a scene containing it has awoken.
/// </summary>
public class WestOfLoathing : MonoBehaviour
{
	// whether or not we have keyboard input on this platform
	public const bool HAS_KEYBOARD = true;

	// build info
	public const bool RELEASE = true;
	public const bool PLATFORMSWITCH = false;
	public const bool PLATFORMSTEAM = false;
	public const bool PLATFORMGOG = true;
	public const bool PLATFORMKARTRIDGE = false;
	public const bool PLATFORMSTADIA = false;

	public int objectCacheCheckpointCount = 10;
	public int maxSavedGames = 23;
	public float autoSaveInterval = 30.0f;
	public float timeBetweenAddStuffSounds = 0.25f;

	[Header( "Shadows and Lighting" )]
	public bool dontShadowUpward = true;
	public float shadowMinLightDistance = 10.0f;
	public float shadowGroupYMaxSinkRate = 1.0f;

	public float volumeFadeRate = 50.0f;
	public float uiMusicVolume = -20.0f;
	public float zeroVolume = -85.0f;
	public float defaultAudioSnapshotFadeTime = 0.5f;
	public float musicFadeTime = 1.0f;

	public float demoTimeout = 60.0f;
	public bool allowContinueOnTitleScreen = true;

	public Waa waaPrefab;
	public PlayerController playerPrefab;

	public bool DEBUG_AUTOSAVE_VERBOSE;

	public string[] dialogAddStuffSounds;

	public Material elVibratoMaterial;
	public Material elVibratoUIMaterial;
	public Material fadeToWhiteMaterial;
	public CombatSpeechBubble speechBubblePrefab;
	public CombatSpeechBubble thoughtBubblePrefab;

	// 2DxFX: discussed in Light2DEditor
	public float minLightHeightAboveShadowCaster;
	public bool verticalBackShadowWall;
	public bool shadowCastFromBottom;

	[Header( "Audio" )]
	public UnityEngine.Audio.AudioMixer audioMixer;
	public AudioSource positionalAudioPrefab;

	[Header( "Build flags" )]
	public bool indiecadeDemo;

// static members

	public static WestOfLoathing instance { get; private set; }
	public static bool INDIECADEDEMO { get { return instance != null && instance.indiecadeDemo; } }

	public static bool DONT_SHADOW_UPWARD {
		get {
			return instance != null && instance.dontShadowUpward;
		}
	}
	public static float MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER {
		get {
			if( instance != null ) {
				return instance.minLightHeightAboveShadowCaster;
			}
			return 0;
		}
	}
	public static float MIN_LIGHT_XZ_FROM_SHADOW_CASTER {
		get {
			if( instance != null ) {
				return instance.shadowMinLightDistance;
			}
			return 0;
		}
	}
	public static float SHADOW_GROUP_Y_MAX_SINK_RATE {
		get {
			if( instance != null ) {
				return instance.shadowGroupYMaxSinkRate;
			}
			// Without an instance the sink rate falls back to 50, not to the inspector default of
			// 1.
			return 50;
		}
	}
	public static bool VERTICAL_BACK_SHADOW_WALL {
		get {
			return instance != null && instance.verticalBackShadowWall;
		}
	}
	public static bool SHADOW_CAST_FROM_BOTTOM {
		get {
			return instance != null && instance.shadowCastFromBottom;
		}
	}
	public static float DEFAULT_MIXER_FADE_TIME {
		get
		{
			if( instance != null ) {
				return instance.defaultAudioSnapshotFadeTime;
			}
			return 0;
		}
	}

	public static int MAX_SAVES {
		get { return instance != null ? instance.maxSavedGames : 0; }
	}

	public static int RESOURCE_CACHE_CHECKPOINT_COUNT {
		get {
			if( instance != null ) {
				return instance.objectCacheCheckpointCount;
			}
			// the real default is 10; the below code should never be hit but is just in case
			const int D_DEFAULT = 10;
			return D_DEFAULT;
		}
	}

	// instance data
	private int m_cHideUI;							// count of reasons to hide the UI
	private bool m_fHandledMenuKeysThisFrame;

	// autosave loop
	private float m_dTAccum;						// how much time has accumulated since the last update (for play time)
	private float m_dTLastSave;						// how much realtime has accumulated since the last auto-save

	// state
	private static bool s_fQuitting;
	private static bool s_fInOnQuit;

	public GameStateMachine state_machine { get; private set; }

	void Awake()
	{
		// set instance
		WestOfLoathing.instance = this;

		// initialize the state machine
		state_machine = new GameStateMachine();
	}

	void OnMemoryWarning()
	{
		// do a GC
		FreeMemory();
	}

	public static void FreeMemory()
	{
		Resources.UnloadUnusedAssets();
		System.GC.Collect();
	}

	// Update is called once per frame
	void Update()
	{
		m_fHandledMenuKeysThisFrame = false;

		Platform.OnUpdate();

		// Pushes the overlay state only once, because the HasState check stops it being stacked
		// again on later frames while the overlay stays up.
		if( SocialOverlay.isOverlayActive && !state_machine.HasState( "steam_overlay" ) ) {
			state_machine.Push( new SocialOverlayState() );
		}

		state_machine.OnUpdate();

		if( state_machine.HasState( "gameplay" ) ) {
			if( indiecadeDemo && demoTimeout > 0 && Controls.timeSinceLastInput > demoTimeout && !state_machine.HasState( "demo_timeout" ) ) {
				state_machine.Push( new DemoTimeoutState() );
			}

			// update bools that changed this frame
			MPlayer.instance.SetBool( "hasgamepad", !String.IsNullOrEmpty( GamepadGlyph.currentControllerGuid ) );


			// update time played

			// accumulate the amount of time that has passed
			m_dTAccum += ClockState.Dt( ClockState.Clock.Dialog );  //use dialog clock because it syncs up with cartoon voice

			// how many seconds have accumulated?
			int cSecondsAccum = Mathf.FloorToInt( m_dTAccum );
			// Only whole seconds are applied, and the fraction carries over. For example, 0.7 plus
			// 0.6 accumulated gives 1.3, so 1 second is reported and 0.3 is kept.
			if( cSecondsAccum > 0 ) {
				// time that we've applied; subtract from the number we're waiting on
				m_dTAccum -= cSecondsAccum;

				// let the player know how much time has passed
				MPlayer.instance.AccumulateTimePlayed( cSecondsAccum );
			}

			// autosave loop
			m_dTLastSave += ClockState.Dt( ClockState.Clock.Realtime );

			// time for an autosave?
			if( autoSaveInterval >= 1.0f && m_dTLastSave >= autoSaveInterval ) {
				m_dTLastSave = 0.0f;
				MaybeSave();
			}

			// check for demo complete
			if( indiecadeDemo && MPlayer.instance.HasKey( "demo_complete" ) ) {
				ReturnToTitle();
			}
		}
		else {
			// if we're not playing, we're not saving
			m_dTAccum = 0.0f;
			// Leaving gameplay drops any partial second and restarts the autosave countdown, so
			// time spent on the title or loading screens never counts.
			m_dTLastSave = 0.0f;
		}
	}

	public static void SetPlatformConstantsOnPlayer()
	{
		MPlayer.instance.SetBool( "haskeyboard", WestOfLoathing.HAS_KEYBOARD );
		MPlayer.instance.SetBool( "releasebuild", RELEASE );
		MPlayer.instance.SetBool( "indiecadedemo", INDIECADEDEMO );
		MPlayer.instance.SetBool( "platformswitch", PLATFORMSWITCH );
		MPlayer.instance.SetBool( "platformsteam", PLATFORMSTEAM );
		MPlayer.instance.SetBool( "platformgog", PLATFORMGOG );
		MPlayer.instance.SetBool( "platformkartridge", PLATFORMKARTRIDGE );
		MPlayer.instance.SetBool( "platformstadia", PLATFORMSTADIA );
	}

	// specific instance methods
	public static void HandleMenuKeys()
	{
		instance.HandleMenuKeysInternal();
	}

	/// <summary>
	/// HandleMenuKeys can be reached from several callers in one frame. The flag, which Update
	/// clears, ensures one key press opens or closes only one menu.
	/// </summary>
	private void HandleMenuKeysInternal()
	{
		// only do this once per frame
		if( m_fHandledMenuKeysThisFrame ) {
			return;
		}
		m_fHandledMenuKeysThisFrame = true;

		bool fGamepad;

		// close whatever menu we're in unless we're activating the options menu (in which case ESC will close that state instead)
		if( Controls.ui.GetKeyDownExtra( Key.Menus_CloseMenu, out fGamepad ) ) {
			HandleKey( Key.Menus_CloseMenu, fGamepad );
		}
		else if( Controls.ui.GetKeycodeDown( KeyCode.Escape ) ) {
			// When nothing is open to close, Escape opens the options menu instead.
			if( !HandleKey( Key.Menus_CloseMenu, false ) ) {
				HandleKey( Key.Menus_Options, false );
			}
		}
		else if( state_machine.HasState( "combat" ) ) {
			if( Controls.ui.GetKeyDownExtra( Key.Combat_Options, out fGamepad ) ) {
				HandleKey( Key.Combat_Options, fGamepad );
			}
		}
		else {
			// open options menu
			if( Controls.ui.GetKeyDownExtra( Key.Menus_Options, out fGamepad ) ) {
				HandleKey( Key.Menus_Options, fGamepad );
			}
			// don't let if another state is playing
			else if( !Controls.isPlayerInputDisabled ) {
				// don't let us open the menu if we don't have a WAA to put them onto or we're loading up
				if( Waa.instance != null && !Waa.instance.hidePlayer && !Waa.instance.isLoadingOrGoingToLoad ) {
					// won't be able to open inventory, character sheet or map while an effect is FX (such as 2D screen shake). This is necessary due to the precision offsets due to 2d shake on UI elements
					if( !FadeState.isFading && state_machine.HasState( "gameplay" ) && !Controls.ui.GetKeycode( KeyCode.LeftControl ) && !Controls.ui.GetKeycode( KeyCode.RightControl ) ) {
						// open inventory
						if( Controls.ui.GetKeyDownExtra( Key.Menus_Inventory, out fGamepad ) ) {
							HandleKey( Key.Menus_Inventory, fGamepad );
						}

						// open character sheet
						else if( Controls.ui.GetKeyDownExtra( Key.Menus_CharacterSheet, out fGamepad ) ) {
							HandleKey( Key.Menus_CharacterSheet, fGamepad );
						}

						// open map
						else if( Controls.ui.GetKeyDownExtra( Key.Menus_Map, out fGamepad ) ) {
							HandleKey( Key.Menus_Map, fGamepad );
						}
					}
				}
			}
		}
	}
	public static bool lastMenuKeyWasFromGamepad { get; set; }
	/// <summary>
	/// Returns false only for CloseMenu when no menu overlay was on top. Every other key returns
	/// true.
	/// </summary>
	public bool HandleKey( Key key, bool fGamepad = false )
	{
		lastMenuKeyWasFromGamepad = fGamepad;
		switch( key ) {
			case Key.Menus_CloseMenu:
			return FTryExitMenuOverlay( null );

			case Key.Menus_Options:
			case Key.Combat_Options:
			if( !FTryExitMenuOverlay( "options" ) ) state_machine.Push( new OptionsState() );
			break;

			case Key.Menus_Inventory:
			if( !FTryExitMenuOverlay( "inventory" ) ) RunScriptNoSideEffects("ui_button_inventory");
			break;

			case Key.Menus_CharacterSheet:
			if( !FTryExitMenuOverlay( "character_sheet" ) ) RunScriptNoSideEffects("ui_button_charsheet");
			break;

			case Key.Menus_Map:
			if( MapState.isMapAvailable && !FTryExitMenuOverlay( "map" ) ) RunScriptNoSideEffects("ui_button_map");
			break;
		}

		return true;
	}

	/// <summary>
	/// Pops the top state whenever it is a MenuOverlayState, even one with a different name.
	/// Returns true only when that popped overlay was the one requested, or when strName is null,
	/// meaning close whatever is open. A false result after a pop lets the caller open the
	/// requested menu in place of the one that was closed.
	/// </summary>
	private bool FTryExitMenuOverlay( string strName )
	{
		var state = state_machine.state;
		if( state == null ) return false;

		var menuState = state_machine.state as MenuOverlayState;
		if( menuState == null ) return false;

		bool fSameOverlay = state.name == strName;
		state.PopSelf();

		return strName == null || fSameOverlay;
	}

	private void RunScriptNoSideEffects( string strScript ) {
		// NOTE: this is basically what was used for IO Smallville, which is why dontIncrementScriptsRunCount is true
		using( var ctx = new ScriptContext( strScript, MPlayer.instance, Waa.instance.waa, null, false ) ) {
			ctx.dontIncrementScriptsRunCount = true;
			ctx.Run();
		}
	}

	public void OnStartupComplete()
	{
		// once startup is complete, go to the title screen
		ReturnToTitle();
	}

	public void PushHideUI()
	{
		++m_cHideUI;
	}

	public void PopHideUI()
	{
		--m_cHideUI;
	}

	public bool hideUI {
		get {
			return m_cHideUI > 0;
		}
	}

	public void PushStateByName( string strState )
	{
		Type type;
		bool fFadeOthers;
		bool fFadeIn;
		bool fPressToReturn;

		// if it starts with the keyword "close" instead
		if( strState.StartsWith( "close:" ) ) {
			// close the state corresponding to the remainder of the string
			string strStateName = strState.Substring( 6 );
			GameState state = state_machine.GetState( strStateName );
			if( state != null ) {
				state.OnClose();
			}
			return;
		}

		type = null;
		fFadeOthers = true;
		fFadeIn = false;
		fPressToReturn = true;

		switch( strState ) {
			case "character_sheet":
			case "charsheet":
			type = typeof( CharacterSheetState );
			break;

			case "inventory":
			type = typeof( InventoryState );
			break;

			case "options":
			type = typeof( OptionsState );
			break;

			case "journal":
			type = typeof( JournalState );
			break;

			case "map":
			type = typeof( MapState );
			break;

			case "store":
			type = typeof( StoreState );
			break;

			case "combat":
			type = typeof( CombatState );
			fFadeOthers = false;
			fFadeIn = true;
			break;

			case "choose_class":
			type = typeof( ChooseClassState );
			fPressToReturn = false;
			break;

		}

		// if we have something
		if( type != null ) {
			// Asking for a state that is already current toggles it closed, unless fPressToReturn
			// is off. choose_class turns it off, so it cannot be dismissed this way.
			if( state_machine.IsState( strState ) ) {
				if( fPressToReturn ) state_machine.Pop( strState );
			}
			else {
				// Other overlays are cleared back to gameplay so that menus never stack on top of
				// each other. Combat is pushed on top of whatever is already there.
				if( fFadeOthers ) state_machine.PopTo( "gameplay" );

				// make a new state of the requested type
				GameState stateNew = (GameState)System.Activator.CreateInstance( type );

				if( !fFadeIn ) {
					MapState mapState = stateNew as MapState;
					if( mapState != null ) fFadeIn = mapState.fadeUIFirst;
				}

				// if we want to fade just the new state in
				if( fFadeIn ) {
					// Wrapping the state in DelayState with 0 delay is how a new state fades in on
					// its own. This applies to combat, and to the map when its fadeUIFirst is set.
					stateNew = new DelayState( stateNew, 0 );
				}

				// push this state to the gameplay state machine
				state_machine.Push( stateNew );
			}
		}
	}

	public void StartGameplay( string strLoad )
	{
		// switch to the gameplay state
		state_machine.PopAll();
		state_machine.Push( new GameplayState( strLoad ) );
	}

	public void ReturnToTitle()
	{
		// Clear any stupid dialog stuff
		Dialog.instance.ForceUntrigger();
		Popup.instance.ForceUntrigger();
		SilentMovieDialog.instance.ForceUntrigger();
		TopTitlePopup.instance.ForceUntrigger();
		InventoryPopup.instance.ForceUntrigger();

		// pop everything
		state_machine.PopAll();

		// switch to the title screen state
		state_machine.Push( new TitleStateWaa() );
	}

	public void ShowClassChooser()
	{
		PushStateByName( "choose_class" );
	}

	public void QuitGame()
	{
		Application.Quit();
	}

	void OnApplicationQuit()
	{
		OnQuit();
	}
	public static void OnQuit()
	{
		// Guards against reentry during shutdown, and against running twice, since both
		// OnApplicationQuit and direct calls reach here. s_fQuitting is set only after a shutdown
		// completes, and it then blocks all further saves.
		if( s_fInOnQuit || s_fQuitting ) return;
		s_fInOnQuit = true;
		try {
			if( instance != null ) {
				instance.MaybeSave();
			}

			Platform.OnShutdown();
			AssetBundleManager.CancelInit();
			s_fQuitting = true;
		}
		finally {
			s_fInOnQuit = false;
		}
	}

	// save when application pauses (like when alt+tabbing out on windows)
	void OnApplicationPause()
	{
		MaybeSave();
	}

	[Conditional("VERBOSE")]
	static void Log( string strMsg )
	{
		UnityEngine.Debug.Log( "[WoL] " + strMsg );
	}

	public void MaybeSave()
	{
		if( s_fQuitting ) return;
		
		// when this genuinely matters (quit app), we will have a state machine
		if( state_machine == null ) return;
		
		// Outside gameplay, only the permaflags are saved.
		if( !state_machine.HasState( "gameplay" ) ) {
			// if we're not in gameplay, we should still save the permaflags
			SavedGame.SavePermaflags();
			return;
		}

		// if we are in combat, don't save
		if( state_machine.HasState( "combat" ) ) {
			return;
		}

		// Saving is skipped while dialog or the inventory popup is open. This also applies on quit
		// and pause.
		if( Dialog.instance.isTriggered || InventoryPopup.instance.isTriggered ) {
			return;
		}

		// we're about to save for one reason or another, so clear this out (should also do this on game load)
		m_dTLastSave = 0.0f;

		// save
		SavedGame.Save();
	}

	/// <summary>
	/// Without an instance, this saves unconditionally and skips every MaybeSave guard.
	/// </summary>
	public static void AutoSave()
	{
		if( instance == null ) {
			SavedGame.Save();
			return;
		}
		instance.MaybeSave();
	}
}
