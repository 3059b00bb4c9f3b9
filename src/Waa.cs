/*
 * Loads one area model from ModelManager.waas into the scene and keeps it running. Each frame
 * Update asks the game's state machine for a request and checks ModelManager.loadCount for a
 * reload. When the request differs from the current one, it starts the IenLoad coroutine;
 * otherwise it applies music, ambient sound and mixer settings and scrolls moving parallax layers.
 * IenLoad fades out, destroys the previous scene, clones the area and runs its init script, then
 * builds the camera, ground, walls, parallax tiles, elements, clutter and touch detectors, places
 * the player, saves if asked, runs onenter and any queued post-transition script, and pops the
 * fader. Static helpers fill a single pending request, s_waareqTeleport, and a single pending
 * script. Tiling writes each layer's left and right edge back into the loaded area, and
 * UpdateMovingParallax reads those values to wrap scrolling sprites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using UnityEngine.SceneManagement;

using Rewired;
using Newtonsoft.Json;

/// <summary>
/// Single scene-wide component: Awake stores it in the static instance, which static helpers such
/// as RunPostTransitionScript dereference.
/// </summary>
public class Waa : MonoBehaviour {
	/// <summary>
	/// Element ids with special handling in UpdateElements: the player element is created there
	/// when the area does not declare one, and pardner and horse are filled from cold storage by
	/// the player's current index.
	/// </summary>
	public const string ID_ELEMENT_PLAYER = "player";
	public const string ID_ELEMENT_PARDNER = "pardner";
	public const string ID_ELEMENT_HORSE = "horse";

	/// <summary>
	/// Area flag that turns the letterbox on for exterior areas as well; interiors always get it.
	/// </summary>
	const string KEY_FOREGROUNDCURTAINS = "foregroundcurtains";

	/// <summary>
	/// Built once in Awake as "ambientsound1".."ambientsound4" and
	/// "ambientvolume1".."ambientvolume4". Update walks these in pairs, one per ambient slot.
	/// </summary>
	static string [] s_aStrAmbientSoundKey = null;
	static string [] s_aStrAmbientVolumeKey = null;

	/// <summary>
	/// White sprite used for flat cover cloths; each use tints it (black behind walls, plane colour
	/// for parallax) and scales it to the needed size.
	/// </summary>
	[SerializeField]
	Sprite dropclothWhite = null;

	/// <summary>
	/// Clear destroys every child of this and the other five parent transforms on each load, so
	/// nothing placed under them survives an area change.
	/// </summary>
	public Transform elementParent = null;
	public Transform floorElementParent = null;
	public Transform backWallParent = null;
	[SerializeField]
	Transform sceneryParent = null;
	[SerializeField]
	Transform terrainParent = null;
	[SerializeField]
	Transform foregroundParent = null;
	public SpriteShadowCaster spriteShadowPrefab = null;
	public MeshShadowCaster meshShadowPrefab = null;
	public SkinnedShadowCaster skinnedShadowPrefab = null;

	[SerializeField]
	private Letterbox letterbox = null;

	public delegate void Callback(Waa waa);

	public static Callback onWaaLoaded;		// called by Waa when a new waa is done loading
	public static Callback onWaaReloading;  // called by WAA when the current WAA is reloading cause a VERB_REINIT happened

	/// <summary>
	/// Set in Awake and cleared in OnDestroy only if it still points at this object, so a newer
	/// instance is not wiped by an older one being destroyed.
	/// </summary>
	public static Waa instance { get; private set; }

	/// <summary>
	/// Holds the Clone() of the requested area made in IenLoad; scripts, element updates and the
	/// tiling edge keys all act on this object.
	/// </summary>
	public MWaa waa { get; private set; }
	/// <summary>
	/// Gives an empty string while no area is loaded, so callers can compare ids without a null
	/// check.
	/// </summary>
	public string waaid {
		get {
			if (waa == null) {
				return "";
			}
			return waa.id;
		}
	}

	// level geometry
	public float leftEdge { get; private set; }
	/// <summary>
	/// leftEdge is 0 and rightEdge is width*1024. The Geom values start equal to them and are
	/// pushed outward when an area has no wall sprite. For example, width 2 gives rightEdge 2048;
	/// with no right wall on a 16:9 screen, rightGeom = 2048 + 256*1.7778/1.33333 ≈ 2389.3.
	/// </summary>
	public float rightEdge { get; private set; }
	public float leftGeom { get; private set; }
	public float rightGeom { get; private set; }
	public float leftGeom16by9 { get; private set; }
	public float rightGeom16by9 { get; private set; }

	public FollowCamera followCamera { get; private set; }

	/// <summary>
	/// Scans elements whose condition holds, whose model is present and whose "interesting" flag is
	/// set, and measures only the x distance from xRef to the sprite centre. The strict &lt; keeps
	/// the first of equally near candidates in dictionary order. It returns false with posOut at
	/// zero when nothing qualifies.
	/// </summary>
	public bool FGetNearestInterestPosition(float xRef, out Vector3 posOut) {
		posOut = Vector3.zero;
		if (m_mpStrElement == null) {
			return false;
		}
		float dxNearest = float.MaxValue;
		foreach (Element element in m_mpStrElement.Values) {
			if (!element.condition) {
				continue;
			}
			if (element.element == null) {
				continue;
			}
			if (!element.element.GetBool("interesting", false)) {
				continue;
			}
			Vector3 posCenter = element.transform.position + element.centerSprite;
			float dx = Mathf.Abs(posCenter.x - xRef);
			if (dx < dxNearest) {
				dxNearest = dx;
				posOut = posCenter;
			}
		}
		return (dxNearest < float.MaxValue);
	}


	#region transitions
	// next transition state
	static public string scriptRunAfterTransition { get; private set; }
	/// <summary>
	/// Pending script and state consumed once by RunPostTransitionScript at the end of the next
	/// load.
	/// </summary>
	static public string scriptStateRunAfterTransition { get; private set; }
	static public string mixerSnapshot { get; private set; }
	/// <summary>
	/// Only one pending script is held; a second call before the transition replaces the first.
	/// </summary>
	static public void RunAfterNextTransition(string strScript, string strState = null) {
		scriptRunAfterTransition = strScript;
		scriptStateRunAfterTransition = strState;
	}
	/// <summary>
	/// ORs a flag onto the pending request. TeleportToWaa resets that request, so this must be
	/// called after it, as TeleportWithFadeUI does.
	/// </summary>
	static public void FadeUINextTeleport() {
		s_waareqTeleport.flags |= WaaRequestFlags.FadeUI;
	}
	static public void NoTitleCardNextTeleport() {
		s_waareqTeleport.flags |= WaaRequestFlags.SuppressTitleCard;
	}
	/// <summary>
	/// Stamps the pending request with a fresh, lower uid. Update treats any uid different from the
	/// current request's as a new request, so this lets a teleport to the already loaded area
	/// trigger a full load.
	/// </summary>
	static public void ForceNextTeleport() {
		s_waareqTeleport.uid = --s_uidCur;
	}
	/// <summary>
	/// Order matters: FadeUINextTeleport runs after TeleportToWaa because the latter replaces the
	/// pending request and would drop the flag.
	/// </summary>
	static public void TeleportWithFadeUI(string strDest, bool fSaveAfter = true) {
		TeleportToWaa(strDest, true);
		FadeUINextTeleport();
	}
	/// <summary>
	/// Map-style coordinates: z is scaled by 1.5 and y is forced to 0. For example, (100, 40)
	/// becomes world position (100, 0, 60).
	/// </summary>
	static public void TeleportWithPoint(string strDest, int x, int z, bool fSaveAfter = true) {
		TeleportToWaa(strDest, fSaveAfter);
		s_waareqTeleport.flags |= WaaRequestFlags.PlayerPosition;
		s_waareqTeleport.pos.x = x;
		s_waareqTeleport.pos.y = 0;
		s_waareqTeleport.pos.z = z * 1.5f;
	}
	static public void TeleportWithPoint(string strDest, Vector3 pos, bool fSaveAfter = true) {
		TeleportToWaa(strDest, fSaveAfter);
		s_waareqTeleport.flags |= WaaRequestFlags.PlayerPosition;
		s_waareqTeleport.pos = pos;
	}

	static public void TeleportToSavedWaa(string strDest) {
		// Saved form is "id" or "id,x,z". Any other number of fields is ignored, and non-integer x
		// or z makes int.Parse throw.
		// The request left from the last character is dropped first: a save naming an unknown
		// area then leaves none, and GameplayState counts the load as failed.
		s_waareqTeleport = WaaRequest.None;
		string [] astr = strDest.Split(',');
		// For example, "mine,320,40" becomes a request for "mine" at (320, 0, 60) with no save
		// flag; "mine" alone keeps whatever start position the area gives.
		if (astr.Length == 3) {
			TeleportWithPoint(astr[0], int.Parse(astr[1]), int.Parse(astr[2]), false);
		}
		else if (astr.Length == 1) {
			TeleportToWaa(astr[0], false);
		}
	}

	/// <summary>
	/// The one pending request that every static teleport helper overwrites or adds flags to;
	/// exposed read-only through waareqTeleport.
	/// </summary>
	static WaaRequest s_waareqTeleport = WaaRequest.None;
	/// <summary>
	/// Starts at 0 and only moves down, through ForceNextTeleport, so each forced request gets a
	/// uid that no earlier request used.
	/// </summary>
	static int s_uidCur = 0;

	/// <summary>
	/// An empty id, or one not in ModelManager.waas, returns early and leaves the pending request
	/// as it was. Otherwise the request is rebuilt from None, which drops flags and positions set
	/// by earlier calls.
	/// </summary>
	static public void TeleportToWaa(string strWaaid, bool fSaveAfter = true) {
		if (string.IsNullOrEmpty(strWaaid)) {
			return;
		}
		MWaa waaDest;
		if (!ModelManager.Instance.waas.TryGetValue(strWaaid, out waaDest)) {
			return;
		}
		s_waareqTeleport = WaaRequest.None;
		s_waareqTeleport.waaid = strWaaid;
		if (fSaveAfter) {
			s_waareqTeleport.flags |= WaaRequestFlags.Save;
		}
		s_waareqTeleport.uid = s_uidCur;
	}

	/// <summary>
	/// Request that the current or in-progress load is serving; Update clears its FadeUI flag when
	/// it is adopted.
	/// </summary>
	public WaaRequest waareqCur { get { return m_waareqCur; } }
	static public WaaRequest waareqTeleport { get { return s_waareqTeleport; } }
	#endregion

	#region ui
	/// <summary>
	/// Re-syncs element objects with the model after a script has changed it, then forces a single
	/// depth-sort pass so the new state is drawn in the right order.
	/// </summary>
	public void UpdateElementsAfterScript() {
		UpdateElements();
		DepthSortingManager.ForceUpdateOneTime();
	}

	/// <summary>
	/// Each element may adjust the position in turn, and its output feeds the next, so the result
	/// depends on dictionary order. With no elements the input position comes back unchanged.
	/// </summary>
	public Vector3 PosNearestWalkable(Vector3 pos, Vector2 offset) {
		foreach (Element element in m_mpStrElement.Values) {
			pos = element.PosNearestWalkable(pos, offset);
		}
		return pos;
	}

	/// <summary>
	/// Stops at the first element that reports an intersection; false when the map is empty.
	/// </summary>
	public bool FIsIntersecting(Vector3 pos, float dX, float dZ) {
		foreach (Element element in m_mpStrElement.Values) {
			if (element.FIsIntersecting(pos, dX, dZ)) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// waaid returns waa.id whenever waa is set, so this is true exactly when an area model is
	/// present.
	/// </summary>
	public bool isLoaded { get { return waa != null && waa.id == waaid; } }
	public bool isDark { get { return waa == null ? false : waa.GetBool("dark", false); } }
	public bool noLantern { get { return waa == null ? false : waa.GetBool("nolantern", false); } }
	public bool suppressMap { get { return waa == null ? false : waa.GetBool("nomap", false); } }
	/// <summary>
	/// True only when the loaded area's "parentwaa" string equals "house"; false with no instance
	/// or no area.
	/// </summary>
	public static bool suppressMapNewLabel { get { return instance == null || instance.waa == null ? false : instance.waa.GetString("parentwaa", "", true) == "house"; } }
	public bool suppressJournal { get { return waa == null ? false : waa.GetBool("nojournal", false); } }
	/// <summary>
	/// Parsed as (flag || waa == null) ? true : notitlecard. A request with SuppressTitleCard, or
	/// no loaded area, hides the card; otherwise the area's own flag decides.
	/// </summary>
	public bool suppressTitleCard { get { return m_waareqCur.F(WaaRequestFlags.SuppressTitleCard) || waa == null ? true : waa.GetBool("notitlecard", false); } }
	public bool hidePlayer { get { return waa == null ? false : waa.GetBool("hideplayer", false); } }
	/// <summary>
	/// Unlike the neighbouring flags, this defaults to true when no area is loaded.
	/// </summary>
	public bool hideOverlays { get { return waa == null ? true : waa.GetBool("nooverlays", false); } }
	public bool isInterior { get; private set; }
	public Camera worldCamera { get; private set; }
	/// <summary>
	/// Reset to 12 at each load, then replaced by the x Euler angle of the loaded camera when one
	/// is found; the wall touch detector and tilted sprite walls use it.
	/// </summary>
	public float cameraTilt { get; private set; }
	public bool isElVibrato { get; private set; }
	/// <summary>
	/// Also true between a model reload (loadCount changing) and the next Update, which will start
	/// a forced reload.
	/// </summary>
	public bool isLoadingOrGoingToLoad { get { return m_crtLoad != null || lastLoadCount != ModelManager.Instance.loadCount; } }
	#endregion


	////////////////////////////////////////////////////////////////////////////////
	//
	// IEnumerator
	//
	private WaaRequest m_waareqCur;
	/// <summary>
	/// Non-null while IenLoad runs; cleared in that coroutine's finally block. Update skips audio
	/// and parallax work while it is set.
	/// </summary>
	private Coroutine m_crtLoad;
	/// <summary>
	/// The fader the current load pushed; PopFader releases it once and nulls it, so repeated calls
	/// are harmless.
	/// </summary>
	private Fader m_faderPushedByLoadCoroutine;
	/// <summary>
	/// Snapshot of ModelManager.loadCount taken when a load starts; a later mismatch makes
	/// WaareqCurrent build a forced reload.
	/// </summary>
	private int lastLoadCount;

	#region MonoBehavior
	/// <summary>
	/// Each parallax record pairs a key with the parent whose children it scans.
	/// TileSpritesHorizontal names every tile object after its key, and UpdateMovingParallax finds
	/// tiles by that name, so these keys must match the ones CreateGeometry tiles with.
	/// </summary>
	private void Awake() {
		instance = this;

		m_aryMpr = new List<MovingParallaxRecord>();
		m_aryMpr.Add(MovingParallaxRecord.Create("parallax2", sceneryParent));
		m_aryMpr.Add(MovingParallaxRecord.Create("parallax1", sceneryParent));
		m_aryMpr.Add(MovingParallaxRecord.Create("ground", terrainParent));
		m_aryMpr.Add(MovingParallaxRecord.Create("horizon", terrainParent));
		m_aryMpr.Add(MovingParallaxRecord.Create("foregroundparallax", foregroundParent));
		m_aryMpr.Add(MovingParallaxRecord.Create("foregroundparallax1", foregroundParent));
		m_aryMpr.Add(MovingParallaxRecord.Create("foregroundparallax2", foregroundParent));
		m_aryMpr.Add(MovingParallaxRecord.Create("foregroundparallax3", foregroundParent));

		if (s_aStrAmbientSoundKey == null) {
			s_aStrAmbientSoundKey = new string[4];
			s_aStrAmbientVolumeKey = new string[4];
			for (int i = 0; i < s_aStrAmbientSoundKey.Length; i++) {
				s_aStrAmbientSoundKey[i] = "ambientsound" + (i + 1);
				s_aStrAmbientVolumeKey[i] = "ambientvolume" + (i + 1);
			}
		}
	}

	private void OnDestroy() {
		if (instance == this) {
			instance = null;
		}
	}

	/// <summary>
	/// A state-machine request wins if it forces a reload or differs in id or uid from the current
	/// one. Otherwise, if the model has been reloaded, the current request is reissued with
	/// ForceReload and the player's present position, so the player stays put. Without a player,
	/// PlayerPosition is cleared and the area's startxy applies.
	/// </summary>
	WaaRequest WaareqCurrent() {
		// look for requests
		WaaRequest waareq = WaaRequest.None;
		if (WestOfLoathing.instance.state_machine.FTryGetWaareq(ref waareq)) {
			if (waareq.F(WaaRequestFlags.ForceReload) || waareq.waaid != m_waareqCur.waaid || waareq.uid != m_waareqCur.uid) {
				return waareq;
			}
		}
		if (lastLoadCount != ModelManager.Instance.loadCount) {
			if (onWaaReloading != null) {
				onWaaReloading(this);
			}
			waareq = m_waareqCur;
			waareq.flags |= WaaRequestFlags.ForceReload;
			if (PlayerController.instance != null) {
				waareq.pos = PlayerController.instance.transform.position;
				waareq.flags |= WaaRequestFlags.PlayerPosition;
			}
			else {
				waareq.flags &= ~WaaRequestFlags.PlayerPosition;
			}
		}
		return waareq;
	}

	/// <summary>
	/// A request is adopted only if it is forced or differs in id or uid. Anything else, including
	/// None or a repeat of the current request, leaves the running scene alone.
	/// </summary>
	void Update() {
		WaaRequest waareq = WaareqCurrent();
		if (!waareq.isNone) {
			if (waareq.F(WaaRequestFlags.ForceReload) || waareq.waaid != m_waareqCur.waaid || waareq.uid != m_waareqCur.uid) {
				m_waareqCur = waareq;
				m_waareqCur.flags &= ~WaaRequestFlags.FadeUI; // kill FadeUI flag in the current waareq
				// An interrupted load is stopped here and its pushed fader released before the new
				// load pushes its own.
				if (m_crtLoad != null) {
					StopCoroutine(m_crtLoad);
					PopFader();
				}
				lastLoadCount = ModelManager.Instance.loadCount;
				// The coroutine is started by name, so renaming IenLoad breaks loading without a
				// compile error.
				m_crtLoad = StartCoroutine("IenLoad");
			}
		}
		// hold off on music/mixer updates during load
		if (m_crtLoad != null) {
			return;
		}

		string strMusic = null;
		float vol = 1f;
		float fadeTime = -1f;

		if (waa != null) {
			// Area music is the default. For example, musicvolume 80 becomes a volume of 0.8, and
			// a fade time of -1 is passed through when the key is absent.
			strMusic = waa.GetString("music");
			vol = waa.GetInt("musicvolume", 100) * .01f;
			fadeTime = waa.GetFloat("musicfadetime", -1);
		}

		// The player's "music" value overrides the area's. The literal two-quote string or "0"
		// means silence and maps to null.
		strMusic = MPlayer.instance.GetString("music", strMusic);
		if (strMusic == "\"\"" || strMusic == "0") {
			strMusic = null;
		}

		SoundPlayer.instance.SetMusic(strMusic, vol, fadeTime);

		// Four ambient slots; with no area loaded each slot gets a null sound.
		for (int i = 0; i < s_aStrAmbientSoundKey.Length; i++) {
			string strAmbientSound = null;
			float ambientVol = 1f;
			if (waa != null) {
				strAmbientSound = waa.GetString(s_aStrAmbientSoundKey[i]);
				ambientVol = waa.GetFloat(s_aStrAmbientVolumeKey[i], 1f);
			}

			SoundPlayer.instance.SetAmbientSound(i, strAmbientSound, ambientVol);
		}

		if(waa != null) {
			// Mixer snapshot follows the same rule as music: area value first, player value
			// overriding it.
			mixerSnapshot = waa.GetString("mixer", null);
		} else {
			mixerSnapshot = null;
		}
		mixerSnapshot = MPlayer.instance.GetString("mixer", mixerSnapshot);

		// Parallax layers stop scrolling while the world clock is paused, since the step is speed
		// times the world delta time.
		if (m_aryMpr != null && waa != null && !ClockState.IsPaused(ClockState.Clock.World)) {
			for (int i = 0; i < m_aryMpr.Count; i++) {
				UpdateMovingParallax(m_aryMpr[i]);
			}
		}
	}
	#endregion

	#region Moving Parallax
	/// <summary>
	/// Derived keys for one scrolling layer. For example, "parallax1" gives "parallax1speed",
	/// "parallax1leftedge" and "parallax1rightedge"; the two edge keys are the values
	/// TileSpritesHorizontal writes after tiling.
	/// </summary>
	struct MovingParallaxRecord {
		public Transform xfmParent;
		public string strName;
		public string strKeySpeed;
		public string strKeyLeftEdge;
		public string strKeyRightEdge;

		public static MovingParallaxRecord Create(string strKey, Transform xfmParent) {
			MovingParallaxRecord mpr;

			mpr.xfmParent = xfmParent;
			mpr.strName = strKey;
			mpr.strKeySpeed = strKey + "speed";
			mpr.strKeyLeftEdge = strKey + "leftedge";
			mpr.strKeyRightEdge = strKey + "rightedge";

			return mpr;
		}
	}

	List<MovingParallaxRecord> m_aryMpr;

	/// <summary>
	/// Moves every child named after the layer by speed*dt and wraps it by the tiled span. For
	/// example, with speed 20, dt 0.5, leftedge -512 and rightedge 2560, each tile moves 10, and
	/// one passing 2560 jumps back 3072. Tiles moving left wrap only once they are a full sprite
	/// width past leftedge.
	/// </summary>
	void UpdateMovingParallax(MovingParallaxRecord mpr) {
		int speed = waa.GetInt(mpr.strKeySpeed);
		if (speed == 0) {
			return;
		}
		float dx = speed * ClockState.Dt(ClockState.Clock.World);

		float leftEdge = waa.GetFloat(mpr.strKeyLeftEdge);
		float rightEdge = waa.GetFloat(mpr.strKeyRightEdge);

		for (int i = 0; i < mpr.xfmParent.childCount; i++) {
			Transform xfm = mpr.xfmParent.GetChild(i);
			if (xfm.gameObject.name != mpr.strName) {
				continue;
			}
			SpriteRenderer sprt = xfm.GetComponent<SpriteRenderer>();
			if (sprt == null) {
				continue;
			}
			float width = sprt.bounds.size.x;
			Vector3 pos = xfm.position;
			pos.x += dx;
			if (speed > 0) {
				if (pos.x > rightEdge) {
					pos.x -= rightEdge - leftEdge;
				}
			}
			else {
				if (pos.x < leftEdge - width) {
					pos.x += rightEdge - leftEdge;
				}
			}
			xfm.position = pos;
		}
	}
	#endregion

	/// <summary>
	/// Called both by Update, when it interrupts a load, and by IenLoad's finally block; nulling
	/// the field keeps the pop from happening twice.
	/// </summary>
	void PopFader() {
		if (m_faderPushedByLoadCoroutine == null) {
			return;
		}
		m_faderPushedByLoadCoroutine.Pop();
		m_faderPushedByLoadCoroutine = null;
	}

	/// <summary>
	/// Nothing is torn down until the chosen fader reports it is fully on. The try/finally makes
	/// sure the fader is popped and m_crtLoad cleared even if a step throws; in that case
	/// onWaaLoaded is not raised.
	/// </summary>
	IEnumerator IenLoad() {
		try
		{
			WaaRequest waareq = m_waareqCur;

			Popup.instance.ForceUntrigger();

			// Releases any fader left from an earlier load before pushing a new one.
			PopFader();
			// The UI fader is used when the request asks for it or it is already on; otherwise the
			// world fader covers the load.
			if (waareq.F(WaaRequestFlags.FadeUI) || FadeState.instance.uiFader.isOn) {
				m_faderPushedByLoadCoroutine = FadeState.instance.uiFader;
			}
			else {
				m_faderPushedByLoadCoroutine = FadeState.instance.worldFader;
			}
			m_faderPushedByLoadCoroutine.Push();
			while (!m_faderPushedByLoadCoroutine.isOn) {
				yield return null;
			}

			// Scripts queued for the old area are dropped before the new area's scripts run.
			ScriptQueue.ClearAllQueues();

			MWaa waa;
			// An id missing from ModelManager.waas skips the whole rebuild and leaves the old
			// scene in place; player placement, map and save steps below still run.
			if (waareq.waaid != null && ModelManager.Instance.waas.TryGetValue(waareq.waaid, out waa)) {
				Clear();
				this.waa = waa.Clone();
				MPlayer.instance.SetLocation(waaid);
				// The init script runs before any key below is read, so any keys it sets on
				// this.waa (camera, width, walls, sky) shape the built scene.
				RunInitScript();
				isElVibrato = this.waa.GetBool("elvibrato");
				{
					// Loads "prefabs/camera_" plus the key, "exterior" by default; only "interior"
					// sets isInterior. Cut snaps the follow camera instead of easing it to its
					// start.
					string strCamera = this.waa.GetString("camera", "exterior");
					isInterior = strCamera == "interior";
					cameraTilt = 12;
					GameObject goCamera = PrefabLoader.Load<GameObject>("prefabs/camera_" + strCamera);
					if (goCamera != null) {
						GameObject goCameraInstance = Instantiate(goCamera) as GameObject;
						goCameraInstance.transform.SetParent(sceneryParent, true);
						followCamera = goCameraInstance.GetComponent<FollowCamera>();
						if (followCamera != null) {
							followCamera.Cut();
						}
						Camera camera = goCameraInstance.GetComponentInChildren<Camera>();
						if (camera != null) {
							cameraTilt = camera.transform.eulerAngles.x;
						}
						worldCamera = camera;
					}
				}
				// Width is measured in 1024-unit screens, so the default width 1 spans 0 to 1024.
				rightEdge = this.waa.GetFloat("width", 1);
				leftEdge = 0;
				rightGeom = rightEdge;
				leftGeom = leftEdge;
				leftEdge *= 1024f;
				rightEdge *= 1024f;
				leftGeom *= 1024f;
				rightGeom *= 1024f;

				string strLeftWall = this.waa.GetString("leftwall");
				string strRightWall = this.waa.GetString("rightwall");

				float currAspectRatio = ((float)Screen.width / Screen.height);
				rightGeom16by9 = rightGeom;
				leftGeom16by9 = leftGeom;

				// we assume a default camera aspect ratio of 1.33 for the geometry of the background (in the case where we don't have our own walls drawn)
				// we assume a default camera aspect ratio of 1.77 for the edges (for now until we decide to support multiple aspect ratios)
				const float assumedCameraAspect = (16f / 9f);

				// Extra ground for wall-less sides scales with the screen shape. On 4:3 it adds
				// 256*1.3333/1.33333 ≈ 256 units; on 16:9 it adds about 341.3. The 16by9 values
				// always use the 16:9 figure.
				if (strLeftWall == null) {
					leftGeom -= (256f * currAspectRatio) / 1.33333f;
					leftGeom16by9 -= (256f * assumedCameraAspect) / 1.33333f;
				}
				if (strRightWall == null) {
					rightGeom += (256f * currAspectRatio) / 1.33333f;
					rightGeom16by9 += (256f * assumedCameraAspect) / 1.33333f;
				}
				// CreateGeometry relies on the edges, geometry extents, camera tilt, isElVibrato
				// and worldCamera set above.
				CreateGeometry();
				DepthSortingElement dse = sceneryParent.GetComponent<DepthSortingElement> ();
				if (dse) {
					dse.RequestUpdate ();
				}
				UpdateElements();
				CreateClutter();
				if (!hidePlayer) {
					// ground touch detect
					const float externalDistance = 256f;
					// Both detectors reach 256 units past each edge. The ground quad spans depth 0
					// to 384 and is rotated flat; the wall quad sits at depth 385, tilted by
					// cameraTilt, and is 1000 high. Both report to OnTouchGround, so clicking
					// either moves the player.
					float X0 = leftEdge - externalDistance;
					float X1 = rightEdge + externalDistance;
					GameObject goTouchGround = new GameObject("ground_toucher", typeof(GroundTouchDetector));
					goTouchGround.transform.SetParent(elementParent, false);
					goTouchGround.transform.localEulerAngles = new Vector3(90, 0, 0);
					GroundTouchDetector groundTouchDetect = goTouchGround.GetComponent<GroundTouchDetector>();
					groundTouchDetect.points = new Vector2[4];
					groundTouchDetect.points[0] = new Vector2(X0, 0);
					groundTouchDetect.points[1] = new Vector2(X1, 0);
					groundTouchDetect.points[2] = new Vector2(X1, 384f);
					groundTouchDetect.points[3] = new Vector2(X0, 384f);
					groundTouchDetect.onTouch += OnTouchGround;

					GameObject goTouchWall = new GameObject("wall_toucher", typeof(WallTouchDetector));
					goTouchWall.transform.SetParent(elementParent, false);
					goTouchWall.transform.localPosition = new Vector3(0, 0, 385f);
					goTouchWall.transform.localEulerAngles = new Vector3(cameraTilt, 0, 0);
					WallTouchDetector wallTouchDetect = goTouchWall.GetComponent<WallTouchDetector>();
					wallTouchDetect.points = new Vector2[4];
					wallTouchDetect.points[0] = new Vector2(X0, 0);
					wallTouchDetect.points[1] = new Vector2(X1, 0);
					wallTouchDetect.points[2] = new Vector2(X1, 1000);
					wallTouchDetect.points[3] = new Vector2(X0, 1000);
					wallTouchDetect.onTouch += OnTouchGround;
				}

				// The cloud system gets a span that starts one screen left of 0 and covers width+1
				// screens. For example, width 2 gives left -1024 and width 3072.
				string strSky = this.waa.GetString("sky");
				if (!string.IsNullOrEmpty(strSky)) {
					var skyPrefab = PrefabLoader.Load<GameObject>("prefabs/sky_" + strSky);
					if (skyPrefab != null) {
						var skyInstance = Instantiate(skyPrefab) as GameObject;
						skyInstance.transform.SetParent(sceneryParent, true);
						var cloudSystem = GetComponentInChildren<CloudSystem>();
						if (cloudSystem != null) {
							float FLT_WIDTH = (this.waa.GetFloat("width", 1) + 1) * 1024f;
							float FLT_EDGE_LEFT = -1024f;
							cloudSystem.Init(FLT_EDGE_LEFT, FLT_WIDTH);
						}
					}
				}

				if (letterbox != null) {
					// Interiors always get the letterbox; exteriors get it only when
					// foregroundcurtains is set. Its edges follow the level edges.
					if (isInterior || this.waa.GetBool(KEY_FOREGROUNDCURTAINS, false)) {
						letterbox.gameObject.SetActive(true);
						letterbox.SetEdges(leftEdge, rightEdge);
					} else {
						letterbox.gameObject.SetActive(false);
					}
				}
			}
			// Position priority: a position carried by the request, then the area's "startxy",
			// then wherever the player already stands.
			PlayerController player = PlayerController.instance;
			if (player != null) {
				Vector3 posPlayer = player.transform.position;
				if (waareq.F(WaaRequestFlags.PlayerPosition)) {
					// teleporting via script
					posPlayer = waareq.pos;
				}
				else if (this.waa != null) {
					// teleporting via os reload
					string strStartXY = this.waa.GetString("startxy");
					if (!string.IsNullOrEmpty(strStartXY)) {
						string [] astrXY = strStartXY.Split(',');
						// startxy uses the same map units as TeleportWithPoint. For example,
						// "200,40" becomes (200, 0, 60). A value that is not two integers is
						// skipped or makes int.Parse throw.
						if (astrXY.Length == 2) {
							Vector3 posStart;
							posStart.x = int.Parse(astrXY[0]);
							posStart.y = 0;
							posStart.z = int.Parse(astrXY[1]) * 1.5f;
							posPlayer = posStart;
						}
					}
				}
				player.transform.position = posPlayer;
				// Copies the moved transform into the player element's data so the two agree
				// before OnWaaLoaded runs.
				Element elementPlayer = ElementForId(ID_ELEMENT_PLAYER);
				if (elementPlayer != null) {
					elementPlayer.UpdateDataPosition();
				}
				PlayerController.instance.OnWaaLoaded(this);
			}

			// Marks the map node visited: first the node for the area's root, then the area
			// itself, and failing both the area id is used as a new node id.
			string strMap = MPlayer.instance.GetString("map");
			if (!string.IsNullOrEmpty(strMap)) {
				MMap map = MMap.MapFind(strMap);
				if (map != null) {
					string waaidRoot = MapScroll.StrRootWaa(waaid);
					string nodeid = map.NodeIdFromWaaid(waaidRoot);
					if (string.IsNullOrEmpty(nodeid)) {
						nodeid = map.NodeIdFromWaaid(waaid);
						if (string.IsNullOrEmpty(nodeid)) {
							// If we do not have one in the map, this should be newly discovered
							nodeid = waaid;
						}
					}
					MPlayer.instance.SetMapLocationVisited(nodeid);
				}
			}

			// Autosaves only with the Save flag; loads from a save pass false, so restoring does
			// not write a save immediately.
			if (waareq.F(WaaRequestFlags.Save)) {
				WestOfLoathing.AutoSave();
			}
			SoundLoader.Checkpoint();
			SpriteLoader.Checkpoint();

			// onenter runs after the scene and player are fully set up, and the one-shot
			// post-transition script runs last.
			RunOnEnter();
			RunPostTransitionScript();
		}
		finally
		{
			PopFader();
			m_crtLoad = null;
		}

		if (onWaaLoaded != null) {
			onWaaLoaded(this);
		}
		DepthSortingManager.ForceUpdateOneTime();
	}

	void RunInitScript() {
		RunScriptWaa("initscript");
	}

	void RunOnEnter() {
		RunScriptWaa("onenter");
	}

	/// <summary>
	/// The statics are cleared before the script runs, so a script that queues another
	/// post-transition script keeps it for the next transition instead of having it wiped. Requires
	/// instance to be set.
	/// </summary>
	public static void RunPostTransitionScript() {
		if (!string.IsNullOrEmpty(scriptRunAfterTransition)) {
			string strScript = scriptRunAfterTransition;
			string strState = scriptStateRunAfterTransition;
			scriptRunAfterTransition = null;
			scriptStateRunAfterTransition = null;
			instance.RunScriptWithReloadElements(strScript, strState);
		}
	}

	/// <summary>
	/// Runs the script text stored under the given area key with the player and area as context; a
	/// missing key, an empty script or a parse error does nothing.
	/// </summary>
	private void RunScriptWaa(string strKey) {
		if (waa == null) {
			return;
		}
		string strScript = waa.GetString(strKey);
		if (string.IsNullOrEmpty(strScript)) {
			return;
		}
		ScriptContext script = new ScriptContext(strScript, MPlayer.instance, waa, null, false);
		if (script.isError) {
			// error
			return;
		}
		script.Run();
	}

	private void RunScriptWithReloadElements(string strScript, string strState) {
		ScriptContext script = new ScriptContext(strScript, strState, MPlayer.instance, waa, null, true);
		if (script.isError) {
			// error
			return;
		}
		script.Run();
	}

	/// <summary>
	/// Exposes the element's model to the script under the "element" namespace as well as passing
	/// it to the context.
	/// </summary>
	private void RunScriptElement(Element element, string strScript) {
		ScriptContext script = new ScriptContext(strScript, MPlayer.instance, waa, element.element, false);
		script.evalContext.AddNamespace("element", element.element);
		script.Run();
	}

	/// <summary>
	/// Emptying the element map first means the next UpdateElements creates every element object
	/// afresh for the new area.
	/// </summary>
	void Clear() {
		m_mpStrElement.Clear();
		worldCamera = null;
		DestroyChildren(elementParent);
		DestroyChildren(terrainParent);
		DestroyChildren(floorElementParent);
		DestroyChildren(backWallParent);
		DestroyChildren(sceneryParent);
		DestroyChildren(foregroundParent);
	}

	/// <summary>
	/// Destroy only takes effect at the end of the frame, so each child is detached first to drop
	/// childCount; otherwise GetChild(0) would return the same object forever.
	/// </summary>
	void DestroyChildren(Transform xfmParent) {
		for (; ; ) {
			if (xfmParent.childCount <= 0) {
				break;
			}
			Transform xfm = xfmParent.GetChild(0);
			xfm.SetParent(null);
			Destroy(xfm.gameObject);
		}
	}

	void CreateClutter() {
		// Clutter needs both a non-zero count and at least one sprite name; the stored seed is
		// cast to uint for ClutterSystem.
		int count = waa.GetInt("cluttercount");
		if (count == 0) {
			return;
		}
		List<string> arysprite = waa.GetArray("cluttersprites");
		if (arysprite == null || arysprite.Count == 0) {
			return;
		}

		GameObject goClutter = new GameObject("clutter_system", typeof(ClutterSystem));
		goClutter.transform.SetParent(elementParent, true);

		ClutterSystem clutterSystem = goClutter.GetComponent<ClutterSystem>();

		clutterSystem.spriteNames = arysprite.ToArray();
		clutterSystem.count = count;
		clutterSystem.seed = (uint)waa.GetInt("clutterseed");
		clutterSystem.hasColliders = waa.GetBool("cluttersolid", false);
		clutterSystem.hasShadows = waa.GetBool("cluttershadow", false);
	}

	/// <summary>
	/// Element id to scene component. It persists between UpdateElements calls within one area, so
	/// re-running updates existing objects instead of duplicating them.
	/// </summary>
	Dictionary<string, Element> m_mpStrElement = new Dictionary<string, Element>();

	/// <summary>
	/// Returns null for unknown ids; a null id makes Dictionary.TryGetValue throw.
	/// </summary>
	public Element ElementForId(string strId) {
		Element elRet;
		if (m_mpStrElement.TryGetValue(strId, out elRet)) {
			return elRet;
		}
		return null;
	}

	/// <summary>
	/// Walks the area's element models, reusing the object for a known id or creating one, and
	/// merges cold-storage data for pardner, horse and coldstorage elements. It parents each
	/// element by type and wires shoot handlers on first creation. onCreate scripts run only after
	/// the whole list is processed, so they see every element, and the path mesh is rebuilt last.
	/// </summary>
	void UpdateElements() {
		List<Element> aryCreatedElement = null;
		Element elementPlayer = null;
		foreach (MWaa.MElement element in waa.elements) {
			Element el;
			m_mpStrElement.TryGetValue(element.id, out el);
			if (el == null) {
				GameObject go = new GameObject(element.id, typeof(Element));
				el = go.GetComponent<Element>();
				m_mpStrElement[element.id] = el;
			}
			// elements gets loaded from cold storage
			if (element.id == ID_ELEMENT_PARDNER) {
				// The stored copy is picked by the player's current index, for example
				// "pardner_2". With no such entry the element is force-disabled instead of shown
				// empty.
				int pardnerIndex = MPlayer.instance.pardnerIndex;
				MWaa.MElement elementPardner = MWaa.ElementFromColdStorage(ID_ELEMENT_PARDNER + "_" + pardnerIndex);
				if (elementPardner != null) {
					element.CopyNoOverwrite(elementPardner);
				}
				else {
					element.SetBool("__forcedisable", true);
				}
			}
			else if (element.id == ID_ELEMENT_HORSE) {
				int horseIndex = MPlayer.instance.horseIndex;
				MWaa.MElement elementHorse = MWaa.ElementFromColdStorage(ID_ELEMENT_HORSE + "_" + horseIndex);
				if (elementHorse != null) {
					element.CopyNoOverwrite(elementHorse);
				}
				else {
					element.SetBool("__forcedisable", true);
				}
			}
			else if (element.id == Waa.ID_ELEMENT_PLAYER) {
				elementPlayer = el;
				elementPlayer.isPlayer = true;
			}
			else if (element.GetBool("coldstorage", false)) {
				// elements gets loaded from cold storage
				MWaa.MElement elementCold = MWaa.ElementFromColdStorage(element.id);
				if (elementCold == null) {
					// try again without the suffix if we have one
					int idLen = element.id.Length;
					for (; idLen > 0; --idLen) {
						if (!Char.IsDigit(element.id[idLen - 1])) {
							break;
						}
					}
					if (idLen > 0 && element.id[idLen - 1] == '_') {
						--idLen;
					}
					elementCold = MWaa.ElementFromColdStorage(element.id.Substring(0, idLen));
				}
				if (elementCold != null) {
					element.CopyNoOverwrite(elementCold);
				}
				else {
					element.SetBool("__forcedisable", true);
				}
			}
			// FInit reports whether the element built new scene objects; only then are shoot
			// handlers attached and onCreate scripts queued.
			bool fCreatedElement = el.FInit(element);
			if (el.isFloorDecal) {
				el.transform.SetParent(floorElementParent, true);
			}
			else if (el.isBackWall) {
				el.transform.SetParent(backWallParent, true);
			}
			else {
				el.transform.SetParent(elementParent, true);
			}

			if (fCreatedElement) {
				Shootable[] shootables = el.GetComponentsInChildren<Shootable>();
				foreach (Shootable shootable in shootables) {
					// el is declared inside the loop body, so each handler captures the element
					// from its own iteration.
					shootable.onShoot += (_) => OnShootElement(el);
				}
				if (!string.IsNullOrEmpty(el.onCreateScript)) {
					if (aryCreatedElement == null) {
						aryCreatedElement = new List<Element>();
					}
					aryCreatedElement.Add(el);
				}
			}
		}

		// create the "player" element if no one has declared it, but don't do so if hideplayer is true
		if (elementPlayer == null && !hidePlayer && !m_mpStrElement.TryGetValue(Waa.ID_ELEMENT_PLAYER, out elementPlayer)) {
			GameObject go = new GameObject(ID_ELEMENT_PLAYER, typeof(Element));
			go.transform.SetParent(elementParent, true);
			elementPlayer = go.GetComponent<Element>();
			m_mpStrElement[Waa.ID_ELEMENT_PLAYER] = elementPlayer;
			elementPlayer.isPlayer = true;
		}

		if (aryCreatedElement != null) {
			for (int i = 0; i < aryCreatedElement.Count; i++) {
				Element el = aryCreatedElement[i];
				string strElementScript = el.onCreateScript;
				RunScriptElement(el, strElementScript);
				// If the onCreate script made the element rebuild, its new Shootables need
				// handlers attached again.
				if (el.FReinitIfNeeded()) {
					Shootable[] shootables = el.GetComponentsInChildren<Shootable>();
					foreach (Shootable shootable in shootables) {
						shootable.onShoot += (_) => OnShootElement(el);
					}
				}
			}
		}

		// The walkable path mesh is rebuilt against the current right edge after every element
		// change.
		PathMesh.Rebuild(rightEdge);
	}

	/// <summary>
	/// Shooting an element sends the player to walk to it; ignored when the player is hidden or
	/// absent.
	/// </summary>
	void OnShootElement(Element element) {
		if (hidePlayer) {
			return;
		}
		PlayerController player = PlayerController.instance;
		if (player == null) {
			return;
		}
		player.RequestMoveToElement(element);
	}

	/// <summary>
	/// Shared by the ground and wall detectors: a touch becomes a move request for the player,
	/// ignored when the player is hidden or absent.
	/// </summary>
	void OnTouchGround(Vector3 pos) {
		if (hidePlayer) {
			return;
		}
		PlayerController player = PlayerController.instance;
		if (player == null) {
			return;
		}
		player.RequestMoveToPoint(pos);
	}

	/// <summary>
	/// Builds the static backdrop from area keys and orders it by sortingOrder: parallax2 at 200,
	/// parallax1 at 400, ground at 600, horizon and walls at 800, corners at 801, foreground at
	/// 21000. Renderers under the terrain and foreground parents are then moved to the sorting
	/// layers at indices 1 and 3.
	/// </summary>
	void CreateGeometry() {
		string strLeftWall = this.waa.GetString("leftwall");
		string strRightWall = this.waa.GetString("rightwall");

		// Start with floor
		bool hasOcclusion = isInterior;
		if (!hasOcclusion) {
			if (!string.IsNullOrEmpty(strLeftWall) || !string.IsNullOrEmpty(strRightWall)) {
				hasOcclusion = true;
			}
		}
		var spriteGround = SpriteLoad(this.waa.GetString("groundtexture"), pixelsPerUnit: -1);
		if (spriteGround != null) {
			float left = leftGeom;
			float right = rightGeom;
			const float bottom = 0;
			float top = 384f;

			// With walls or an interior, the floor is widened 5 units on each side and pushed 15
			// units deeper so its edges stay hidden behind the walls.
			if (hasOcclusion) {
				left -= 5f;
				right += 5f;
				top += 15f;
			}
			else {
				top += 0.1f;
			}

			Vector3 posGround;
			posGround.x = left;
			posGround.y = 0;
			posGround.z = bottom;
			Vector3 eulGround = Vector3.right * 90f;
			Vector3 vecScaleGround;
			vecScaleGround.x = 1f;
			// Stretches the ground sprite to fill the depth. For example, a top of 384.1 and a
			// sprite 256 units tall give scaleZ ≈ 1.5004.
			float scaleZ = (top - bottom) / (spriteGround.rect.height / spriteGround.pixelsPerUnit);
			vecScaleGround.y = scaleZ;
			vecScaleGround.z = 1;
			List<Sprite> arySprGround = new List<Sprite>();
			arySprGround.Add(spriteGround);
			// Tiling starts at the left geometry edge, so the left-hand pass never runs and the
			// ground covers left to right with its single sprite repeating.
			TileSpritesHorizontal(
				"ground",
				arySprGround,
				arySprGround,
				1,
				posGround,
				eulGround,
				vecScaleGround,
				Color.white,
				600,
				right, left, terrainParent);
		}

		// horizon is drawn first ('behind' things). things surrounding it are drawn at earlier x's and will overlap it.
		string strHorizon = "horizon";
		CreateSpriteWall(strHorizon, Vector3.forward * 384f + Vector3.down * .1f, // draw horizon at greater z plus a smidgeon
						Color.white,
						800, terrainParent,
						isElVibrato ? WestOfLoathing.instance.elVibratoMaterial : null,
						false, 0, Color.white);

		// The two background planes take their tint, height, depth and cover-cloth height from
		// WorldConstants, plane 0 for parallax1 and plane 1 for parallax2.
		string strParallax = "parallax1";
		Color colorParallax = Color.white * WorldConstants.ParallaxColorForPlane(0);
		colorParallax = colorParallax.WithAlpha(1);
		CreateSpriteWall(strParallax, Vector3.up * WorldConstants.ParallaxYForPlane(0) + Vector3.forward * WorldConstants.ParallaxZForPlane(0),
			colorParallax,
			400, sceneryParent, null, true, WorldConstants.ParallaxDropclothHeightForPlane(0), colorParallax);
		strParallax = "parallax2";
		colorParallax = Color.white * WorldConstants.ParallaxColorForPlane(1);
		colorParallax = colorParallax.WithAlpha(1);
		CreateSpriteWall(strParallax, Vector3.up * WorldConstants.ParallaxYForPlane(1) + Vector3.forward * WorldConstants.ParallaxZForPlane(1),
			colorParallax,
			200, sceneryParent, null, true, WorldConstants.ParallaxDropclothHeightForPlane(1), colorParallax);

		// Keys are "foregroundparallax", "foregroundparallax2" and "foregroundparallax3". zOffset
		// equals i here, so the black cloths are 50, 51 and 52 tall.
		for (int i = 0; i < 3; ++i) {
			string strKeyForeground = "foregroundparallax";
			if (i > 0) {
				strKeyForeground += (i + 1);
			}
			var zOffset = i % 3;
			Color colorForeground = Color.white * waa.GetFloat("foregroundbrightness", 1f);
			colorForeground = colorForeground.WithAlpha(1);
			CreateSpriteWall(strKeyForeground, Vector3.up * 0f + Vector3.forward * 0f,
				colorForeground,
				21000, foregroundParent, null, true, 50f + zOffset, (Color.white * 0f).WithAlpha(1));
		}

		// left and right "walls"
		if (strLeftWall != null) {
			// The wall stands at depth 384, turned to face along the depth axis, and is scaled so
			// its width spans the 384-unit depth. For example, a 192-unit-wide sprite gets x scale
			// 2.
			var spriteLeft = SpriteLoader.SpriteForName(strLeftWall, pixelsPerUnit: -1);
			if (spriteLeft) {
				GameObject goWallLeft = new GameObject("left_wall");
				SpriteRenderer sprrenWallLeft = goWallLeft.AddComponent<SpriteRenderer>();
				sprrenWallLeft.sprite = spriteLeft;
				sprrenWallLeft.sortingOrder = 800;
				Transform xfmWallLeft = goWallLeft.transform;
				xfmWallLeft.position = Vector3.forward * 384f;
				xfmWallLeft.eulerAngles = Vector3.up * 90;
				xfmWallLeft.localScale = new Vector3(384f / (spriteLeft.rect.width / ((float)spriteLeft.pixelsPerUnit)), 1, 1);
				xfmWallLeft.SetParent(terrainParent, true);
			}
			if (spriteLeft) {
				// A black cloth 1024 wide sits on top of the wall sprite's height to cover what
				// lies beyond it.
				GameObject goDropcloth = new GameObject("left_wall_dropcloth");
				SpriteRenderer sprrenDropcloth = goDropcloth.AddComponent<SpriteRenderer>();
				sprrenDropcloth.sprite = dropclothWhite;
				sprrenDropcloth.color = Color.black;
				sprrenDropcloth.sortingOrder = 800;
				Transform xfmDropcloth = goDropcloth.transform;
				float yExtent = spriteLeft.rect.height / ((float)spriteLeft.pixelsPerUnit);
				xfmDropcloth.position = Vector3.up * yExtent;
				xfmDropcloth.eulerAngles = Vector3.up * 180;
				xfmDropcloth.localScale = new Vector3(1024f, yExtent, 1);
				xfmDropcloth.SetParent(terrainParent, true);
			}
		}

		if (strRightWall != null) {
			var spriteRight = SpriteLoader.SpriteForName(strRightWall, pixelsPerUnit: -1);
			if (spriteRight) {
				GameObject goWallRight = new GameObject("right_wall");
				SpriteRenderer sprrenWallRight = goWallRight.AddComponent<SpriteRenderer>();
				sprrenWallRight.sprite = spriteRight;
				sprrenWallRight.sortingOrder = 800;
				Transform xfmWallRight = goWallRight.transform;
				xfmWallRight.position = Vector3.forward * 384f + Vector3.right * rightEdge;
				xfmWallRight.eulerAngles = Vector3.up * 90;
				xfmWallRight.localScale = new Vector3(384f / (spriteRight.rect.width / ((float)spriteRight.pixelsPerUnit)), 1, 1);
				xfmWallRight.SetParent(terrainParent, true);
			}
			if (spriteRight) {
				GameObject goDropcloth = new GameObject("right_wall_dropcloth");
				SpriteRenderer sprrenDropcloth = goDropcloth.AddComponent<SpriteRenderer>();
				sprrenDropcloth.sprite = dropclothWhite;
				sprrenDropcloth.color = Color.black;
				sprrenDropcloth.sortingOrder = 800;
				Transform xfmDropcloth = goDropcloth.transform;
				float yExtent = spriteRight.rect.height / ((float)spriteRight.pixelsPerUnit);
				xfmDropcloth.position = Vector3.right * rightEdge + Vector3.up * yExtent;
				xfmDropcloth.localScale = new Vector3(1024f, yExtent, 1);
				xfmDropcloth.SetParent(terrainParent, true);
			}
		}

		// corners
		string strCorner = this.waa.GetString("cornersprite");
		if (!string.IsNullOrEmpty(strCorner)) {
			Sprite spriteCorner = SpriteLoader.SpriteForName(strCorner, pixelsPerUnit: -1);
			if (spriteCorner != null) {
				GameObject goCornerLeft = new GameObject("corner_left", typeof(SpriteRenderer));
				SpriteRenderer sprrenCornerLeft = goCornerLeft.GetComponent<SpriteRenderer>();
				sprrenCornerLeft.sprite = spriteCorner;
				sprrenCornerLeft.sortingOrder = 801;
				Transform xfmCornerLeft = sprrenCornerLeft.transform;
				xfmCornerLeft.position = new Vector3(0, 0, 384f);
				xfmCornerLeft.SetParent(terrainParent, true);

				Transform xfmCornerLeftFromDepth = Instantiate(goCornerLeft).transform;
				xfmCornerLeftFromDepth.SetParent(terrainParent, true);
				xfmCornerLeftFromDepth.eulerAngles = new Vector3(0, 90, 0);
			}
			if (spriteCorner != null) {
				GameObject goCornerRight = new GameObject("corner_right", typeof(SpriteRenderer));
				SpriteRenderer sprrenCornerRight = goCornerRight.GetComponent<SpriteRenderer>();
				sprrenCornerRight.sprite = spriteCorner;
				sprrenCornerRight.sortingOrder = 801;
				Transform xfmCornerRight = sprrenCornerRight.transform;
				xfmCornerRight.position = new Vector3(rightEdge, 0, 384f);
				xfmCornerRight.localScale = new Vector3(-1, 1, 1);
				xfmCornerRight.SetParent(terrainParent, true);

				Transform xfmCornerRightFromDepth = Instantiate(goCornerRight).transform;
				xfmCornerRightFromDepth.SetParent(terrainParent, true);
				xfmCornerRightFromDepth.eulerAngles = new Vector3(0, -90, 0);
			}
		}

		string layerGround = DepthSortingElement.s_mpDgroupLayerName[1];
		foreach (var renderer in terrainParent.GetComponentsInChildren<Renderer>()) {
			renderer.sortingLayerName = layerGround;
		}
		string layerForeground = DepthSortingElement.s_mpDgroupLayerName[3];
		foreach (var renderer in foregroundParent.GetComponentsInChildren<Renderer>()) {
			renderer.sortingLayerName = layerForeground;
		}
	}

	// for 2d games with a static a camera who advances left to right, calculate the min and max X we're currently seeing
	public void GetLeftAndRight(Vector3 posRef, out float xMin, out float xMax) {
		// Without a camera the range is just the level edges. With one, the frustum corners at
		// posRef's depth are sorted by x, and the outermost world x values are added to the edges.
		// For example, a view of -600..600 with edges 0..2048 gives -600..2648.
		xMin = leftEdge;
		xMax = rightEdge;
		if (worldCamera) {
			Transform xfmCamera = worldCamera.transform;
			// convert from z on the plane of any element you want to an option on the near plane
			float zNear = xfmCamera.InverseTransformPoint(posRef).z;

			Vector3[] aCorner = new Vector3[4];
			worldCamera.CalculateFrustumCorners(new Rect(0, 0, 1, 1), zNear, Camera.MonoOrStereoscopicEye.Mono, aCorner);
			System.Array.Sort(aCorner,
				(Vector3 a, Vector3 b) => { return a.x.CompareTo(b.x); }
				);
			xMin += xfmCamera.TransformPoint(aCorner[0]).x;
			xMax += xfmCamera.TransformPoint(aCorner[3]).x;
		}
	}

	/// <summary>
	/// A material comes from matReplace or from "materials/" plus the key's "shader" value, and any
	/// material switches sprite loading to rect sprites. Offset, tilt and alpha keys adjust the
	/// row, which is tiled across the visible range at posBase's depth. If the sprite list is
	/// empty, no tiles and no cloth are made.
	/// </summary>
	void CreateSpriteWall(string strKey, Vector3 posBase, Color col, int nDrawOrder, Transform xfmParent, Material matReplace = null, bool fCreateDropcloth = false, float dYDropcloth = 0f, Color colDropcloth = default(Color)) {
		bool fRect = false;
		if (matReplace == null) {
			string strMaterial = waa.GetString(strKey + "shader");
			if (!string.IsNullOrEmpty(strMaterial)) {
				matReplace = Resources.Load<Material>("materials/" + strMaterial);
			}
		}
		if (matReplace != null) {
			fRect = true;
		}
		List<Sprite> aSprLeft;
		List<Sprite> aSpr;
		int cSprRepeat;
		if (!FTryLoadSpriteList(waa.GetString(strKey), out aSprLeft, out aSpr, out cSprRepeat, fRects: fRect)) {
			return;
		}
		int nOffset = waa.GetInt(strKey + "offset");
		posBase += Vector3.up * nOffset;
		Vector3 eul = Vector3.zero;
		if (waa.GetBool(strKey + "tilt")) {
			eul.x = cameraTilt;
		}
		float flScale = 1f;
		float alpha = waa.GetFloat(strKey + "alpha", 1f);
		float leftMost;
		float rightMost;
		GetLeftAndRight(posBase, out leftMost, out rightMost);
		TileSpritesHorizontal(
			strKey, 
			aSprLeft, 
			aSpr, 
			cSprRepeat, 
			posBase, 
			eul, 
			Vector3.one * flScale, 
			col.WithAlpha(alpha),
			nDrawOrder, rightMost, leftMost, 
			xfmParent, 
			matReplace
		);

		// cloths on the top of stuff (like the ocean) to prevent a light bleeding like effect
		if (fCreateDropcloth) {
			GameObject goFlatCloth = new GameObject(strKey + "_dropcloth");
			Transform xfmFlatCloth = goFlatCloth.transform;
			SpriteRenderer sprrenFlatCloth = goFlatCloth.AddComponent<SpriteRenderer>();
			sprrenFlatCloth.sprite = dropclothWhite;
			sprrenFlatCloth.color = colDropcloth.WithAlpha(alpha);
			sprrenFlatCloth.sortingOrder = nDrawOrder;
			// Subtracting Vector3.left shifts the cloth right by leftMost, which moves it left for
			// a negative value. For example, leftMost -600 places it 600 units left of posBase,
			// and it is scaled to the full tiled width.
			xfmFlatCloth.position = posBase - Vector3.left * leftMost;
			xfmFlatCloth.localScale = new Vector3(rightMost - leftMost, dYDropcloth, 1);
			xfmFlatCloth.SetParent(xfmParent, true);

		}
	}

	/// <summary>
	/// Lays tiles rightward from posBase until x reaches width, then leftward until x passes
	/// widthLeft. It writes the resulting outer x values back into the area as
	/// "&lt;key&gt;rightedge" and "&lt;key&gt;leftedge" for UpdateMovingParallax.
	/// </summary>
	void TileSpritesHorizontal(
		string strKey, 
		List<Sprite> arySprLeft, 
		List<Sprite> arySpr, 
		int cSprRepeat, 
		Vector3 posBase, 
		Vector3 eul, 
		Vector3 vecScale, 
		Color32 col, 
		int nDrawOrder,
		float width,
		float widthLeft,
		Transform xfmParent,
		Material matReplace = null) {

		// Sprites specified with - go to the left, * sets repeat; current sprite repeat is the count just before those specified args

		Vector3 posStart = posBase;
		int idxSpr = 0;
		float x = posBase.x;
		// Start of the repeating tail. For example, with 5 sprites and a repeat of 2 the order is
		// 0,1,2,3,4,3,4,…
		int idxLeftMost = arySpr.Count - cSprRepeat;
		int idxRightMost = 0;
		float widthRight = width;

		// parallax speed
		int speed = waa.GetInt(strKey + "speed", 0);
		// Scrolling layers are tiled at least once through the whole list and one widest tile
		// further, so a full tile sits off screen to wrap in.
		if (speed != 0) {
			idxRightMost = arySpr.Count;
			// add an extra layer's worth of width to push it off screen
			float maxWidth = 0;
			for (int i = 0; i < arySpr.Count; i++) {
				Sprite sprite = arySpr[i];
				float sligeWidth = vecScale.x * sprite.rect.width / sprite.pixelsPerUnit;
				maxWidth = Mathf.Max(maxWidth, sligeWidth);
			}
			widthRight = width + maxWidth;
		}

		for (int i = 0; x < widthRight || i < idxRightMost; i++) {
			GameObject goSprite = new GameObject(strKey, typeof(SpriteRenderer));
			SpriteRenderer sprrenSprite = goSprite.GetComponent<SpriteRenderer>();
			Sprite spr = arySpr[idxSpr];
			sprrenSprite.sprite = spr;
			sprrenSprite.color = col;
			sprrenSprite.sortingOrder = nDrawOrder;
			if (matReplace != null) {
				sprrenSprite.material = matReplace;
			}
			float widthSprite = vecScale.x * spr.rect.width / spr.pixelsPerUnit;
			Transform xfm = goSprite.transform;
			xfm.eulerAngles = eul;
			xfm.localScale = vecScale;
			xfm.localPosition = posStart;
			xfm.SetParent(xfmParent, true);
			Vector3 posOffset = widthSprite * Vector3.right;
			posStart += posOffset;
			x += widthSprite;

			++idxSpr;
			if (idxSpr >= (idxLeftMost + cSprRepeat)) {
				idxSpr = idxLeftMost;
			}
		}
		float widthFinal = x;

		x = posBase.x;
		idxSpr = 0;
		posStart = posBase;

		// The left pass walks arySprLeft backwards cyclically, for example 2,1,0,2,… for three
		// sprites, placing each tile just left of the previous one.
		while (x > widthLeft) {
			idxSpr = (idxSpr + arySprLeft.Count - 1) % arySprLeft.Count;
			Sprite spr = arySprLeft[idxSpr];
			float widthSprite = vecScale.x * spr.rect.width / spr.pixelsPerUnit;
			Vector3 posOffset = widthSprite * Vector3.right;
			posStart -= posOffset;
			x -= widthSprite;

			GameObject goSpriteLeft = new GameObject(strKey, typeof(SpriteRenderer));
			SpriteRenderer sprrenSpriteLeft = goSpriteLeft.GetComponent<SpriteRenderer>();
			sprrenSpriteLeft.sprite = spr;
			sprrenSpriteLeft.color = col;
			sprrenSpriteLeft.sortingOrder = nDrawOrder;
			if (matReplace != null) {
				sprrenSpriteLeft.material = matReplace;
			}
			Transform xfmLeft = goSpriteLeft.transform;
			xfmLeft.eulerAngles = eul;
			xfmLeft.localScale = vecScale;
			xfmLeft.localPosition = posStart;
			xfmLeft.SetParent(xfmParent, true);
		}
		float widthStart = x;
		// For rightward scrolling, both stored edges shift left by the extra off-screen width so
		// wrapping happens a tile early. For example, an extra 512 turns a right edge of 3200 into
		// 2688.
		if (speed > 0) {
			widthFinal -= widthRight - width;
			widthStart -= widthRight - width;
		}
		waa.SetFloat(strKey + "rightedge", widthFinal);
		waa.SetFloat(strKey + "leftedge", widthStart);

	}

	// load to delay loaded list we can pass to our tiling code
	Sprite SpriteLoad(string str, float pixelsPerUnit = -1f, bool fRect = false) {
		if (fRect) {
			return SpriteLoader.SpriteLoadRectQuick(str, pixelsPerUnit);
		}
		return SpriteLoader.SpriteForName(str, pixelsPerUnit);
	}


	// Sprites specified with - go to the left, * sets repeat; current sprite repeat is the count just before those specified args
	bool FTryLoadSpriteList(string str, out List<Sprite> arySprLeft, out List<Sprite> arySpr, out int cSprRepeat, bool fRects = false, float pixelsPerUnit = -1f) {
		arySprLeft = null;
		arySpr = null;
		cSprRepeat = -1;
		if (string.IsNullOrEmpty(str)) {
			return false;
		}
		arySpr = new List<Sprite>(); // sprites on the floor (main)
		int cSprError = 0; // found errors (in the main list) we want to ignore for moving stuff
		string [] astr = str.Split(',');
		foreach (string strSpr in astr) {
			if (strSpr[0] == '-') {
				// left hand sprite
				Sprite spr = SpriteLoad(strSpr.Substring(1), pixelsPerUnit, fRects);
				if (spr != null) {
					if (arySprLeft == null) {
						arySprLeft = new List<Sprite>();
					}
					arySprLeft.Add(spr);
				}
			}
			else if (strSpr[0] == '*') {
				cSprRepeat = int.Parse(strSpr.Substring(1));
			}
			else {
				Sprite spr = SpriteLoad(strSpr, pixelsPerUnit, fRects);
				if (spr != null) {
					arySpr.Add(spr);
				}
				else {
					cSprError += 1;
				}
			}
		}
		if (arySpr.Count == 0) {
			return false;
		}
		// Without a "*n" entry the whole main list loops.
		if (cSprRepeat <= 0) {
			cSprRepeat = arySpr.Count;
		}
		else {
			// cSprRepeat is the number of sprites in the main list that should be repeated
			// for example 'a,b,c,*3,d,e' is a,b,c,d,e w/ the d and e repeating forever however many times requested.
			// so if we found one error we should tile c,d,e,d,e,d...
			// if we found two eroros we should tile both c and d d,e,d,e,d...
			// if we were given 'a,b,c*3,d,e' we should give c,d,e,d,e,d
			// Math.Min is to make sure we're within bounds
			cSprRepeat = Mathf.Max(1, Mathf.Min(cSprRepeat - cSprError, arySpr.Count));
		}
		// no left specified, so use the x range as the x values before the body sprite list
		if (arySprLeft == null) {
			// Without "-" entries the left pass reuses the main list, walking it backwards from
			// its end.
			arySprLeft = arySpr;
		}
		return true;
	}

	/// <summary>
	/// Grey in the scene view, yellow when selected; both draw the same two boxes.
	/// </summary>
	private void OnDrawGizmos() {
		Gizmos.color = Color.grey;
		DrawGizmos();
	}

	void OnDrawGizmosSelected() {
		Gizmos.color = Color.yellow;
		DrawGizmos();
	}

	/// <summary>
	/// The first box spans the level edges, 256 high and 384 deep; the second uses the wider
	/// geometry x-range around the same centre.
	/// </summary>
	void DrawGizmos() {
		Vector3 ptMin = new Vector3(leftEdge, 0, 0);
		Vector3 ptMax = new Vector3(rightEdge, 256f, 384f);

		Vector3 ptCtr = (ptMin + ptMax) * .5f;
		Gizmos.DrawWireCube(ptCtr, ptMax - ptMin);

		ptMin.x = leftGeom;
		ptMax.x = rightGeom;
		Gizmos.DrawWireCube(ptCtr, ptMax - ptMin);
	}
}
