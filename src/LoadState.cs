/// <summary>
/// Shows the load menu in gamepad or standard layout, with the last saved file preselected when
/// possible. The back button, a close, or an empty entry list pops it.
/// </summary>
public class LoadState : MenuOverlayState {
	public const string NAME = "load";

	const string PREFAB_NAME_GAMEPAD = "prefabs/ui/load_menu_switch";
	const string PREFAB_NAME = "prefabs/ui/load_menu";

	bool m_fGamepadStyle;
	LoadMenu m_loadmenu;

	public LoadState (bool fGamepad) : base(NAME,
			GameStateFlags.LetWorldFadeOut | GameStateFlags.BlurWorld | GameStateFlags.ShowUI | GameStateFlags.Exclusive | GameStateFlags.LetUIFadeIn)
		{
		m_fGamepadStyle = fGamepad;
		}

	public override void OnPush ()
		{
		string strPrefab = PREFAB_NAME;

		if (m_fGamepadStyle)
			strPrefab = PREFAB_NAME_GAMEPAD;

		m_loadmenu = Instantiate(PrefabLoader.Load<LoadMenu>(strPrefab));
		m_loadmenu.transform.SetParent(UI.instance.transform, false);
		m_loadmenu.TrySelectSaveFile(SavedGame.StrLastSaved());
		m_loadmenu.onButton += OnButton;
		}

	public override void OnUpdate ()
		{
		// With no children under the content parent there is nothing to choose, so the menu closes
		// itself before handling keys.
		if (m_loadmenu.contentParent.childCount == 0) {
			PopSelf();
			return;
			}

		base.OnUpdate();
		}

	public override void OnPop ()
		{
		Destroy(m_loadmenu.gameObject);
		}

	void OnButton (string strButton)
		{
		// Only "back" is handled; any other button is only logged.
		if (strButton == "back") {
			PopSelf();
			}
		else {
			UnityEngine.Debug.Log("LoadState: unhandled button [" + strButton + "]");
			}
		}

	public override void OnClose ()
		{
		PopSelf();
		}
	}
