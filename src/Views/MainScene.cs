using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;

public static partial class Views {
	/// <summary>
	/// The main scene (a bundle in the real game): the global controller with the prefabs it
	/// instantiates, the data loader, the UI canvas with its parents and dialogs, the two faders,
	/// an event system and the main camera.
	/// </summary>
	static void MainScene() {
		var wol = Root( "WestOfLoathing", typeof( WestOfLoathing ) ).GetComponent<WestOfLoathing>();
		wol.waaPrefab = Resources.Load<Waa>( "views/waa" );
		wol.playerPrefab = Resources.Load<PlayerController>( "views/player" );
		wol.audioMixer = new AudioMixer { name = "mixer" };
		// The sounds dialogs play as they list what a script gave; none here.
		wol.dialogAddStuffSounds = new string[0];
		wol.speechBubblePrefab = Resources.Load<CombatSpeechBubble>( "views/speech_bubble" );
		wol.thoughtBubblePrefab = Resources.Load<CombatSpeechBubble>( "views/thought_bubble" );

		Root( "ModelLoader", typeof( ModelLoader ) );

		var xfmCanvas = Root( "Canvas", typeof( RectTransform ), typeof( Canvas ) ).transform;
		var ui = Go( "UI", xfmCanvas, typeof( RectTransform ), typeof( UI ) ).GetComponent<UI>();
		ui.speechBubble = Go( "speech_bubbles", ui.transform, typeof( RectTransform ) ).transform;
		ui.worldTray = Go( "world_tray", ui.transform, typeof( RectTransform ) ).transform;
		ui.dialog = Go( "dialogs", ui.transform, typeof( RectTransform ) ).transform;
		DialogView( typeof( Dialog ), "dialog", xfmCanvas );
		DialogView( typeof( Popup ), "popup", xfmCanvas );
		DialogView( typeof( SilentMovieDialog ), "silent_movie", xfmCanvas );
		DialogView( typeof( TopTitlePopup ), "top_title", xfmCanvas );
		DialogView( typeof( InventoryPopup ), "inventory_popup", xfmCanvas );
		DebugOverlayView( xfmCanvas );

		var fs = Root( "FadeState", typeof( FadeState ) ).GetComponent<FadeState>();
		fs.uiFader = Go<Fader>( "ui_fader", fs.transform );
		fs.worldFader = Go<Fader>( "world_fader", fs.transform );

		Root( "EventSystem", typeof( EventSystem ) );
		Root( "Main Camera", typeof( Camera ) ).tag = "MainCamera";
		Wake();
	}

	static void DialogView( Type type, string strName, Transform parent ) {
		var dialog = Go( strName, parent, typeof( RectTransform ), type ).GetComponent( type );
		Set( dialog, "contentParent", Go( "content", dialog.transform, typeof( RectTransform ) ).transform );
		Set( dialog, "optionParent", Go( "options", dialog.transform, typeof( RectTransform ) ).transform );
		DialogParts( dialog );
		SkillLineParts( dialog );
		MapParts( dialog );
		JournalParts( dialog );
	}

	/// <summary>
	/// The area template StartupState instantiates once: Waa with the six parents it fills, and the
	/// walkable mesh the player moves on.
	/// </summary>
	static GameObject WaaPrefab() {
		var waa = Go( "waa", null, typeof( Waa ), typeof( PathMesh ) ).GetComponent<Waa>();
		waa.elementParent = Go( "elements", waa.transform ).transform;
		waa.floorElementParent = Go( "floor_elements", waa.transform ).transform;
		waa.backWallParent = Go( "back_wall", waa.transform ).transform;
		Set( waa, "sceneryParent", Go( "scenery", waa.transform ).transform );
		Set( waa, "terrainParent", Go( "terrain", waa.transform ).transform );
		Set( waa, "foregroundParent", Go( "foreground", waa.transform ).transform );
		return waa.gameObject;
	}

	/// <summary>
	/// The player GameplayState instantiates: PlayerController with its body under it, whose
	/// cowboy and cowgirl parts show by the player's gender. Its box (playerSize wide and deep) on a
	/// body walks into element triggers.
	/// </summary>
	static GameObject PlayerPrefab() {
		var gobj = Go( "player", null, typeof( PlayerController ), typeof( BoxCollider ), typeof( Rigidbody ) );
		var box = gobj.GetComponent<BoxCollider>();
		box.center = new Vector3( 0, 25, 0 );
		box.size = new Vector3( 33, 50, 10 );
		// Clicking an element the box already touches triggers it at once (no walk, no trigger enter).
		gobj.GetComponent<PlayerController>().objectTrigger = box;
		var body = Go<BodyBuilderPlayer>( "body", gobj.transform );
		body.cowboyParts = new[] { Go( "cowboy", body.transform ) };
		body.cowgirlParts = new[] { Go( "cowgirl", body.transform ) };
		return gobj;
	}
}
