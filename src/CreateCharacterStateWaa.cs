/// <summary>
/// Character creation, played in the title WAA: the camera glides over to the shooting gallery
/// there. Play saves a new game with the chosen name, gender, meat and animal and starts it behind
/// a UI fade; going back pops to the title.
/// </summary>
public class CreateCharacterStateWaa : GameState {
	public const string NAME = "create_character_waa";

	private CharacterCreatorShootingGallery m_gallery;
	private bool m_fFinished;

	public CreateCharacterStateWaa() :
		base( NAME, GameStateFlags.IgnoreMouselook | GameStateFlags.IgnorePlayerInput | GameStateFlags.IsMenuState | GameStateFlags.FreeMouse ) {
	}

	/// <summary>
	/// The title state below keeps asking for the title WAA, which holds the gallery; the gallery
	/// handles its own keys, Escape included.
	/// </summary>
	public override void OnUpdate() {
		if( m_gallery != null || Waa.instance == null || Waa.instance.isLoadingOrGoingToLoad ) {
			return;
		}
		m_gallery = Waa.instance.GetComponentInChildren<CharacterCreatorShootingGallery>();
		if( m_gallery != null ) {
			m_gallery.onFinished = OnFinished;
			m_gallery.Activate();
		}
	}

	private void OnFinished( bool fPlay ) {
		// Only the first answer counts; the gallery stays shootable while the fade runs.
		if( m_fFinished || statemachineCur == null ) {
			return;
		}
		m_fFinished = true;
		if( !fPlay ) {
			PopSelf();
			return;
		}
		string strSave = SavedGame.NewGame( m_gallery.firstName, m_gallery.lastName, m_gallery.fullName,
			m_gallery.isCowgirl, m_gallery.meatReward, m_gallery.animal );
		statemachineCur.Push( new DelayState( new StartGameplayState( strSave ), 0f, true ) );
	}
}
