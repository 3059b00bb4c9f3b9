/*
 * Drives a scrollable, zoomable travel map. Load builds tile images and node icons from the map
 * model, flips node and obstacle y against the total map height, and hands obstacles to
 * PathFindMap. A state machine carries a click or wander request from Interactable through path
 * drawing, a random-encounter script and path completion, then closes through onClose. SetState
 * runs the exit and entry actions, and UpdateState advances the state until it settles. Update
 * reads input, picks the icon near the reticle, blinks the home indicator and springs scroll and
 * zoom toward their goals. GoTo and Wander store the travel request under player keys, which later
 * states read back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rewired;

public class MapScroll : MonoBehaviour {
	/// <summary>
	/// Player keys for the travel request. GoTo and Wander write them, and IconClicked, StartPath
	/// and CompletePath read them back.
	/// </summary>
	const string KEY_TRAVEL_TO = "travelto";
	const string KEY_TRAVEL_FROM = "travelfrom";
	const string KEY_REGION_TO = "regionto";
	const string KEY_WANDERING = "wandering";
	const string KEY_PARENT_WAA = "parentwaa";
	const double PATHING_TIMEOUT = 20;

	/// <summary>
	/// zoomMin and zoomMax clamp the zoom goal (unless fClamp is false) and every spring step in
	/// UpdateZoom.
	/// </summary>
	public float zoomMin = 0.25f;
	public float zoomMax = 1.0f;
	public float zoomDefault = 0.5f;
	public float zoomScale = 1.0f;
	/// <summary>
	/// SetZoom sets each icon's scale to 1/zoom, clamped to this range. With both at 1, icon scale
	/// stays 1 at any zoom. With zoom 0.5 and a max of 2, icons get scale 2.
	/// </summary>
	public float iconZoomMin = 1.0f;
	public float iconZoomMax = 1.0f;
	public float zoomBeforeExitTime = 0.5f;
	public float zoomDeltaExit = 0.25f;
	public float portraitSpacing = 30;
	public float homeIndicatorOnTime = 0.5f;
	public float homeIndicatorOffTime = 0.25f;
	public float keyboardMoveSpeed = 256;
	public float keyboardZoomSpeed = 10;
	public KeyCode wanderHotkey = KeyCode.Space;
	public float wanderRange = 100;
	public float wanderBorderSize = 100;
	public float autoScrollSpring = 1;
	public float autoZoomSpring = 1;
	/// <summary>
	/// Seconds on the dialog clock after which ActuallyStartPath and CompletePath move on, even if
	/// the path maker is not idle.
	/// </summary>
	public double pathingTimeout = 20;
	/// <summary>
	/// Range from which ActuallyStartPath draws the share of the path drawn before the encounter
	/// script runs. Wandering always uses 1.
	/// </summary>
	public Vector2 encounterPathFraction = new Vector2(0.3f, 0.7f);
	public float pauseAfterEncounterTime = 1;
	public float reticleRadius = 30;
	public float focusedIconScale = 1.2f;

	/// <summary>
	/// Set at the end of Awake and cleared in OnDestroy. positionText returns null while it is
	/// unset.
	/// </summary>
	static MapScroll instance = null;
	public static string positionText {
		get {
			if (instance == null)
				return null;
			return instance.StrPosition();
		}
	}

	public GridLayoutGroup map;
	public Image mapTilePrefab;
	public ScrollRect scrollRect;
	public RectTransform iconParent;
	public MapIcon iconPrefab;
	public RectTransform homeIndicator;
	public Transform playerParent;
	public Transform pardnerParent;
	public Transform horseParent;
	public GameObject closeButton = null;
	public GameObject closeButtonAlt = null;
	public GameObject wanderButton = null;
	public Transform pathMakerParent = null;
	public Rotator reticle = null;
	/// <summary>
	/// Must be set before Start, because leaving Nil calls Load, which looks the map up by this id.
	/// An unknown id leaves the map cleared and empty.
	/// </summary>
	public string mapId { get; set; }
	public bool isTravelling { get; private set; }
	public string waaidTravel { get; private set; }

	/// <summary>
	/// Map-space point local to m_rtMap. It starts at the map centre and becomes the root
	/// location's icon position in Load.
	/// </summary>
	Vector2 m_posHome;
	Vector2 m_posGoal;
	bool m_fAutoScrolling;
	Vector2 m_vAutoScroll = Vector2.zero;
	float m_svAutoZoom;
	Vector2 m_posNormalizedAutoZoom;
	/// <summary>
	/// Current scale applied to m_rtZoom. m_rXyZoomGoal is the target that UpdateZoom springs
	/// toward, or that the exit zoom steps toward.
	/// </summary>
	float m_rXyZoom = 1;
	float m_rXyZoomGoal;
	Vector2 m_posReticleMap;
	public Action onClose;
	public Action onClickIcon;
	/// <summary>
	/// Keyed by node waaid. PosFromWaaid and CompletePath look up through StrRootWaa, so a
	/// sub-location finds its root icon.
	/// </summary>
	Dictionary<string, MapIcon> m_mpWaaidMicon = new Dictionary<string, MapIcon>();
	List<PathFindMap.Obstacle> m_aryObs = new List<PathFindMap.Obstacle>();
	string m_waaidBase;

	enum State {
		Nil,
		Interactable,
		IconClicked,
		StartPath,
		ZoomBeforeStartPath,
		ActuallyStartPath,
		RunEncounterScript,
		WaitForEncounterScript,
		PauseAfterEncounterScript,
		CompletePath,
		ZoomBeforeExit,
		ExitWithZoom,
		ExitNoZoom,
	}

	State m_state;
	/// <summary>
	/// Dialog-clock time when the current state was entered. Timeouts, pauses and the home blink
	/// are measured from it.
	/// </summary>
	double m_tState;
	double m_tZoomBeforeExit;

	RectTransform m_rtMap;
	RectTransform m_rtZoom;
	/// <summary>
	/// ModelManager.loadCount at the last Load. Update reloads whenever the count rises past it.
	/// </summary>
	int m_nLoadCount;

	void Awake() {
		m_rtMap = map.transform as RectTransform;
		m_rtZoom = m_rtMap.parent as RectTransform;
		m_posHome = m_rtMap.rect.size * 0.5f;
		m_posGoal = m_posHome;
		m_rXyZoom = zoomDefault;

		// Read once, so the player's location when the map opens is the travel start and the
		// wander base for this component's life.
		m_waaidBase = MPlayer.instance.location;

		if (homeIndicator != null) {
			PortraitBuilder pb = homeIndicator.GetComponentInChildren<PortraitBuilder>();
			if (pb != null)
				pb.ConfigureForPlayer();

			// Shows only the child named after the pardner id and hides the rest. pard stays null
			// if no name matches.
			Transform pard = null;
			if (pardnerParent != null) {
				string pardId = MPlayer.instance.pardnerId;
				for (int i = 0; i < pardnerParent.childCount; i++) {
					Transform child = pardnerParent.GetChild(i);
					if (child.gameObject.name == pardId) {
						pard = child;
						child.gameObject.SetActive(true);
					}
					else
						child.gameObject.SetActive(false);
				}
			}

			Transform horse = null;
			if (horseParent != null) {
				string horseId = MPlayer.instance.horseId;
				for (int i = 0; i < horseParent.childCount; i++) {
					Transform child = horseParent.GetChild(i);
					if (child.gameObject.name == horseId) {
						horse = child;
						child.gameObject.SetActive(true);
					}
					else
						child.gameObject.SetActive(false);
				}
			}

			// Number of portraits shown. The player shifts left and the horse right by half the
			// total spread. With spacing 30 and all three shown, clTotal is 3, so the player sits
			// at -30 and the horse at +30. With the player alone, x is 0.
			float clTotal = 1 + (pard != null ? 1 : 0) + (horse != null ? 1 : 0);
			Vector3 posPlayerLocal = playerParent.localPosition;
			posPlayerLocal.x = -portraitSpacing * (clTotal - 1) * 0.5f;
			playerParent.localPosition = posPlayerLocal;
			if (horse != null) {
				Vector3 posHorseLocal = horseParent.localPosition;
				posHorseLocal.x = portraitSpacing * (clTotal - 1) * 0.5f;
				horseParent.localPosition = posHorseLocal;
			}
		}

		instance = this;
	}

	/// <summary>
	/// Group id from ControlLegend.NGroupPush while not interactable, or 0 when nothing is pushed.
	/// It is popped on destroy, on OnClose and on returning to Interactable.
	/// </summary>
	int m_ctrlgrpPushed = 0;

	void OnDestroy() {
		instance = null;
		ControlLegend.NGroupPop(m_ctrlgrpPushed);
		m_ctrlgrpPushed = 0;
	}

	void Start() {
		SetState(State.Interactable);
	}

	/// <summary>
	/// Finds a waaid's root. A non-empty parentwaa string on the model wins. Otherwise the text
	/// before the first underscore is used, so "town_saloon" gives "town". Otherwise the input
	/// comes back unchanged, and null or empty input is returned as is.
	/// </summary>
	public static string StrRootWaa(string strIn) {
		if (String.IsNullOrEmpty(strIn))
			return strIn;

		MWaa waa = ModelManager.GetWaa(strIn);
		if (waa != null) {
			string strParent = waa.GetString(KEY_PARENT_WAA, null, false);
			if (!String.IsNullOrEmpty(strParent))
				return strParent;
		}

		int iSep = strIn.IndexOf('_');
		if (iSep >= 0)
			return strIn.Substring(0, iSep);
		return strIn;
	}

	void Load() {
		// Each child is detached before Destroy. Destroy is deferred, so without detaching
		// childCount would never drop and the loop would not end.
		while (m_rtMap.childCount > 0) {
			Transform child = m_rtMap.GetChild(0);
			child.SetParent(null, false);
			Destroy(child.gameObject);
		}
		while (iconParent.childCount > 0) {
			Transform child = iconParent.GetChild(0);
			child.SetParent(null, false);
			Destroy(child.gameObject);
		}
		m_mpWaaidMicon.Clear();

		// Recorded before the map lookup, so a missing map does not trigger a reload on every
		// frame.
		m_nLoadCount = ModelManager.Instance.loadCount;
		MMap map = MMap.MapFind(mapId);
		if (map == null)
			return;
		waaidTravel = map.waaidTravel;

		int cCol = map.width;
		int cRow = map.height;
		this.map.constraintCount = cCol;

		// This fallback cell size is used only when the map has no tiles. Otherwise the first
		// tile's sprite size sets the size of every grid cell.
		float wCell = 2048;
		float hCell = 2048;
		for (int i = 0; i < cCol * cRow; i++) {
			Sprite sprite = SpriteLoader.SpriteLoadRectQuick(map.StrBackground(i), -1f);
			Image image = Instantiate<Image>(mapTilePrefab);
			image.transform.SetParent(m_rtMap, false);
			image.sprite = sprite;
			if (i == 0) {
				Vector2 size = sprite.rect.size;
				wCell = size.x;
				hCell = size.y;
			}
		}
		this.map.cellSize = new Vector2(wCell, hCell);
		// Total height in pixels. Node and obstacle y run downward from the top and are flipped
		// into upward map space. For example, with hCell 2048 and 2 rows, hc is 4096 and node y
		// 1000 becomes 3096.
		float hc = hCell * cRow;
		m_hMap = hc;

		// The current waa's "map_waa" value, or else its root, picks the home icon. With no Waa,
		// the home stays at the map centre.
		string waaidRoot = "";
		PathFindMap.Obstacle obs = new PathFindMap.Obstacle();

		if (Waa.instance != null) {
			MWaa waa = Waa.instance.waa;
			if (waa != null) {
				waaidRoot = waa.GetString("map_waa", null, false);
				if (String.IsNullOrEmpty(waaidRoot))
					waaidRoot = StrRootWaa(waa.id);
			}
		}
		Vector2 posHome = m_posHome;

		for (int i = 0; i < map.nodes.Count; i++) {
			MMap.Node node = map.nodes[i];
			MapIcon micon = Instantiate<MapIcon>(iconPrefab);
			micon.name = node.id;
			micon.transform.SetParent(iconParent, false);
			micon.sprite = SpriteLoader.SpriteForName(node.icon, 200f);
			float x = node.x;
			float y = node.y;
			if (node.isMovable) {
				// Saved "x,y" coordinates replace the node's defaults only when the string splits
				// into exactly two parts. Int32.Parse throws on a non-integer part.
				string strCoords = MPlayer.instance.StrMovableMapIconCoords(node.id);
				if (!String.IsNullOrEmpty(strCoords)) {
					string[] arySplit = strCoords.Split(new char[] {','});
					if (arySplit.Length == 2) {
						x = Int32.Parse(arySplit[0]);
						y = Int32.Parse(arySplit[1]);
					}
				}
			}
			y = hc - y;
			m_mpWaaidMicon[node.waaid] = micon;
			micon.id = node.id;
			SetIconPosition(micon, x, y);
			micon.waaid = node.waaid;
			micon.region = node.region;
			micon.text = node.text;
			micon.isMovable = node.isMovable;
			micon.onClick += OnClickIcon;
			if (node.waaid == waaidRoot) {
				posHome = micon.transform.localPosition;
			}
		}

		// The zoom is applied at once instead of sprung, then icons are re-placed, and SetHome
		// updates m_posHome. The scroll then jumps straight to home, so the map opens centred
		// there.
		SetZoomGoal(zoomDefault, posHome, true);
		SetZoom(m_rXyZoomGoal);
		RefreshIconPositions();
		SetHome(posHome);
		SetGoal(m_posHome);
		scrollRect.normalizedPosition = PosNormalizedFromMap(m_posGoal);
		m_posReticleMap = m_posHome;

		m_aryObs.Clear();
		// Obstacles are flipped like nodes, so the top edge yMax becomes min.y. With hc 4096, yMin
		// 100 and yMax 300, min.y is 3796 and max.y is 3996.
		foreach (MMap.Obstacle ob in map.obstacles) {
			obs.min.x = ob.xMin;
			obs.min.y = hc - ob.yMax;
			obs.max.x = ob.xMax;
			obs.max.y = hc - ob.yMin;
			m_aryObs.Add(obs);
		}
		PathFindMap.SetObstacles(m_aryObs);

		RefreshIconVisibility();
	}

	/// <summary>
	/// x is taken as the sprite's left edge. The transform goes to the horizontal centre at y, and
	/// posWorld sits one sprite height lower. For a 64x80 sprite at (100, 500), localPosition is
	/// (132, 500) and posWorld is (132, 420).
	/// </summary>
	void SetIconPosition(MapIcon micon, float x, float y) {
		float hOffset = 0;
		if (micon.sprite != null) {
			Rect rect = micon.sprite.rect;
			x += rect.width * 0.5f;
			hOffset = rect.height;
		}
		micon.transform.localPosition = new Vector3(x, y, 0);
		micon.posWorld = new Vector2(x, y - hOffset);
	}

	/// <summary>
	/// Rebuilds each transform from posWorld by adding the sprite height back, undoing
	/// SetIconPosition's offset.
	/// </summary>
	void RefreshIconPositions() {
		foreach (MapIcon micon in m_mpWaaidMicon.Values) {
			Vector2 pos = micon.posWorld;
			if (micon.sprite != null) {
				Rect rect = micon.sprite.rect;
				pos.y += rect.height;
			}
			micon.transform.localPosition = pos;
		}
	}

	// The map height Load flips node y against.
	float m_hMap;

	/// <summary>
	/// Puts the icon's base (posWorld) at pos and saves the spot as node data reads it, the icon's
	/// left edge and top measured down from the top, so that Load places it here again. (Saving
	/// the base as the top, flipped against iconParent's height, moved it down by its height on
	/// every load.)
	/// </summary>
	void SetMovableIconPosition(MapIcon micon, Vector2 pos) {
		// Inverse of Load plus SetIconPosition. With m_hMap 4096, pos (132, 420) and a 64x80
		// sprite, x is 100 and y is 3596, saved as "100,3596". Load turns that back into (132,
		// 500). Both the save and the placement use truncated integers.
		float x = pos.x;
		float y = m_hMap - pos.y;
		if (micon.sprite != null) {
			Rect rect = micon.sprite.rect;
			x -= rect.width * 0.5f;
			y -= rect.height;
		}
		string strCoords = String.Format("{0},{1}", (int)x, (int)y);
		MPlayer.instance.SetMovableMapIconCoords(micon.id, strCoords);
		SetIconPosition(micon, (int)x, m_hMap - (int)y);
	}

	/// <summary>
	/// An icon is visible when the player bool "map_"+id is set. A movable icon whose waaid is the
	/// root of the base location is always visible. isNew can be true only for unvisited icons, and
	/// hidden icons keep their old flags.
	/// </summary>
	void RefreshIconVisibility() {
		List<string> aryNew = MPlayer.instance.GetArray("new_map_locations");
		List<string> aryUnvisited = MPlayer.instance.GetArray("unvisited_map_locations");

		foreach (MapIcon micon in m_mpWaaidMicon.Values) {
			bool fVisible = MPlayer.instance.GetBool("map_" + micon.id, false, false);
			if (micon.isMovable && StrRootWaa(m_waaidBase) == micon.waaid)
				fVisible = true;
			micon.gameObject.SetActive(fVisible);
			if (fVisible) {
				micon.isUnvisited = aryUnvisited.Contains(micon.id);
				if (micon.isUnvisited)
					micon.isNew = aryNew.Contains(micon.id);
				else
					micon.isNew = false;
			}
		}
	}

	MapIcon m_miconNearReticle = null;
	/// <summary>
	/// The early return keeps the rotating flag from being rewritten every frame while the focus is
	/// unchanged.
	/// </summary>
	void SetIconNearReticle(MapIcon micon) {
		if (micon == m_miconNearReticle)
			return;
		m_miconNearReticle = micon;
		reticle.rotating = (m_miconNearReticle != null);
	}

	void OnClickIcon(MapIcon micon) {
		GoTo(micon);
	}

	/// <summary>
	/// Stores the start, destination and region and clears wandering before IconClicked. Both
	/// onClickIcon and UpdateState read these values.
	/// </summary>
	void GoTo(MapIcon micon) {
		MPlayer.instance.SetString(KEY_TRAVEL_FROM, m_waaidBase);
		MPlayer.instance.SetString(KEY_TRAVEL_TO, micon.waaid);
		MPlayer.instance.SetString(KEY_REGION_TO, micon.region);
		MPlayer.instance.SetBool(KEY_WANDERING, false);
		SetState(State.IconClicked);
	}

	/// <summary>
	/// Falls back to home when the root waaid has no icon, so path endpoints are always defined.
	/// </summary>
	Vector2 PosFromWaaid(string waaid) {
		waaid = StrRootWaa(waaid);
		MapIcon micon;
		if (!m_mpWaaidMicon.TryGetValue(waaid, out micon))
			return m_posHome;
		return micon.posWorld;
	}

	Vector2 m_posPathStart;
	Vector2 m_posPathEnd;
	PathMaker m_pathmaker = null;

	/// <summary>
	/// Entering the current state again does nothing. Otherwise exit actions run for the old state,
	/// then the state clock is stamped, then entry actions run. The first transition, out of Nil,
	/// is where Load happens.
	/// </summary>
	void SetState(State state) {
		if (state == m_state)
			return;

		switch (m_state) {
		// ExitPoint
		case State.Nil:
			Load();
			if (reticle != null) {
				Vector3 pos = m_rtMap.TransformPoint(m_posReticleMap);
				pos.z = reticle.transform.position.z;
				reticle.transform.position = pos;
			}
			break;
		case State.Interactable:
			SetInteractable(false);
			break;
		case State.PauseAfterEncounterScript:
			RefreshIconVisibility();
			break;
		}

		m_state = state;
		m_tState = ClockState.T(ClockState.Clock.Dialog);

		switch (m_state) {
		case State.Interactable:
			isTravelling = false;
			SetInteractable(true);
			break;
		case State.IconClicked:
			if (onClickIcon != null)
				onClickIcon();
			break;
		case State.StartPath:
			{
				isTravelling = true;
				string waaidFrom = MPlayer.instance.GetString(KEY_TRAVEL_FROM, null, true);
				m_posPathStart = PosFromWaaid(waaidFrom);
				// Wandering tries 10 random points on a circle of wanderRange around the start. It
				// keeps the one with the lowest PathFindMap.GAdjustPath score for the segment
				// [start, candidate]. posBest is read back from list slot 1 after the call, not
				// from posTest. If no score beats MaxValue, the end stays at the start.
				if (MPlayer.instance.GetBool(KEY_WANDERING)) {
					Vector3 posBest = m_posPathStart;
					float gBest = Single.MaxValue;
					List<Vector2> aryTest = new List<Vector2>();
					aryTest.Add(m_posPathStart);
					aryTest.Add(posBest);
					for (int i = 0; i < 10; i++) {
						Vector2 posTest = m_posPathStart;
						float rAngle = UnityEngine.Random.Range(-Mathf.PI, Mathf.PI);
						posTest.x += Mathf.Cos(rAngle) * wanderRange;
						posTest.y += Mathf.Sin(rAngle) * wanderRange;
						aryTest[1] = posTest;
						float gTest = PathFindMap.GAdjustPath(aryTest);
						if (gTest < gBest) {
							gBest = gTest;
							posBest = aryTest[1];
						}
					}
					m_posPathEnd = posBest;
				}
				else {
					string waaidTo = MPlayer.instance.GetString(KEY_TRAVEL_TO, null, true);
					m_posPathEnd = PosFromWaaid(waaidTo);
				}
				// The path maker is the child named after the horse id. When m_pathmaker is null,
				// the later states skip all drawing.
				if (pathMakerParent != null) {
					string horseId = MPlayer.instance.horseId;
					for (int i = 0; i < pathMakerParent.childCount; i++) {
						Transform child = pathMakerParent.GetChild(i);
						if (child.gameObject.name == horseId) {
							m_pathmaker = child.GetComponent<PathMaker>();
							break;
						}
					}
				}
			}
			break;
		case State.ZoomBeforeStartPath:
			if (m_pathmaker != null) {
				m_pathmaker.FadeCurrentHoofprints();
				m_pathmaker.GoTo(m_posPathStart);
				if (MPlayer.instance.GetBool(KEY_WANDERING))
					m_pathmaker.PathTo(m_posPathEnd, 0, PathMaker.Arc.Out);
				else
					m_pathmaker.PathTo(m_posPathEnd, 0, PathMaker.Arc.None);
			}
			{
				// Fits the path's bounds into 80% of the viewport, and the smaller axis ratio
				// wins. For a 1000x800 viewport (800x640 after scaling) and bounds of 400x1600,
				// the ratios are 2 and 0.4, so the goal is 0.4. A zero-extent axis divides to
				// infinity, so the other axis decides. If both extents are zero, the goal clamps
				// to zoomMax. Wandering centres on the start instead of the box middle.
				Vector2 posMin;
				Vector2 posMax;
				if (m_pathmaker != null) {
					posMin = m_pathmaker.posMin;
					posMax = m_pathmaker.posMax;
				}
				else {
					posMin = Vector2.Min(m_posPathStart, m_posPathEnd);
					posMax = Vector2.Max(m_posPathStart, m_posPathEnd);
				}
				Vector2 posPath;
				if (MPlayer.instance.GetBool(KEY_WANDERING))
					posPath = m_posPathStart;
				else
					posPath = (posMin + posMax) * 0.5f;
				Vector2 sizeViewport = scrollRect.viewport.rect.size * 0.8f;
				sizeViewport.x /= posMax.x - posMin.x;
				sizeViewport.y /= posMax.y - posMin.y;
				float rZoom = Mathf.Min(Mathf.Abs(sizeViewport.x), Mathf.Abs(sizeViewport.y));
				SetZoomGoal(rZoom, posPath);
				SetGoal(posPath);
				if (m_pathmaker != null)
					m_pathmaker.scale = 1.0f / m_rXyZoomGoal;
			}
			break;
		// Only the fraction rActive is drawn now. CompletePath draws the rest with a fraction of
		// 1.
		case State.ActuallyStartPath:
			if (m_pathmaker != null) {
				float rActive;
				if (MPlayer.instance.GetBool(KEY_WANDERING))
					rActive = 1.0f;
				else
					rActive = ExtensionMethods.Rand(encounterPathFraction);
				m_pathmaker.ContinuePath(rActive);
				m_pathmaker.gameObject.SetActive(true);
			}
			break;
		case State.RunEncounterScript:
			// After the script runs, UpdateState checks Dialog.instance.isTriggered to decide
			// whether to pause.
			ScriptContext sc = new ScriptContext("randomencounter", MPlayer.instance, Waa.instance.waa);
			sc.Run();
			break;
		case State.CompletePath:
			if (m_pathmaker != null) {
				// The end comes from the teleport request, not the stored destination, so a target
				// changed by the script is followed. A wander continues only while that target is
				// the start or the map's waaidTravel. Otherwise wandering is cleared and the end
				// is handled as an arrival.
				string waaidEnd = Waa.waareqTeleport.waaid;
				bool fWandering = MPlayer.instance.GetBool(KEY_WANDERING);
				if (fWandering) {
					string waaidFrom = MPlayer.instance.GetString(KEY_TRAVEL_FROM, null, false);
					if (waaidEnd != waaidFrom && waaidEnd != waaidTravel) {
						MPlayer.instance.SetBool(KEY_WANDERING, false);
						fWandering = false;
					}
				}
				if (fWandering) {
					m_pathmaker.PathTo(m_posPathStart, 1.0f, PathMaker.Arc.In);
				}
				else {
					MapIcon micon;
					// A movable destination icon is moved to wherever the path maker stopped, and
					// that spot is saved.
					if (m_mpWaaidMicon.TryGetValue(StrRootWaa(waaidEnd), out micon) && micon.isMovable) {
						SetMovableIconPosition(micon, m_pathmaker.posCur);
						micon.gameObject.SetActive(true);
					}
					else {
						Vector2 posEnd = PosFromWaaid(waaidEnd);
						// An end more than one map unit from the plan (squared distance over 1)
						// re-paths and refits the zoom the same way ZoomBeforeStartPath does.
						if ((posEnd - m_posPathEnd).sqrMagnitude > 1.0f) {
							// waa teleport was redirected by the script
							m_posPathEnd = posEnd;
							m_pathmaker.PathTo(m_posPathEnd, 1.0f, PathMaker.Arc.None);
							Vector2 posMin = m_pathmaker.posMin;
							Vector2 posMax = m_pathmaker.posMax;
							Vector2 posPath = (posMin + posMax) * 0.5f;
							Vector2 sizeViewport = scrollRect.viewport.rect.size * 0.8f;
							sizeViewport.x /= posMax.x - posMin.x;
							sizeViewport.y /= posMax.y - posMin.y;
							float rZoom = Mathf.Min(Mathf.Abs(sizeViewport.x), Mathf.Abs(sizeViewport.y));
							SetZoomGoal(rZoom, posPath);
							SetGoal(posPath);
							m_pathmaker.scale = 1.0f / m_rXyZoomGoal;
							m_pathmaker.FadeCurrentHoofprints();
						}
						else {
							m_pathmaker.CompletePath();
						}
					}
				}
			}
			break;
		case State.ZoomBeforeExit:
			m_tZoomBeforeExit = m_tState;
			// The goal is unclamped, so the exit zoom can go past zoomMax. Update steps toward it
			// over zoomBeforeExitTime, timed from m_tZoomBeforeExit.
			SetZoomGoal(m_rtZoom.localScale.x + zoomDeltaExit, m_posPathEnd, false);
			break;
		case State.ExitWithZoom:
			Close();
			break;
		case State.ExitNoZoom:
			Close();
			break;
		}

		if (reticle != null)
			reticle.gameObject.SetActive(m_state == State.Interactable);
	}

	/// <summary>
	/// Loops until a pass leaves the state unchanged, so instant chains such as IconClicked to
	/// ActuallyStartPath finish in one call. d is sampled once for the whole call.
	/// </summary>
	public void UpdateState() {
		double d = ClockState.T(ClockState.Clock.Dialog);
		State statePrev;
		do {
			statePrev = m_state;
			switch (m_state) {
			case State.Nil:
				SetState(State.Interactable);
				break;
			case State.IconClicked:
				{
					string waaidBase = m_waaidBase;
					string waaidTravel = MPlayer.instance.GetString(KEY_TRAVEL_TO, null, false);
					// A destination with the same root as the start needs no path. The map exits
					// without zoom, with the end set to the start's position.
					if (StrRootWaa(waaidBase) == StrRootWaa(waaidTravel)) {
						m_posPathEnd = PosFromWaaid(waaidBase);
						SetState(State.ExitNoZoom);
					}
					else {
						SetState(State.StartPath);
					}
				}
				break;
			case State.StartPath:
				SetState(State.ZoomBeforeStartPath);
				break;
			case State.ZoomBeforeStartPath:
				SetState(State.ActuallyStartPath);
				break;
			case State.ActuallyStartPath:
				if (m_pathmaker == null || m_pathmaker.isIdle || d - m_tState >= pathingTimeout)
					SetState(State.RunEncounterScript);
				break;
			case State.RunEncounterScript:
				SetState(State.WaitForEncounterScript);
				break;
			case State.WaitForEncounterScript:
				if (!Dialog.instance.isTriggered)
					SetState(State.CompletePath);
				else
					SetState(State.PauseAfterEncounterScript);
				break;
			case State.PauseAfterEncounterScript:
				if (d - m_tState >= pauseAfterEncounterTime)
					SetState(State.CompletePath);
				break;
			case State.CompletePath:
				// Finishes when the path maker is missing, idle or timed out. A wander returns to
				// Interactable. A normal trip can start the exit zoom early, once dTLeft is within
				// zoomBeforeExitTime.
				if (m_pathmaker == null || m_pathmaker.isIdle || d - m_tState >= pathingTimeout) {
					if (MPlayer.instance.GetBool(KEY_WANDERING))
						SetState(State.Interactable);
					else
						SetState(State.ZoomBeforeExit);
				}
				else if (!MPlayer.instance.GetBool(KEY_WANDERING) && m_pathmaker.dTLeft <= zoomBeforeExitTime) {
					SetState(State.ZoomBeforeExit);
				}
				break;
			case State.ZoomBeforeExit:
				// Closes once the zoom time left drops below the fader's fadeTime. With
				// zoomBeforeExitTime 0.5 and fadeTime 0.3, that is 0.2 s after entering. The zoom
				// keeps animating in ExitWithZoom.
				if (zoomBeforeExitTime - (d - m_tState) < FadeState.instance.uiFader.fadeTime)
					SetState(State.ExitWithZoom);
				break;
			}
		} while (m_state != statePrev);
	}

	/// <summary>
	/// Takes the scaled map point minus half the viewport and divides by the scrollable extent
	/// (scaled content minus viewport), clamped to 0..1. For content 4096 wide at zoom 0.5 with a
	/// 1000 viewport, the extent is 1048, and x 2048 gives (1024-500)/1048, which is 0.5.
	/// </summary>
	Vector2 PosNormalizedFromMap(Vector2 posMap) {
		Vector2 sizeViewport = scrollRect.viewport.rect.size;
		Vector2 sizeZoom = Vector2.Scale(m_rtZoom.rect.size, m_rtZoom.localScale) - sizeViewport;
		Vector2 posDelta = Vector2.Scale(posMap, m_rtZoom.localScale) - sizeViewport * 0.5f;
		Vector2 posNormalized;
		posNormalized.x = posDelta.x / sizeZoom.x;
		posNormalized.y = posDelta.y / sizeZoom.y;
		posNormalized.x = Mathf.Clamp01(posNormalized.x);
		posNormalized.y = Mathf.Clamp01(posNormalized.y);
		return posNormalized;
	}

	/// <summary>
	/// Unclamped inverse of PosNormalizedFromMap. It returns the map point at the viewport centre.
	/// </summary>
	Vector2 PosMapFromNormalized(Vector2 posNormalized) {
		Vector2 sizeViewport = scrollRect.viewport.rect.size;
		Vector2 sizeZoom = Vector2.Scale(m_rtZoom.rect.size, m_rtZoom.localScale) - sizeViewport;
		Vector2 posDelta = Vector2.Scale(posNormalized, sizeZoom) + sizeViewport * 0.5f;
		Vector2 posMap;
		posMap.x = posDelta.x / m_rtZoom.localScale.x;
		posMap.y = posDelta.y / m_rtZoom.localScale.y;
		return posMap;
	}

	/// <summary>
	/// SetAsLastSibling draws the indicator above sibling icons.
	/// </summary>
	public void SetHome(Vector2 posHome) {
		m_posHome = posHome;
		homeIndicator.localPosition = m_posHome;
		homeIndicator.SetAsLastSibling();
	}

	public string StrPosition() {
		return "";
	}

	/// <summary>
	/// Saves the current normalized position so Update can tell when the scroll was moved by
	/// something other than UpdateAutoScroll.
	/// </summary>
	public void SetGoal(Vector2 posGoal) {
		m_posGoal = posGoal;
		m_fAutoScrolling = true;
		m_posNormalizedAutoZoom = scrollRect.normalizedPosition;
	}

	void Update() {
		if (ClockState.IsPaused(ClockState.Clock.Dialog))
			return;
		if (ModelManager.Instance.loadCount > m_nLoadCount)
			Load();

		float dT = ClockState.Dt(ClockState.Clock.Dialog);
		if (m_state == State.Interactable) {
			// t is the fraction of the blink cycle elapsed since entering Interactable. With 0.5 s
			// on and 0.25 s off, the indicator shows for the first 0.5 s of every 0.75 s.
			float t = (float)(ClockState.T(ClockState.Clock.Dialog) - m_tState) / (homeIndicatorOnTime + homeIndicatorOffTime);
			t -= Mathf.Floor(t);
			homeIndicator.gameObject.SetActive(t < homeIndicatorOnTime / (homeIndicatorOnTime + homeIndicatorOffTime));
		}
		else {
			homeIndicator.gameObject.SetActive(false);
		}

		MapIcon miconNextReticle = null;
		switch (m_state) {
		case State.Interactable:
			if (Controls.ui.GetKeyDown(Key.Map_Wander)) {
				Wander();
			}
			else if (m_miconNearReticle != null && Controls.ui.GetKeyDown(Key.Map_Select)) {
				GoTo(m_miconNearReticle);
			}
			else {
				if (m_fAutoScrolling && m_posNormalizedAutoZoom != scrollRect.normalizedPosition) {
					// User touched the scrollbar; give up auto-scroll
					m_fAutoScrolling = false;
				}
				Vector2 dirScroll = Vector2.zero;
				if (Controls.ui.GetKey(Key.Map_ScrollLeft)) {
					dirScroll.x--;
					m_fAutoScrolling = false;
				}
				if (Controls.ui.GetKey(Key.Map_ScrollRight)) {
					dirScroll.x++;
					m_fAutoScrolling = false;
				}
				if (Controls.ui.GetKey(Key.Map_ScrollDown)) {
					dirScroll.y--;
					m_fAutoScrolling = false;
				}
				if (Controls.ui.GetKey(Key.Map_ScrollUp)) {
					dirScroll.y++;
					m_fAutoScrolling = false;
				}
				float dZoom = 0;
				if (Controls.ui.GetKey(Key.Map_ZoomIn)) {
					dZoom += keyboardZoomSpeed;
				}
				if (Controls.ui.GetKey(Key.Map_ZoomOut)) {
					dZoom -= keyboardZoomSpeed;
				}
				if (dirScroll.sqrMagnitude > 0) {
					// The step is divided by the zoom so on-screen speed stays constant, and zoom
					// 0.5 doubles the map-space step. With a reticle, the reticle moves, is
					// clamped to the map rect, and auto-scroll follows it. Without one, the scroll
					// position moves directly.
					Vector2 dPos = dT / m_rXyZoom * keyboardMoveSpeed * dirScroll.normalized;
					if (reticle != null) {
						m_posReticleMap += dPos;
						Rect rect = m_rtMap.rect;
						m_posReticleMap.x = Mathf.Clamp(m_posReticleMap.x, 0.0f, rect.size.x);
						m_posReticleMap.y = Mathf.Clamp(m_posReticleMap.y, 0.0f, rect.size.y);
						SetGoal(m_posReticleMap);
					}
					else {
						Vector2 posMap = PosMapFromNormalized(scrollRect.normalizedPosition);
						posMap += dPos;
						Vector2 posNormalized = PosNormalizedFromMap(posMap);
						scrollRect.normalizedPosition = posNormalized;
					}
				}
				if (dZoom != 0) {
					// Zooms about the reticle, or else about the viewport centre. The goal is
					// re-set afterwards so the view keeps following the reticle.
					Vector2 posPointer;
					if (reticle != null)
						posPointer = reticle.transform.position;
					else {
						RectTransform rt = scrollRect.transform as RectTransform;
						Rect rect = rt.rect;
						posPointer = rt.TransformPoint(rect.center);
					}
					AdjustZoom(dZoom * dT, posPointer);
					if (reticle != null)
						SetGoal(m_posReticleMap);
				}
			}
			// Picks the nearest visible icon centre within reticleRadius. The focused icon's
			// centre offset is divided by focusedIconScale to cancel its enlargement, so focusing
			// does not shift its measured spot.
			if (reticle != null) {
				Vector2 posReticle = reticle.transform.position;
				float rSq = reticleRadius * reticleRadius + 1;
				MapIcon miconBest = null;
				foreach (MapIcon micon in m_mpWaaidMicon.Values) {
					if (micon.gameObject.activeSelf) {
						RectTransform rt = micon.transform as RectTransform;
						Rect rect = rt.rect;
						Vector2 posIcon = rt.TransformVector(rect.center);
						if (micon == m_miconNearReticle)
							posIcon /= focusedIconScale;
						posIcon += (Vector2)rt.position;
						float rSqTest = (posIcon - posReticle).sqrMagnitude;
						if (rSqTest < rSq) {
							rSq = rSqTest;
							miconBest = micon;
						}
					}
				}
				miconNextReticle = miconBest;
			}
			break;
		case State.ExitWithZoom:
		case State.ExitNoZoom:
			m_fAutoScrolling = false;
			break;
		}

		// Runs every frame. Outside Interactable, miconNextReticle is null, which clears the
		// focus.
		SetIconNearReticle(miconNextReticle);
		switch (m_state) {
		case State.ZoomBeforeExit:
		case State.ExitWithZoom:
			{
				// Each frame covers dT/tOut of the remaining gap, so the zoom arrives as tOut
				// reaches zero. It snaps to the goal once less than a frame is left.
				float tOut = (float)(zoomBeforeExitTime - (ClockState.T(ClockState.Clock.Dialog) - m_tZoomBeforeExit));
				if (tOut < dT)
					SetZoom(m_rXyZoomGoal);
				else
					SetZoom(m_rXyZoom + (m_rXyZoomGoal - m_rXyZoom) * dT / tOut);
			}
			break;
		default:
			UpdateZoom(dT);
			break;
		}
		if (m_fAutoScrolling) {
			UpdateAutoScroll(dT);
		}

		if (reticle != null) {
			Vector3 pos = m_rtMap.TransformPoint(m_posReticleMap);
			pos.z = reticle.transform.position.z;
			reticle.transform.position = pos;
		}
	}

	/// <summary>
	/// When leaving interactable, a group is pushed only if none is held yet. Returning pops it and
	/// resets the id.
	/// </summary>
	void SetInteractable(bool fInteract) {
		if (closeButton != null) {
			closeButton.SetActive(fInteract);
		}
		if (closeButtonAlt != null) {
			closeButtonAlt.SetActive(fInteract);
		}
		if (wanderButton != null) {
			wanderButton.SetActive(fInteract);
		}
		CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
		if (canvasGroup != null) {
			canvasGroup.interactable = fInteract;
			canvasGroup.blocksRaycasts = fInteract;
		}
		if (fInteract) {
			ControlLegend.NGroupPop(m_ctrlgrpPushed);
			m_ctrlgrpPushed = 0;
		}
		else {
			if (m_ctrlgrpPushed == 0)
				m_ctrlgrpPushed = ControlLegend.NGroupPush();
		}
	}

	public void Close() {
		if (onClose != null)
			onClose();
	}

	public void OnClose() {
		ControlLegend.NGroupPop(m_ctrlgrpPushed);
		m_ctrlgrpPushed = 0;
	}

	/// <summary>
	/// Works only from Interactable. It skips IconClicked and onClickIcon and goes straight to
	/// StartPath, with the base as both start and destination.
	/// </summary>
	public void Wander() {
		if (m_state != State.Interactable)
			return;
		string waaidWander = m_waaidBase;
		MPlayer.instance.SetString(KEY_TRAVEL_FROM, waaidWander);
		MPlayer.instance.SetString(KEY_TRAVEL_TO, waaidWander);
		MapIcon micon;
		if (m_mpWaaidMicon.TryGetValue(waaidWander, out micon) && micon != null)
			MPlayer.instance.SetString(KEY_REGION_TO, micon.region);
		MPlayer.instance.SetBool(KEY_WANDERING, true);
		SetState(State.StartPath);
	}

	public void OnZoomScroll(Vector2 dPos, Vector2 posPointer) {
		AdjustZoom(dPos.y, posPointer);
	}

	/// <summary>
	/// Steps in log space, so equal inputs scale the zoom by equal factors. With a goal of 0.5 and
	/// g*zoomScale of 0.1, the new goal is 0.5*e^0.1, about 0.553.
	/// </summary>
	void AdjustZoom(float g, Vector2 posPointer) {
		float rXyLogScale = Mathf.Log(m_rXyZoomGoal);
		rXyLogScale += g * zoomScale;
		Vector2 posLocal = (Vector2)m_rtMap.InverseTransformPoint(posPointer) - m_rtMap.rect.min;
		SetZoomGoal(Mathf.Exp(rXyLogScale), posLocal);
	}

	float m_dTZoomState = 0;
	Vector2 m_posZoomCenter;

	void SetZoomGoal(float rXyZoom, Vector2 posCenter, bool fClamp = true) {
		if (fClamp)
			m_rXyZoomGoal = Mathf.Clamp(rXyZoom, zoomMin, zoomMax);
		else
			m_rXyZoomGoal = rXyZoom;
		m_posZoomCenter = posCenter;
	}

	/// <summary>
	/// Keeps m_posZoomCenter fixed on screen by scaling the view centre's offset from it by old/new
	/// zoom. An offset of 200 at zoom 0.5 becomes 100 at zoom 1. ForceUpdateCanvases makes the new
	/// scale visible to the normalized-position maths.
	/// </summary>
	void SetZoom(float rXyZoom) {
		Vector2 posDelta = PosMapFromNormalized(scrollRect.normalizedPosition) - m_posZoomCenter;
		posDelta *= m_rXyZoom / rXyZoom;

		m_rXyZoom = rXyZoom;
		m_rtZoom.localScale = Vector3.one * m_rXyZoom;

		float scIcon = Mathf.Clamp(1.0f/m_rXyZoom, iconZoomMin, iconZoomMax);
		Vector3 scaleIcon = Vector3.one * scIcon;
		Transform tFocused = (m_miconNearReticle != null ? m_miconNearReticle.transform : null);
		for (int i = 0; i < iconParent.childCount; i++) {
			Transform child = iconParent.GetChild(i);
			if (child == tFocused)
				child.localScale = scaleIcon * focusedIconScale;
			else
				child.localScale = scaleIcon;
		}
		homeIndicator.localScale = scaleIcon;

		Canvas.ForceUpdateCanvases();
		scrollRect.normalizedPosition = PosNormalizedFromMap(m_posZoomCenter + posDelta);
	}

	/// <summary>
	/// Critically damped spring (damping 2√k) in normalized scroll space. A step longer than the
	/// remaining distance snaps to the goal. The result is stored for drag detection.
	/// </summary>
	void UpdateAutoScroll(float dT) {
		Vector2 pos = scrollRect.normalizedPosition;
		Vector2 posGoal = PosNormalizedFromMap(m_posGoal);
		float dampK = Mathf.Sqrt(autoScrollSpring) * 2.0f;
		Vector2 disp = posGoal - pos;
		Vector2 vAccel = disp * autoScrollSpring - m_vAutoScroll * dampK;
		m_vAutoScroll += vAccel * dT;
		Vector2 dPos = m_vAutoScroll * dT;
		if (dPos.sqrMagnitude > disp.sqrMagnitude)
			pos = posGoal;
		else
			pos += dPos;
		pos.x = Mathf.Clamp01(pos.x);
		pos.y = Mathf.Clamp01(pos.y);
		scrollRect.normalizedPosition = pos;
		m_posNormalizedAutoZoom = pos;
	}

	/// <summary>
	/// The same spring applied to zoom. The damping term is clamped to the current speed so it
	/// cannot reverse it. The zoom snaps when a step passes the goal in the goal's direction, and
	/// the result is clamped to the zoom range.
	/// </summary>
	void UpdateZoom(float dT) {
		float rXyZoom = m_rXyZoom;
		float rXyZoomGoal = m_rXyZoomGoal;
		float dampK = Mathf.Sqrt(autoZoomSpring) * 2.0f;
		float disp = rXyZoomGoal - rXyZoom;
		float vAccel = disp * autoZoomSpring * dT;
		float vDamp = Mathf.Clamp(-m_svAutoZoom * dampK * dT, -Mathf.Abs(m_svAutoZoom), Mathf.Abs(m_svAutoZoom));
		m_svAutoZoom += vAccel + vDamp;
		float dSvAutoZoom = m_svAutoZoom * dT;
		if (Mathf.Sign(dSvAutoZoom) == Mathf.Sign(disp) && Mathf.Abs(dSvAutoZoom) > Mathf.Abs(disp))
			rXyZoom = rXyZoomGoal;
		else
			rXyZoom += dSvAutoZoom;
		rXyZoom = Mathf.Clamp(rXyZoom, zoomMin, zoomMax);
		SetZoom(rXyZoom);
	}

	/// <summary>
	/// Editor-only markers: the zoom centre in red and the view centre in blue, both offset by the
	/// map size, plus obstacle boxes in gray in iconParent space.
	/// </summary>
	void OnDrawGizmos() {
		if (m_rtMap != null) {
			Gizmos.color = Color.red;
			Gizmos.DrawSphere(m_rtMap.TransformPoint(m_posZoomCenter - m_rtMap.rect.size), 10);
			Gizmos.color = Color.blue;
			Gizmos.DrawSphere(m_rtMap.TransformPoint(PosMapFromNormalized(scrollRect.normalizedPosition) - m_rtMap.rect.size), 10);
		}
		Gizmos.color = Color.gray;
		foreach (PathFindMap.Obstacle ob in m_aryObs)
			Gizmos.DrawWireCube(iconParent.TransformPoint((ob.min + ob.max) * 0.5f), iconParent.TransformVector(ob.max - ob.min));
		PathFindMap.DrawGizmos(iconParent);
	}
}
