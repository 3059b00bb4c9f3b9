using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The load menu (LoadState's mouse-style prefab; the gamepad one is only asked for on a gamepad
	/// press, which this platform has none of) and its row, one per save.
	/// </summary>
	static void RegisterSaves() {
		Prefab( "prefabs/ui/load_menu", LoadMenuView );
		Prefab( "prefabs/ui/load_menu_item", LoadMenuItemView );
	}

	/// <summary>
	/// The rows go under content; back closes the menu without picking. The context controls, moved
	/// onto the highlighted row, are what the menu's keys (up, down, confirm, delete) wait for.
	/// </summary>
	static GameObject LoadMenuView() {
		var loadmenu = Go( "load_menu", null, typeof( RectTransform ), typeof( LoadMenu ) ).GetComponent<LoadMenu>();
		loadmenu.itemPrefab = Resources.Load<LoadMenuItem>( "prefabs/ui/load_menu_item" );
		loadmenu.contentParent = Go( "content", loadmenu.transform, typeof( RectTransform ) ).transform;
		ViewButton( "back", loadmenu.transform, loadmenu, "Close", "Back" );
		loadmenu.contextControls = Go( "context_controls", loadmenu.transform, typeof( RectTransform ) ).transform;
		return loadmenu.gameObject;
	}

	/// <summary>
	/// The row is itself the select button (the menu names it after the character); its text shows
	/// what ui_charslot says; delete asks before removing the save.
	/// </summary>
	static GameObject LoadMenuItemView() {
		var gobj = Go( "load_menu_item", null, typeof( RectTransform ), typeof( Button ), typeof( LoadMenuItem ) );
		var item = gobj.GetComponent<LoadMenuItem>();
		item.selectButton = gobj.GetComponent<Button>();
		item.textText = Text( "text", gobj.transform );
		item.portrait = Go( "portrait", gobj.transform, typeof( RectTransform ), typeof( PortraitBuilder ) ).GetComponent<PortraitBuilder>();
		item.portrait.parts = new PortraitBuilder.Part[0];
		item.portrait.equipment = new PortraitBuilder.EquippedItem[0];
		item.portrait.root = (RectTransform)item.portrait.transform;
		item.deleteButton = ViewButton( "delete", gobj.transform, item, "OnDelete", "Delete" ).GetComponent<Button>();
		return gobj;
	}

	/// <summary>
	/// A button whose click calls target's method, as set in the inspector, with its label.
	/// </summary>
	static GameObject ViewButton( string strName, Transform parent, Component target, string strMethod, string strLabel ) {
		var gobj = Go( strName, parent, typeof( RectTransform ), typeof( Button ), typeof( PersistentCall ) );
		var call = gobj.GetComponent<PersistentCall>();
		call.target = target;
		call.method = strMethod;
		Text( "label", gobj.transform, strLabel );
		return gobj;
	}
}
