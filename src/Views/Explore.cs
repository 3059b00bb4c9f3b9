using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// What the dialogs of the main scene put up while a script runs: a content block holding the
	/// lines, a say line, an option button (hotkey and label), and the lines that show what a script
	/// gave (an item, meat, xp, an effect).
	/// </summary>
	static void RegisterExplore() {
		Prefab( "views/dialog/content_block", ContentBlock );
		Prefab( "views/dialog/say", Say );
		Prefab( "views/dialog/option", OptionButtonView );
		Prefab( "views/dialog/add_item", () => IconAndSay( "add_item", "You acquire an item: {0}", "You acquire an item: {0} ({1})" ) );
		Prefab( "views/dialog/add_meat", () => IconAndSay( "add_meat", "You gain {0} meat.", null ) );
		Prefab( "views/dialog/add_xp", () => IconAndSay( "add_xp", "You gain {0} experience.", null ) );
		Prefab( "views/dialog/add_effect", () => IconAndSay( "add_effect", "You acquire an effect: {0}", null ) );
	}

	/// <summary>
	/// The dialog's inspector prefabs (every kind: Dialog, Popup, InventoryPopup, TopTitlePopup,
	/// SilentMovieDialog). A Popup also places itself: a background with its art, the layout groups
	/// it pads and sizes.
	/// </summary>
	static void DialogParts( Component dialog ) {
		var ocb = Resources.Load<OptionsContentBlock>( "views/dialog/content_block" );
		Set( dialog, "contentBlockPrefab", ocb );
		Set( dialog, "contentBlockNoGuttersPrefab", ocb );
		var say = Resources.Load<OptionSay>( "views/dialog/say" );
		foreach( var strField in new[] { "sayPrefab", "sayCenteredPrefab", "sayLeftPrefab", "sayRightPrefab" } ) {
			Set( dialog, strField, say );
		}
		var option = Resources.Load<OptionButton>( "views/dialog/option" );
		foreach( var strField in new[] { "optionPrefab", "greyOptionPrefab", "sayOptionPrefab", "greySayOptionPrefab", "anyKeyOptionPrefab" } ) {
			Set( dialog, strField, option );
		}
		Set( dialog, "addItemPrefab", Resources.Load<OptionsIconAndSay>( "views/dialog/add_item" ) );
		Set( dialog, "addMeatPrefab", Resources.Load<OptionsIconAndSay>( "views/dialog/add_meat" ) );
		Set( dialog, "addXpPrefab", Resources.Load<OptionsIconAndSay>( "views/dialog/add_xp" ) );
		Set( dialog, "addEffectPrefab", Resources.Load<OptionsIconAndSay>( "views/dialog/add_effect" ) );

		var popup = dialog as Popup;
		if( popup != null ) {
			dialog.gameObject.AddComponent<VerticalLayoutGroup>();
			popup.layoutGroupFinal = Go<VerticalLayoutGroup>( "final", dialog.transform );
			popup.layoutElementFinal = popup.layoutGroupFinal.gameObject.AddComponent<LayoutElement>();
			Set( popup, "backgrounds", new[] { new Popup.Background { artLeftSide = Go( "art", dialog.transform ) } } );
		}
	}

	static GameObject ContentBlock() {
		var ocb = Go<OptionsContentBlock>( "content_block", null );
		ocb.contentParent = Go( "lines", ocb.transform, typeof( RectTransform ) ).GetComponent<RectTransform>();
		return ocb.gameObject;
	}

	static GameObject Say() {
		var say = Go<OptionSay>( "say", null );
		say.text = Text( "text", say.transform );
		return say.gameObject;
	}

	/// <summary>
	/// The hotkey comes first, so the screen reads "[1]" then the label.
	/// </summary>
	static GameObject OptionButtonView() {
		var btn = Go( "option", null, typeof( RectTransform ) ).AddComponent<OptionButton>();
		btn.hotkeyText = Text( "hotkey", btn.transform );
		btn.labelText = Text( "label", btn.transform );
		return btn.gameObject;
	}

	static GameObject IconAndSay( string strName, string strFormat, string strAlternate ) {
		var oias = Go<OptionsIconAndSay>( strName, null );
		oias.textFormat = strFormat;
		oias.alternateTextFormat = strAlternate;
		oias.iconImage = Go<Image>( "icon", oias.transform );
		oias.insertText = Text( "text", oias.transform );
		return oias.gameObject;
	}
}
