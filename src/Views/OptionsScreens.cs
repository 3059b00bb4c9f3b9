/*
 * Builds the options, video, keyboard and key-remapping screens in code, placing every row by
 * index through OptRow and wiring each control to a method of its screen by name. OptValue
 * attaches a PersistentValueCall to sliders, toggles and dropdowns, OptButton attaches a
 * PersistentCall with an optional string argument, and OptSlider adds a label and a value text to
 * a slider. RegisterOptions also registers the named UI sounds as short generated clips through
 * StandIn.RegisterResource.
 */
using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The options screens: main options (OptionsState), video options, keyboard options and the
	/// key remapping screen, with the rows they instantiate, and the blank sounds the uisounds bucket
	/// names.
	/// </summary>
	static void RegisterOptions() {
		Prefab( "prefabs/ui/options_switch", OptionsSwitch );
		Prefab( "prefabs/ui/video_options", VideoOptionsView );
		Prefab( "prefabs/ui/keyboard_options", KeyboardOptionsView );
		Prefab( "prefabs/ui/remap_keys", RemapKeysView );
		Prefab( "views/option_toggle", () => {
			var toggle = Go( "option_toggle", null, typeof( RectTransform ), typeof( OptionsMenuToggle ) ).GetComponent<OptionsMenuToggle>();
			toggle.label = Text( "label", toggle.transform );
			return toggle.gameObject;
		} );
		Prefab( "views/key_info", KeyInfoView );
		Prefab( "views/key_group", () => Go( "key_group", null, typeof( RectTransform ), typeof( WolText ) ) );
		// The foreach variable is fresh on each pass, so each lambda keeps its own strSnd.
		foreach( var strSnd in new[] { "click", "select", "options_open", "options_close", "options_title", "options_sfx_test" } ) {
			// 4410 samples at 44100 Hz on one channel, not streamed: each clip lasts 0.1 seconds.
			StandIn.RegisterResource( "sounds/" + strSnd, () => AudioClip.Create( strSnd, 4410, 1, 44100, false ) );
		}
	}

	/// <summary>
	/// Rows in one column, top down: Options moves its selection between them by position.
	/// </summary>
	static GameObject OptionsSwitch() {
		var opt = Go( "options", null, typeof( RectTransform ), typeof( Options ) ).GetComponent<Options>();
		var xfm = opt.transform;
		// iRow++ hands out rows 0 to 13 in order: dialog speed is row 0 at y 0, the close button
		// row 13 at y -1300, and a row inserted above shifts every later row down by 100.
		int iRow = 0;
		// out writes straight into the Options field, so the value text is stored as it is made.
		opt.dialogSpeedSlider = OptSlider( "dialog_speed", "Dialog speed", xfm, opt, "OnDialogSpeedChange", iRow++, out opt.dialogSpeedText );
		opt.dialogSpeedValues = new[] { 0.5f, 1f, 2f };
		opt.combatSpeedSlider = OptSlider( "combat_speed", "Combat speed", xfm, opt, "OnCombatSpeedChange", iRow++, out opt.combatSpeedText );
		opt.combatSpeedValues = new[] { 0.5f, 1f, 2f, 4f };
		opt.horseSpeedSlider = OptSlider( "horse_speed", "Horse speed", xfm, opt, "OnHorseSpeedChange", iRow++, out opt.horseSpeedText );
		opt.horseSpeedValues = new[] { 0.5f, 1f, 2f };
		opt.sfxLevelSlider = OptSlider( "sfx_level", "Sound effects", xfm, opt, "OnSfxLevelChange", iRow++, out opt.sfxLevelText );
		opt.musicLevelSlider = OptSlider( "music_level", "Music", xfm, opt, "OnMusicLevelChange", iRow++, out opt.musicLevelText );
		// Toggles get their label as a child Text after OptValue; only the combat audio label is
		// kept in a field.
		opt.combatAudioToggle = OptValue<Toggle>( "combat_audio", xfm, opt, "OnCombatAudioChange", iRow++ );
		opt.combatAudioToggleLabel = Text( "label", opt.combatAudioToggle.transform, "Combat audio" );
		opt.rumbleToggle = OptValue<Toggle>( "rumble", xfm, opt, "OnRumbleChange", iRow++ );
		Text( "label", opt.rumbleToggle.transform, "Rumble" );
		// The character_options row is both a row of its own and the parent given for data-defined
		// toggles.
		opt.characterOptions = OptRow( Go( "character_options", xfm, typeof( RectTransform ) ), iRow++ );
		opt.dataDefinedToggleParent = opt.characterOptions.transform;
		opt.dataDefinedTogglePrefab = Resources.Load<OptionsMenuToggle>( "views/option_toggle" );
		opt.videoButton = OptButton( "video_button", "Video", xfm, opt, "VideoOptions", iRow++ ).gameObject;
		opt.keyboardButton = OptButton( "keyboard_button", "Keyboard", xfm, opt, "KeyboardOptions", iRow++ ).gameObject;
		opt.titleButton = OptButton( "main_menu_button", "Main menu", xfm, opt, "MainMenu", iRow++ ).gameObject;
		opt.surrenderButton = OptButton( "surrender_button", "Surrender", xfm, opt, "Surrender", iRow++ ).gameObject;
		opt.quitButton = OptButton( "quit_button", "Quit", xfm, opt, "Quit", iRow++ ).gameObject;
		// closeButton keeps the Button itself, while the buttons above keep their GameObjects.
		opt.closeButton = OptButton( "close_options", "Close", xfm, opt, "Close", iRow++ );
		opt.contextControls = (RectTransform)Go( "context_controls", xfm, typeof( RectTransform ) ).transform;
		return opt.gameObject;
	}

	static GameObject VideoOptionsView() {
		var vid = Go( "video_options", null, typeof( RectTransform ), typeof( VideoOptions ) ).GetComponent<VideoOptions>();
		// Rows 0 to 8 go under main_window; confirm_window is its sibling under the screen root.
		var xfm = Go( "main_window", vid.transform, typeof( RectTransform ) ).transform;
		vid.mainWindow = xfm.gameObject;
		vid.resolutionDropdown = OptValue<WolDropdown>( "resolution", xfm, vid, "OnResolutionChanged", 0 );
		vid.fullscreenToggle = OptValue<Toggle>( "fullscreen", xfm, vid, "OnFullscreenToggleChanged", 1 );
		Text( "label", vid.fullscreenToggle.transform, "Fullscreen" );
		// The fps line takes row 2 and its toggle row 0 inside it, so the toggle's position is
		// relative to the line.
		vid.linuxFpsToggleLine = OptRow( Go( "limit_fps_line", xfm, typeof( RectTransform ) ), 2 );
		vid.linuxFpsLockToggle = OptValue<Toggle>( "limit_fps", vid.linuxFpsToggleLine.transform, vid, "OnLimitFpsToggleChanged", 0 );
		vid.qualityDropdown = OptValue<WolDropdown>( "quality", xfm, vid, "OnQualityChanged", 3 );
		vid.nightmodeToggle = OptValue<Toggle>( "night_mode", xfm, vid, "OnNightModeChanged", 4 );
		Text( "label", vid.nightmodeToggle.transform, "Night mode" );
		vid.nightmodeSlider = OptSlider( "night_mode_level", "Brightness", xfm, vid, "OnNightModeBrightnessChanged", 5, out vid.nightmodeValue );
		// nightmodeOff is a child of the brightness slider rather than a row of its own.
		vid.nightmodeOff = Go( "night_mode_off", vid.nightmodeSlider.transform, typeof( RectTransform ) );
		vid.lightFlashingToggle = OptValue<Toggle>( "no_light_flashing", xfm, vid, "OnLightFlashingChanged", 6 );
		Text( "label", vid.lightFlashingToggle.transform, "No light flashing" );
		// The test button is kept in no field; only its PersistentCall links it to OnTest.
		OptButton( "test_button", "Test", xfm, vid, "OnTest", 7 );
		vid.closeButton = OptButton( "close_video", "Close", xfm, vid, "OnClose", 8 );
		vid.confirmWindow = Go( "confirm_window", vid.transform, typeof( RectTransform ) );
		vid.confirmCountdownText = Text( "countdown", vid.confirmWindow.transform );
		vid.confirmCountdownFormat = "Keep this resolution? Reverting in {0}";
		// Keep takes row 1 of confirm_window, 100 below its origin; the countdown text is not
		// placed with OptRow.
		OptButton( "keep_button", "Keep", vid.confirmWindow.transform, vid, "OnConfirm", 1 );
		vid.contextControl = Go( "context_control", vid.transform, typeof( RectTransform ), typeof( ControlLegend ) ).transform;
		return vid.gameObject;
	}

	static GameObject KeyboardOptionsView() {
		var kb = Go( "keyboard_options", null, typeof( RectTransform ), typeof( KeyboardOptions ) ).GetComponent<KeyboardOptions>();
		var xfm = kb.transform;
		kb.keymapDropdown = OptValue<WolDropdown>( "key_mapping", xfm, kb, "OnKeyboardLayoutChanged", 0 );
		kb.gamepadToggle = OptValue<Toggle>( "allow_gamepad", xfm, kb, "OnToggleGamepad", 1 );
		Text( "label", kb.gamepadToggle.transform, "Allow gamepad" );
		OptButton( "remap_button", "Remap keys", xfm, kb, "OnRemapKeys", 2 );
		kb.closeButton = OptButton( "close_keyboard", "Close", xfm, kb, "OnClose", 3 );
		kb.contextControl = Go( "context_control", xfm, typeof( RectTransform ), typeof( ControlLegend ) ).transform;
		return kb.gameObject;
	}

	static GameObject RemapKeysView() {
		var rk = Go( "remap_keys", null, typeof( RectTransform ), typeof( RemapKeys ) ).GetComponent<RemapKeys>();
		rk.mainWindow = Go( "main_window", rk.transform, typeof( RectTransform ) ).transform;
		rk.keyListParent = Go( "key_list", rk.mainWindow, typeof( RectTransform ) ).transform;
		rk.keyInfoPrefab = Resources.Load<KeyInfo>( "views/key_info" );
		rk.keyGroupPrefab = Resources.Load<Transform>( "views/key_group" );
		OptButton( "save_keys", "Save", rk.mainWindow, rk, "OnSave", 0 );
		OptButton( "close_remap", "Close", rk.mainWindow, rk, "OnClose", 1 );
		// The wait_for_binding overlay is a sibling of main_window, with its own Cancel button at
		// row 0.
		rk.waitForBindingOverlay = Go( "wait_for_binding", rk.transform, typeof( RectTransform ) );
		rk.waitForBindingPrompt = Text( "prompt", rk.waitForBindingOverlay.transform );
		OptButton( "cancel_binding", "Cancel", rk.waitForBindingOverlay.transform, rk, "OnCancelMapKey", 0 );
		return rk.gameObject;
	}

	/// <summary>
	/// One remapping row: the key's name, a button per bound keycode (a click unbinds it) and an add
	/// button (a click waits for a new key).
	/// </summary>
	static GameObject KeyInfoView() {
		var ki = Go( "key_info", null, typeof( RectTransform ), typeof( KeyInfo ) ).GetComponent<KeyInfo>();
		var xfm = ki.transform;
		ki.keyText = Text( "key", xfm );
		// The three keycode buttons pass "0", "1" and "2" as the string argument to Unmap, one per
		// slot, and get no label child: their text is the separate Text named text; all three, and
		// the add button, get row 0.
		ki.keycodeButton1 = OptButton( "keycode1", null, xfm, ki, "Unmap", 0, "0" );
		ki.keycodeText1 = Text( "text", ki.keycodeButton1.transform );
		ki.keycodeButton2 = OptButton( "keycode2", null, xfm, ki, "Unmap", 0, "1" );
		ki.keycodeText2 = Text( "text", ki.keycodeButton2.transform );
		ki.keycodeButton3 = OptButton( "keycode3", null, xfm, ki, "Unmap", 0, "2" );
		ki.keycodeText3 = Text( "text", ki.keycodeButton3.transform );
		ki.addMappingButton = OptButton( "add", "+", xfm, ki, "Map", 0 );
		// addMappingButtonParent is the add button's own GameObject, not an object above it.
		ki.addMappingButtonParent = ki.addMappingButton.gameObject;
		return ki.gameObject;
	}

	/// <summary>
	/// The cast needs a RectTransform, so every object given to OptRow is requested with
	/// typeof(RectTransform), and any other would throw InvalidCastException; row n sits 100n units
	/// below the parent's anchor, e.g. row 3 at y -300.
	/// </summary>
	static GameObject OptRow( GameObject gobj, int iRow ) {
		( (RectTransform)gobj.transform ).anchoredPosition = new Vector2( 0f, -100f * iRow );
		return gobj;
	}

	/// <summary>
	/// A control whose value change calls target's method with the value.
	/// </summary>
	static T OptValue<T>( string strName, Transform parent, Component target, string strMethod, int iRow ) where T : Selectable {
		// PersistentValueCall goes next to the control and gets target and method; T must be a
		// Selectable, so the same helper serves Slider, Toggle and WolDropdown.
		var gobj = OptRow( Go( strName, parent, typeof( RectTransform ), typeof( T ), typeof( PersistentValueCall ) ), iRow );
		var call = gobj.GetComponent<PersistentValueCall>();
		call.target = target;
		call.method = strMethod;
		return gobj.GetComponent<T>();
	}

	static Slider OptSlider( string strName, string strLabel, Transform parent, Component target, string strMethod, int iRow, out UnityEngine.UI.Text textValue ) {
		var slider = OptValue<Slider>( strName, parent, target, strMethod, iRow );
		Text( "label", slider.transform, strLabel );
		textValue = Text( "value", slider.transform );
		return slider;
	}

	/// <summary>
	/// strArg stays null unless given, as it is for the key rows' slot numbers; a null strLabel
	/// skips the label Text so the caller can add its own.
	/// </summary>
	static Button OptButton( string strName, string strLabel, Transform parent, Component target, string strMethod, int iRow, string strArg = null ) {
		var gobj = OptRow( Go( strName, parent, typeof( RectTransform ), typeof( Button ), typeof( PersistentCall ) ), iRow );
		var call = gobj.GetComponent<PersistentCall>();
		call.target = target;
		call.method = strMethod;
		call.argument = strArg;
		if( strLabel != null ) {
			Text( "label", gobj.transform, strLabel );
		}
		return gobj.GetComponent<Button>();
	}
}
