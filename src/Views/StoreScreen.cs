using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The store screen StoreState loads, and its item row. The store's rows lie in one line and the
	/// player's in a line below it (the arrow keys move between them by position, Return buys or
	/// sells the selected row); the "transact" button does the same for a click, each row selects
	/// itself on a click, "close_store" closes, and each list has its sort toggles named after
	/// NpcStore.SortOrder.
	/// </summary>
	static void RegisterStore() {
		Prefab( "views/store_item", StoreItemRow );
		Prefab( "prefabs/ui/npc_store", NpcStoreScreen );
	}

	static GameObject StoreItemRow() {
		var nsi = Go( "store_item", null, typeof( RectTransform ), typeof( Button ), typeof( NpcStoreItem ), typeof( PersistentCall ) ).GetComponent<NpcStoreItem>();
		nsi.titleText = Text( "title", nsi.transform );
		nsi.priceText = Text( "price", nsi.transform );
		nsi.quantityBox = Go( "quantity_box", nsi.transform, typeof( RectTransform ) );
		nsi.quantityText = Text( "quantity", nsi.quantityBox.transform );
		nsi.iconImage = Go<Image>( "icon", nsi.transform );
		nsi.highlightImage = Go<Image>( "highlight", nsi.transform );
		var call = nsi.GetComponent<PersistentCall>();
		call.target = nsi;
		call.method = "OnClick";
		return nsi.gameObject;
	}

	static GameObject NpcStoreScreen() {
		var store = Go( "npc_store", null, typeof( RectTransform ), typeof( NpcStore ) ).GetComponent<NpcStore>();
		store.itemPrefab = Resources.Load<NpcStoreItem>( "views/store_item" );
		store.storeItemParent = StoreList( "store_items", store.transform, 0 );
		store.playerItemParent = StoreList( "player_items", store.transform, -100 );
		store.storeSortGroup = StoreSortGroup( "store_sort", store.transform );
		store.playerSortGroup = StoreSortGroup( "player_sort", store.transform );
		store.selectedItemDescription = Text( "description", store.transform );
		store.transactTitleText = Text( "transact_title", store.transform );
		store.transactButton = Go( "transact", store.transform, typeof( RectTransform ), typeof( Button ), typeof( PersistentCall ) ).GetComponent<Button>();
		var call = store.transactButton.GetComponent<PersistentCall>();
		call.target = store;
		call.method = "HandleBuySell";
		store.transactButtonText = Text( "label", store.transactButton.transform );
		store.transactButtonMeatText = Text( "meat", store.transactButton.transform );
		store.yourMeatText = Text( "your_meat", store.transform );
		store.countLabel = Text( "count", store.transform );
		var close = Go( "close_store", store.transform, typeof( RectTransform ), typeof( Button ), typeof( PersistentCall ) ).GetComponent<PersistentCall>();
		close.target = store;
		close.method = "Close";
		store.loadingObjects = new GameObject[0];
		store.loadedObjects = new GameObject[0];

		var preview = Go( "preview", store.transform, typeof( RectTransform ), typeof( RawImage ), typeof( NpcStorePreview ) ).GetComponent<NpcStorePreview>();
		preview.previewImage = preview.GetComponent<RawImage>();
		preview.previewCamera = Go<Camera>( "preview_camera", preview.transform );
		return store.gameObject;
	}

	static Transform StoreList( string strName, Transform parent, float y ) {
		var layout = Go<HorizontalLayoutGroup>( strName, parent );
		layout.spacing = 100;
		layout.transform.localPosition = new Vector3( 0, y, 0 );
		return layout.transform;
	}

	static ToggleGroup StoreSortGroup( string strName, Transform parent ) {
		var group = Go<ToggleGroup>( strName, parent );
		foreach( var strOrder in new[] { "Name", "Meat", "New" } ) {
			Go<Toggle>( strOrder, group.transform ).group = group;
		}
		return group;
	}
}
