using UnityEngine;

public static partial class Views {
	/// <summary>
	/// The title area's sign elements (data: waa title_screen, element prefabs "title/..."): each
	/// sign is a Shootable with a SignSwing naming its menu entry and a label. Continue and load
	/// come from ConditionalPrefabNewOrContinue, by the number of saves.
	/// </summary>
	static void RegisterTitleSigns() {
		Prefab( "prefabs/title/sign_new_game", () => Sign( "new_game", "New Game", null ) );
		Prefab( "prefabs/title/sign_options", () => Sign( "options", "Options", null ) );
		Prefab( "prefabs/title/sign_quit", () => Sign( "quit", "Quit", null ) );
		Prefab( "prefabs/title/sign_continue", () => Sign( "continue", "Continue", null ) );
		Prefab( "prefabs/title/signs_load_continue", () => {
			var gobj = Go( "load_and_continue", null );
			Sign( "continue", "Continue", gobj.transform );
			Sign( "load", "Load", gobj.transform ).transform.localPosition = new Vector3( 250, 0, 0 );
			return gobj;
		} );
		Prefab( "prefabs/title/no_sign", () => Go( "no_sign", null ) );
		Prefab( "prefabs/title/continue_or_load", () => {
			var cond = Go<ConditionalPrefabNewOrContinue>( "continue_or_load", null );
			cond.newGamePrefab = Resources.Load<GameObject>( "prefabs/title/no_sign" );
			cond.continueGamePrefab = Resources.Load<GameObject>( "prefabs/title/sign_continue" );
			cond.loadOrContinueGamePrefab = Resources.Load<GameObject>( "prefabs/title/signs_load_continue" );
			return cond.gameObject;
		} );
	}

	static GameObject Sign( string strUiName, string strLabel, Transform parent ) {
		var gobj = Go( strUiName, parent, typeof( SignSwing ), typeof( Shootable ) );
		gobj.GetComponent<SignSwing>().uiName = strUiName;
		gobj.GetComponent<Shootable>().points = new[] { new Vector2( -100, -40 ), new Vector2( 100, -40 ), new Vector2( 100, 40 ), new Vector2( -100, 40 ) };
		Go<TextMesh>( "label", gobj.transform ).text = strLabel;
		return gobj;
	}
}
