/*
 * Builds the combat screen's object trees in code: RegisterCombat hands Prefab a builder for each
 * resource path, and each builder returns a GameObject whose main component has its fields pointed
 * at parts made through Go and Text. CombatManagerView then fills the manager's prefab fields with
 * Resources.Load on paths that RegisterCombat itself registers, while action grids, tiles and
 * bubbles come from the helpers below. Buttons reach their handlers through PersistentCall, set up
 * by ButtonCalls with a method name.
 */
using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The fight (data: waa c_desert, element prefabs "combat/..."): the CombatManager with the
	/// action grids (buttons in a row, skills above items: keys pick an action by position), DO IT
	/// button, descriptions, end screen, reticle and combat log, and the 18 grid tiles;
	/// the prefabs the manager instantiates (action button, actor root and body, actor info with its
	/// HP bar, target indicator, pop text) and the speech and thought bubbles the global controller
	/// holds.
	/// </summary>
	static void RegisterCombat() {
		Prefab( "prefabs/combat/manager", CombatManagerView );
		Prefab( "prefabs/combat/tile_left", () => GridTileView( false ) );
		Prefab( "prefabs/combat/tile_right", () => GridTileView( true ) );
		Prefab( "views/combat/action_button", CombatActionButtonView );
		Prefab( "views/combat/actor_root", () => Go( "actor", null, typeof( Actor ) ) );
		Prefab( "views/combat/body", () => Go( "body", null ) );
		Prefab( "views/combat/actor_info", CombatActorDisplayView );
		Prefab( "views/combat/target_indicator", () => Go( "target_indicator", null ) );
		Prefab( "views/combat/poptext", PopTextView );
		Prefab( "views/combat/line", () => Text( "line", null ).gameObject );
		Prefab( "views/speech_bubble", () => BubbleView( "speech_bubble" ) );
		Prefab( "views/thought_bubble", () => BubbleView( "thought_bubble" ) );
	}

	static GameObject CombatManagerView() {
		var cm = Go<CombatManager>( "combat", null );
		var xfm = cm.transform;
		cm.playerActionGroup = Go<CanvasGroup>( "actions", xfm );
		cm.skillActionGrid = ActionGridView( "skills", cm.playerActionGroup.transform );
		cm.itemActionGrid = ActionGridView( "items", cm.playerActionGroup.transform );
		// Skills sit at the grid origin and items 100 units lower.
		cm.itemActionGrid.transform.localPosition = new Vector3( 0, -100, 0 );
		cm.itemsLabel = Text( "items_label", cm.playerActionGroup.transform, "Items" );
		cm.totalApText = Text( "total_ap", cm.playerActionGroup.transform );
		// PersistentCall must be among the components here, since ButtonCalls fetches it with
		// GetComponent and writes to it.
		cm.doItButton = Go( "do_it", cm.playerActionGroup.transform, typeof( Button ), typeof( PersistentCall ) ).GetComponent<Button>();
		ButtonCalls( cm.doItButton, cm, "OnDoItButton" );
		cm.doItButtonActionText = Text( "action", cm.doItButton.transform );
		cm.doItButtonApText = Text( "ap", cm.doItButton.transform );
		cm.doItDisabledOverlay = Go<Image>( "disabled", cm.doItButton.transform );
		cm.targetDescriptionText = Text( "target_description", xfm );
		cm.actionDescriptionText = Text( "action_description", xfm );
		cm.endCombat = Go( "end_combat", xfm );
		cm.endCombatWin = Text( "won", cm.endCombat.transform, "You won!" ).gameObject;
		cm.endCombatLose = Text( "lost", cm.endCombat.transform, "You lost." ).gameObject;
		ButtonCalls( Go( "end_combat_button", cm.endCombat.transform, typeof( Button ), typeof( PersistentCall ) ).GetComponent<Button>(), cm, "OnEndCombatButton" );
		var reticle = Go<ShootableReticle>( "shootable_reticle", xfm );
		// The same reticle layout that ShootableReticle in Prefabs.cs builds as a standalone
		// prefab.
		reticle.reticle = Go( "reticle", reticle.transform, typeof( RectTransform ) ).transform;
		var log = Go<CombatLog>( "combat_log", xfm );
		log.contentParent = Go( "lines", log.transform ).transform;
		// The log's line prefab and the bubbles' text prefab are the same Text from
		// views/combat/line.
		log.linePrefab = Resources.Load<Text>( "views/combat/line" );
		// Resources.Load returns null when nothing is found at a path, so these strings must match
		// the paths RegisterCombat passes to Prefab.
		cm.poptextPrefab = Resources.Load<PopText>( "views/combat/poptext" );
		cm.actorRootPrefab = Resources.Load<GameObject>( "views/combat/actor_root" );
		cm.genericActorPrefab = Resources.Load<GameObject>( "views/combat/body" );
		cm.actorInfoPrefab = Resources.Load<CombatActorDisplay>( "views/combat/actor_info" );
		cm.targetIndicatorPrefab = Resources.Load<GameObject>( "views/combat/target_indicator" );
		return cm.gameObject;
	}

	/// <summary>
	/// Points the button's PersistentCall at target and a method name; the name is a plain string,
	/// so renaming the method does not update it, and a button without PersistentCall leaves call
	/// null and makes the next line throw.
	/// </summary>
	static void ButtonCalls( Button button, Component target, string strMethod ) {
		var call = button.GetComponent<PersistentCall>();
		call.target = target;
		call.method = strMethod;
	}

	static CombatActionGrid ActionGridView( string strName, Transform parent ) {
		var grid = Go<CombatActionGrid>( strName, parent );
		// Buttons sit in one row 100 units apart; actionParent is the layout group's own
		// transform, so whatever is parented to it is arranged by the HorizontalLayoutGroup.
		var layout = Go<HorizontalLayoutGroup>( "buttons", grid.transform );
		layout.spacing = 100;
		grid.actionParent = layout.transform;
		grid.actionButtonPrefab = Resources.Load<CombatActionButton>( "views/combat/action_button" );
		return grid;
	}

	static GameObject CombatActionButtonView() {
		var cab = Go( "action", null, typeof( RectTransform ), typeof( Button ), typeof( CombatActionButton ) ).GetComponent<CombatActionButton>();
		cab.icon = Go<Image>( "icon", cab.transform );
		cab.selectionHighlight = Go<Image>( "selected", cab.transform );
		cab.disabledOverlay = Go<Image>( "disabled", cab.transform );
		return cab.gameObject;
	}

	/// <summary>
	/// A tile of the grid: where an actor stands, and a shootable square that picks it as the target.
	/// </summary>
	static GameObject GridTileView( bool fRightSide ) {
		var tile = Go( "tile", null, typeof( GridTile ), typeof( Shootable ) );
		// rightSide is the only difference between the two tile prefabs.
		tile.GetComponent<GridTile>().rightSide = fRightSide;
		// An 80 by 40 rectangle around the tile's origin: x from -40 to 40, y from -20 to 20,
		// corners in order bottom-left, bottom-right, top-right, top-left.
		tile.GetComponent<Shootable>().points = new[] { new Vector2( -40, -20 ), new Vector2( 40, -20 ), new Vector2( 40, 20 ), new Vector2( -40, 20 ) };
		return tile;
	}

	static GameObject CombatActorDisplayView() {
		var info = Go<CombatActorDisplay>( "actor_info", null );
		info.HPBar = Go<HPBar>( "hp_bar", info.transform );
		info.HPBar.fillTransform = Go( "fill", info.HPBar.transform ).transform;
		return info.gameObject;
	}

	static GameObject PopTextView() {
		var pt = Go( "poptext", null, typeof( RectTransform ), typeof( PopText ) ).GetComponent<PopText>();
		pt.shadow = Text( "shadow", pt.transform );
		pt.foreground = Text( "text", pt.transform );
		return pt.gameObject;
	}

	static GameObject BubbleView( string strName ) {
		// Speech and thought bubbles are built alike and differ only in the object's name.
		var bubble = Go( strName, null, typeof( RectTransform ), typeof( VerticalLayoutGroup ), typeof( CombatSpeechBubble ) ).GetComponent<CombatSpeechBubble>();
		bubble.background = Go( "background", bubble.transform, typeof( RectTransform ) ).transform;
		bubble.textParent = Go( "text", bubble.transform, typeof( RectTransform ) ).transform;
		bubble.textPrefab = Resources.Load<Text>( "views/combat/line" );
		return bubble.gameObject;
	}
}
