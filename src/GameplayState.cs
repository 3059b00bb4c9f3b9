/// <summary>
/// Hosts a play session. OnPush tries to load the given save and marks the load failed unless the
/// file loads and its teleport target names a known Waa; either way it then spawns the player and
/// the overlay and effects trays. OnUpdate sends a failed load back to the title with an error
/// dialog. Otherwise it offers once to load changed DLC, then handles menu keys. OnExit teleports
/// the player at its current position unless a Waa load is under way or the teleport request names
/// another Waa. OnPop autosaves only successful loads, destroys what OnPush created and clears the
/// in-memory player data.
/// </summary>
public class GameplayState : GameState {
	public const string NAME = "gameplay";

	const string OVERLAY_PREFAB_GAMEPAD = "prefabs/ui/overlay_buttons_switch";
	const string OVERLAY_PREFAB = "prefabs/ui/overlay_buttons";
	const string EFFECTS_PREFAB = "prefabs/ui/effects_tray";

	string m_strSave;
	UnityEngine.GameObject m_gobjOverlay;
	UnityEngine.GameObject m_gobjEffects;
	PlayerController m_player;
	bool m_fLoadFailed;
	bool m_fNotifiedDlcChanged;

	public GameplayState () : base(NAME)
		{
		m_strSave = null;
		}

	public string strWaaRestore
		{
		get { return Waa.waareqTeleport.waaid; }
		}

	public override bool FTryGetWaareq (ref WaaRequest waareq)
		{
		waareq = Waa.waareqTeleport;
		return true;
		}

	public GameplayState (string strSave) : base(NAME)
		{
		m_strSave = strSave;
		}

	public override void OnPush ()
		{
		string strSave;

		// The flag starts as failed, so a null or empty save name, a file that doesn't load, or a
		// missing or unknown restore Waa all end on the failure path. The parameterless
		// constructor always lands here.
		m_fLoadFailed = true;
		if (!string.IsNullOrEmpty(m_strSave) && SavedGame.LoadFile(m_strSave)) {
			string strWaaRestore = Waa.waareqTeleport.waaid;

			if (!string.IsNullOrEmpty(strWaaRestore) && (ModelManager.GetWaa(strWaaRestore) != null)) {
				Waa.FadeUINextTeleport();
				m_fLoadFailed = false;
				}
			}

		m_player = Instantiate(WestOfLoathing.instance.playerPrefab);
		strSave = OVERLAY_PREFAB_GAMEPAD;
		m_gobjOverlay = Instantiate(PrefabLoader.Load<UnityEngine.GameObject>(strSave));
		m_gobjOverlay.transform.SetParent(UI.worldTrayParent, false);

		if (!string.IsNullOrEmpty(EFFECTS_PREFAB)) {
			m_gobjEffects = Instantiate(PrefabLoader.Load<UnityEngine.GameObject>(EFFECTS_PREFAB));
			m_gobjEffects.transform.SetParent(UI.worldTrayParent, false);
			}
		}

	public override void OnUpdate ()
		{
		if (m_fLoadFailed) {
			WestOfLoathing.instance.ReturnToTitle();
			WestOfLoathing.instance.state_machine.Push(new ConfirmState("Something went wrong!", "That save didn't load properly. Please contact customer support, and we'll help you get your character back!", "I will!", null, null));
			return;
			}

		// Notify the player when new DLC's been downloaded
		if (!m_fNotifiedDlcChanged && DLC.FIsDlcChanged()) {
			// Set before pushing, so the dialog is offered only once per state instance, whatever
			// the answer.
			m_fNotifiedDlcChanged = true;
			statemachineCur.Push(new ConfirmState("New stuff!", "New content has been installed! We're going to load it up right now, OK?", "Yes!", "No!", OnConfirmLoadDlc));
			return;
			}

		WestOfLoathing.HandleMenuKeys();
		}

	void OnConfirmLoadDlc (bool fLoadIt)
		{
		if (fLoadIt)
			statemachineCur.Push(new LoadNewAssetBundlesState());
		else
			statemachineCur.Push(new ConfirmState("Later, then", "You chose not to load the new content now. We'll do it the next time you return to the main menu.", "Got it.", null, null));
		}

	public override void OnExit ()
		{
		// Teleport the player at the last possible moment, right as the WAA gets destroyed
		if (Waa.instance.isLoadingOrGoingToLoad)
			return;

		WaaRequest waareq = Waa.waareqTeleport;

		// If Waa.waareqTeleport doesn't match us, then this was an inadvertent exit
		if (waareq.waaid != Waa.instance.waaid)
			return;

		Waa.TeleportWithPoint(waareq.waaid, (m_player as PlayerController).transform.position, true);
		}

	public override void OnPop ()
		{
		// Failed loads are never autosaved.
		if (!m_fLoadFailed)
			WestOfLoathing.AutoSave();

		if (m_gobjOverlay)
			Destroy(m_gobjOverlay);
		if (m_gobjEffects)
			Destroy(m_gobjEffects);
		if ((m_player as PlayerController).gameObject)
			Destroy((m_player as PlayerController).gameObject);

		// Clear the in-memory game data
		MPlayer.instance.Clear();
		}
	}
