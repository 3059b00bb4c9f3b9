using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Class picker pushed by the showclasschooser script op. Each button in the view is named after
/// the class stat it picks; the choice becomes the player's class_stat and the state pops. It is
/// not a menu overlay, so menu keys cannot dismiss it.
/// </summary>
public class ChooseClassState : GameState {
	public const string NAME = "choose_class";

	const string PREFAB_NAME = "prefabs/ui/choose_class";

	GameObject m_gobjUI;

	public ChooseClassState() :
		base( NAME, GameStateFlags.LetWorldFadeOut | GameStateFlags.BlurWorld | GameStateFlags.ShowUI | GameStateFlags.Exclusive | GameStateFlags.LetUIFadeIn ) {
	}

	public override void OnPush() {
		m_gobjUI = Instantiate( PrefabLoader.Load<GameObject>( PREFAB_NAME ) );
		m_gobjUI.transform.SetParent( UI.uiParent, false );
		foreach( var btn in m_gobjUI.GetComponentsInChildren<Button>() ) {
			string strClass = btn.gameObject.name;
			btn.onClick.AddListener( () => OnChoose( strClass ) );
		}
	}

	public override void OnPop() {
		if( m_gobjUI != null ) {
			Destroy( m_gobjUI );
		}
	}

	void OnChoose( string strClass ) {
		if( statemachineCur == null ) {
			return;
		}
		MPlayer.instance.AddProperty( MPlayer.KEY_CLASS_STAT, strClass );
		PopSelf();
	}
}
