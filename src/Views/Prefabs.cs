/*
 * Registers the builders for the waa and player views, a placeholder input manager, the title
 * screen, the shootable reticle, the confirm dialog and the exterior camera, each returning a
 * GameObject with its main component's fields filled.
 */
using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	static void RegisterPrefabs() {
		Prefab( "views/waa", WaaPrefab );
		Prefab( "views/player", PlayerPrefab );
		// Rewired's input manager in the real game; nothing here reads it.
		Prefab( "prefabs/input_manager", () => Go( "input_manager", null ) );
		Prefab( "prefabs/ui/title_screen", TitleScreen );
		Prefab( "prefabs/ui/shootable_reticle", ShootableReticle );
		Prefab( "prefabs/ui/confirm_dialog", ConfirmDialog );
		// The area camera (waa key "camera", default exterior); it follows the player, when there is one.
		Prefab( "prefabs/camera_exterior", () => Go( "camera_exterior", null, typeof( Camera ), typeof( FollowCamera ) ) );
	}

	static GameObject TitleScreen() {
		var titleui = Go( "title_screen", null, typeof( RectTransform ), typeof( TitleScreenUI ) ).GetComponent<TitleScreenUI>();
		titleui.saveStateMenu = Go( "save_state_menu", titleui.transform, typeof( RectTransform ) );
		titleui.showMenuButton = Go( "show_menu_button", titleui.transform, typeof( RectTransform ) );
		titleui.clearSavesButton = Go( "clear_saves_button", titleui.transform, typeof( RectTransform ) );
		return titleui.gameObject;
	}

	static GameObject ShootableReticle() {
		var reticle = Go( "shootable_reticle", null, typeof( RectTransform ), typeof( ShootableReticle ) ).GetComponent<ShootableReticle>();
		// Built the same way as the reticle inside the combat manager in CombatManagerView.
		reticle.reticle = Go( "reticle", reticle.transform, typeof( RectTransform ) ).transform;
		return reticle.gameObject;
	}

	/// <summary>
	/// Title, message and a yes and a no button, each calling ConfirmDialog.Confirm.
	/// </summary>
	static GameObject ConfirmDialog() {
		var dialog = Go( "confirm_dialog", null, typeof( RectTransform ), typeof( ConfirmDialog ) ).GetComponent<ConfirmDialog>();
		// Title and message are Texts directly under the dialog, alongside the buttons.
		dialog.titleText = Text( "title", dialog.transform );
		dialog.messageText = Text( "message", dialog.transform );
		// Yes and No differ only in the argument ConfirmButton gives their call.
		dialog.yesButton = ConfirmButton( "yes", dialog, true );
		dialog.yesText = Text( "label", dialog.yesButton.transform );
		dialog.noButton = ConfirmButton( "no", dialog, false );
		dialog.noText = Text( "label", dialog.noButton.transform );
		return dialog.gameObject;
	}

	/// <summary>
	/// Both buttons call Confirm on the dialog by name; f becomes the string argument "True" or
	/// "False", the same text bool.ToString gives, so bool.Parse reads it back.
	/// </summary>
	static GameObject ConfirmButton( string strName, ConfirmDialog dialog, bool f ) {
		var gobj = Go( strName, dialog.transform, typeof( RectTransform ), typeof( Button ), typeof( PersistentCall ) );
		var call = gobj.GetComponent<PersistentCall>();
		call.target = dialog;
		call.method = "Confirm";
		call.argument = f ? "True" : "False";
		return gobj;
	}
}
