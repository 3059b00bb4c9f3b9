using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The panel DeleteSavesState shows: a choice (delete or cancel), then what was done, with a
	/// button that closes it.
	/// </summary>
	static void RegisterDeleteSaves() {
		Prefab( "prefabs/ui/delete_saves", () => {
			var ui = Go( "delete_saves", null, typeof( RectTransform ), typeof( DeleteSavesUI ) ).GetComponent<DeleteSavesUI>();
			ui.choiceUI = Go( "choice", ui.transform, typeof( RectTransform ) );
			Text( "message", ui.choiceUI.transform, "Delete all saved games?" );
			ViewButton( "delete", ui.choiceUI.transform, ui, "DeleteSaves", "Delete" );
			ViewButton( "cancel", ui.choiceUI.transform, ui, "Cancel", "Cancel" );
			ui.confirmationUI = Go( "confirmation", ui.transform, typeof( RectTransform ) );
			Text( "message", ui.confirmationUI.transform, "Saved games deleted." );
			ViewButton( "close", ui.confirmationUI.transform, ui, "Close", "OK" );
			ui.cancelledUI = Go( "cancelled", ui.transform, typeof( RectTransform ) );
			Text( "message", ui.cancelledUI.transform, "Nothing was deleted." );
			ViewButton( "close", ui.cancelledUI.transform, ui, "Close", "OK" );
			return ui.gameObject;
		} );
	}

	/// <summary>
	/// The main scene's debug console (hidden), whose keys push DeleteSavesState: its command line
	/// sits in the group the overlay shows and hides.
	/// </summary>
	static void DebugOverlayView( Transform parent ) {
		var overlay = Go<DebugOverlay>( "debug_overlay", parent );
		overlay.consoleGroup = Go( "console", overlay.transform, typeof( RectTransform ), typeof( CanvasGroup ) ).GetComponent<CanvasGroup>();
		overlay.commandLine = Go( "command_line", overlay.consoleGroup.transform, typeof( RectTransform ), typeof( InputField ) ).GetComponent<InputField>();
	}
}
