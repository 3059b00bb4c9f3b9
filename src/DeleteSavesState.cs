/// <summary>
/// Debug panel (both Shifts + D) that moves every save aside. It pops when the panel closes; if
/// the saves were deleted the game returns to the title, since the current character's save is
/// gone.
/// </summary>
public class DeleteSavesState : GameState {
	public const string NAME = "delete_saves";

	const string PREFAB_NAME = "prefabs/ui/delete_saves";

	DeleteSavesUI m_ui;

	public DeleteSavesState() :
		base( NAME, GameStateFlags.LetWorldFadeOut | GameStateFlags.BlurWorld | GameStateFlags.ShowUI | GameStateFlags.Exclusive | GameStateFlags.LetUIFadeIn ) {
	}

	public override void OnPush() {
		m_ui = Instantiate( PrefabLoader.Load<DeleteSavesUI>( PREFAB_NAME ) );
		m_ui.transform.SetParent( UI.uiParent, false );
		m_ui.onClose += OnCloseUI;
	}

	public override void OnPop() {
		if( m_ui != null ) {
			Destroy( m_ui.gameObject );
		}
	}

	// Under the title the title itself, entered again, sees the saves gone and reloads; a new
	// title state would not reload the title area it is already in.
	void OnCloseUI() {
		bool fDeleted = m_ui.deletedSaves;
		PopSelf();
		if( fDeleted && !WestOfLoathing.instance.state_machine.IsState( TitleStateWaa.NAME ) ) {
			WestOfLoathing.instance.ReturnToTitle();
		}
	}
}
