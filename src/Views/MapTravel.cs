using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The map screens MapState opens (scrolling, for the mouse or a gamepad, and the static one),
	/// the icon placed per node (MapScroll names it after the node; a click picks it), a background
	/// tile, the print a horse's PathMaker leaves, the dialog line mapunlock adds, and the blank art
	/// the map_frontier bucket names (two 512 tiles, one icon).
	/// </summary>
	static void RegisterMapTravel() {
		Prefab( "views/map_tile", () => Go( "tile", null, typeof( Image ) ) );
		Prefab( "views/map_icon", MapIconView );
		Prefab( "views/hoofprint", () => {
			var gobj = Go( "hoofprint", null, typeof( Hoofprint ) );
			Go<Image>( "print", gobj.transform );
			return gobj;
		} );
		Prefab( "prefabs/ui/map_scrolling", () => MapScrollView( "map_scrolling", false ) );
		Prefab( "prefabs/ui/map_scrolling_switch", () => MapScrollView( "map_scrolling_switch", true ) );
		Prefab( "prefabs/ui/map_switch", MapStaticView );
		Prefab( "views/dialog/map_unlock", () => IconAndSay( "map_unlock", "New map location: {0}", null ) );
		StandIn.RegisterResource( "sprites/map_frontier1", () => new Texture2D( 512, 512 ) );
		StandIn.RegisterResource( "sprites/map_frontier2", () => new Texture2D( 512, 512 ) );
		StandIn.RegisterResource( "sprites/map_icon", () => new Texture2D( 32, 32 ) );
	}

	static void MapParts( Component dialog ) {
		Set( dialog, "mapUnlockPrefab", Resources.Load<OptionsIconAndSay>( "views/dialog/map_unlock" ) );
	}

	static GameObject MapIconView() {
		var micon = Go( "map_icon", null, typeof( RectTransform ), typeof( Button ), typeof( MapIcon ), typeof( PersistentCall ) ).GetComponent<MapIcon>();
		micon.icon = Go<Image>( "icon", micon.transform );
		micon.label = Text( "label", micon.transform );
		micon.newLabel = Text( "new", micon.transform, "new" ).gameObject;
		var call = micon.GetComponent<PersistentCall>();
		call.target = micon;
		call.method = "OnButton";
		return micon.gameObject;
	}

	/// <summary>
	/// Scroll view, viewport, then the zoom layer MapScroll scales, holding the tiles, the icons,
	/// the horses' path makers and the home marker in one frame: map space, x right and y up from
	/// the bottom-left corner. No layout runs here, so the layers have the frontier map's size.
	/// The horse's PathMaker is named by its flag (the horses bucket) and waits inactive.
	/// </summary>
	static GameObject MapScrollView( string strName, bool fReticle ) {
		var ms = Go( strName, null, typeof( RectTransform ), typeof( MapScroll ) ).GetComponent<MapScroll>();
		ms.scrollRect = Go<ScrollRect>( "scroll", ms.transform );
		ms.scrollRect.viewport = Go( "viewport", ms.scrollRect.transform, typeof( RectTransform ) ).GetComponent<RectTransform>();
		ms.scrollRect.viewport.sizeDelta = new Vector2( 640, 360 );
		var zoom = MapLayer( "zoom", ms.scrollRect.viewport );
		ms.scrollRect.content = zoom;
		ms.map = MapLayer( "tiles", zoom ).gameObject.AddComponent<GridLayoutGroup>();
		ms.mapTilePrefab = Resources.Load<Image>( "views/map_tile" );
		ms.iconParent = MapLayer( "icons", zoom );
		ms.iconPrefab = Resources.Load<MapIcon>( "views/map_icon" );
		ms.pathMakerParent = MapLayer( "horses", zoom );
		var pm = Go<PathMaker>( "horse_brown", ms.pathMakerParent );
		pm.stepPrefab = Resources.Load<Transform>( "views/hoofprint" );
		pm.stepRate = 10;
		pm.gameObject.SetActive( false );
		ms.homeIndicator = MapLayer( "home", zoom );
		ms.playerParent = Go( "player", ms.homeIndicator ).transform;
		ms.closeButton = MapButton( "close", ms, "Close" );
		ms.wanderButton = MapButton( "wander", ms, "Wander" );
		if( fReticle ) {
			ms.reticle = Go<Rotator>( "reticle", ms.transform );
		}
		return ms.gameObject;
	}

	static RectTransform MapLayer( string strName, Transform parent ) {
		var rt = Go( strName, parent, typeof( RectTransform ) ).GetComponent<RectTransform>();
		rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
		rt.sizeDelta = new Vector2( 1024, 512 );
		return rt;
	}

	static GameObject MapButton( string strName, MapScroll ms, string strMethod ) {
		var gobj = Go( strName, ms.transform, typeof( RectTransform ), typeof( Button ), typeof( PersistentCall ) );
		var call = gobj.GetComponent<PersistentCall>();
		call.target = ms;
		call.method = strMethod;
		return gobj;
	}

	/// <summary>
	/// A single-screen map: the background image with the icons over it and the reticle the
	/// gamepad moves (keys move it, M closes the map).
	/// </summary>
	static GameObject MapStaticView() {
		var map = Go( "map_switch", null, typeof( RectTransform ), typeof( Map ) ).GetComponent<Map>();
		map.mapImage = Go<Image>( "image", map.transform );
		map.iconParent = Go( "icons", map.mapImage.transform, typeof( RectTransform ) ).GetComponent<RectTransform>();
		map.iconPrefab = Resources.Load<MapIcon>( "views/map_icon" );
		map.reticle = Go<Rotator>( "reticle", map.transform );
		return map.gameObject;
	}
}
