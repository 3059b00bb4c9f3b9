/*
 * Shows the player's current map, whose id is stored under KEY_MAP. A map model marked as
 * scrolling gets the scrolling prefab, world fade and its own exit keys; any other map gets the
 * switch prefab, blur and the shared menu keys. While a scrolling map travels, its target becomes
 * the Waa request and keys are ignored. Closing only sets a flag, and OnUpdate turns that flag
 * into a pop.
 */
using UnityEngine;

public class MapState : MenuOverlayState {
	public const string NAME = "map";

	public const string KEY_MAP = "map";	// StringEntry

	GameObject m_gobjMap;
	MapScroll m_mapscroll;
	bool m_fReadyToPop;

	/// <summary>
	/// Starts as WaaRequest.None and is filled in only while a scrolling map is travelling;
	/// FTryGetWaareq always reports it.
	/// </summary>
	WaaRequest m_waareq = WaaRequest.None;

	public override bool FTryGetWaareq (ref WaaRequest waareq)
		{
		waareq = m_waareq;
		return true;
		}

	public bool fadeUIFirst { get; private set; }

	// Applies map-specific flags depending on whether the current map is scrolling or not
	public MapState () : base(NAME, GameStateFlags.LetWorldFadeOut | GameStateFlags.BlurWorld | GameStateFlags.ShowUI | GameStateFlags.Exclusive)
		{
		string strMap = MPlayer.instance.GetString(KEY_MAP);
		bool fScrolling = false;

		fadeUIFirst = false;

		if (!string.IsNullOrEmpty(strMap)) {
			var mmap = MMap.MapFind(strMap);

			if (mmap != null)
				fScrolling = mmap.isScrolling;
			}

		// An empty map id, or one with no model, counts as not scrolling and takes the blur path.
		if (fScrolling) {
			AddFlags(GameStateFlags.FadeWorld);
			fadeUIFirst = true;
			}
		else {
			AddFlags(GameStateFlags.BlurWorld);
			}
		}

	public static bool isMapAvailable
		{
		get {
			if ((Waa.instance == null) || Waa.instance.suppressMap)
				return false;

			// Map must exist and be nonempty
			if (string.IsNullOrEmpty(MPlayer.instance.GetString(KEY_MAP)))
				return false;

			return true;
			}
		}

	public override void OnPush ()
		{
		Popup.instance.ForceUntrigger();

		string strMapid = MPlayer.instance.GetString(KEY_MAP);

		// With no map id nothing is built, so m_gobjMap stays null and OnEnter marks the state
		// ready to pop.
		if (!string.IsNullOrEmpty(strMapid)) {
			var mapmodel = MMap.MapFind(strMapid);

			if ((mapmodel != null) && mapmodel.isScrolling) {
				string strPrefab;

				if (WestOfLoathing.lastMenuKeyWasFromGamepad) {
					strPrefab = "prefabs/ui/map_scrolling_switch";
					}
				else {
					strPrefab = "prefabs/ui/map_scrolling";
					}

				var map = Instantiate(PrefabLoader.Load<MapScroll>(strPrefab));
				map.mapId = strMapid;
				map.onClose += OnClose;
				m_gobjMap = map.gameObject;
				m_mapscroll = map;
				}
			else {
				string strPrefab = "prefabs/ui/map_switch";

				var map = Instantiate(PrefabLoader.Load<Map>(strPrefab));
				map.mapId = strMapid;
				map.onClose += OnClose;
				m_gobjMap = map.gameObject;
				}

			m_gobjMap.transform.SetParent(UI.instance.transform, false);
			}

		SoundPlayer.instance.PlayUISound(UISound.MAPOPEN);
		}

	public override void OnEnter ()
		{
		if (m_gobjMap != null) {
			m_gobjMap.SetActive(true);
			}
		else {
			m_fReadyToPop = true;
			}

		Waa.RunPostTransitionScript();
		}

	public override void OnUpdate ()
		{
		// Nothing happens while a dialog is triggered, not even a pending pop.
		if (Dialog.instance.isTriggered)
			return;

		if (m_fReadyToPop) {
			GetPopped();
			return;
			}

		if (ClockState.IsPaused(ClockState.Clock.Dialog))
			return;

		if (m_mapscroll) {
			m_mapscroll.UpdateState();
			// The request is rewritten on every travelling frame with the map's target and its
			// instance id.
			if (m_mapscroll.isTravelling) {
				m_waareq.waaid = m_mapscroll.waaidTravel;
				m_waareq.uid = m_mapscroll.GetInstanceID();
				// Don't display the title card of the new WAA--allow teleportation directly to the map target
				m_waareq.flags = WaaRequestFlags.SuppressTitleCard;
				}
			}

		// Don't react to keys while we're traveling from a map scroll...
		if ((m_mapscroll != null) && m_mapscroll.isTravelling)
			return;
		
		if (fadeUIFirst) {
			// For full scrolling maps, make sure only keys inside the current context trigger the exit
			if (Controls.ui.GetKeyDown(Key.Menus_Map) || Controls.ui.GetKeyDown(Key.Menus_CloseMenu) || Controls.ui.GetKeycodeDown(KeyCode.Escape))
				GetPopped();
			}
		else {
			WestOfLoathing.HandleMenuKeys();
			}
		}

	public override void OnExit ()
		{
		if (m_gobjMap != null)
			m_gobjMap.SetActive(false);
		}

	public override void OnPop ()
		{
		SoundPlayer.instance.PlayUISound(UISound.MAPCLOSE);

		if (m_gobjMap != null) {
			// A MapScroll component, if present, is closed before the object is destroyed.
			var mapscroll = m_gobjMap.GetComponent<MapScroll>();

			if (mapscroll != null)
				mapscroll.OnClose();

			Destroy(m_gobjMap);
			}

		MPlayer.instance.ClearNewMapLocations();
		}

	void GetPopped ()
		{
		// When the UI fades first, the pop goes through a zero-delay DelayState pushed on the main
		// state machine instead of happening at once.
		if (fadeUIFirst) {
			var state = new DelayState(PopSelf, 0f, true);
			WestOfLoathing.instance.state_machine.Push(state);
			return;
			}
		else {
			PopSelf();
			}
		}

	public override void OnClose ()
		{
		// OnUpdate does the actual pop once no dialog is triggered.
		m_fReadyToPop = true;
		}
	}
