using System;
using UnityEngine;

public class Element : MonoBehaviour, IBodyBuilderController
	{
	public static readonly Color COLOR_ART_NEEDED = new Color32(210, 180, 255, 255);
	const string KEY_ON_CREATE_SCRIPT = "oncreate";
	const string KEY_SOUND_NAME_PREFIX = "ambientsound"; 
	const string KEY_SOUND_VOLUME_PREFIX = "ambientvolume";
	const string KEY_SPRITE_CROP = "crop";

	public const string KEY_FORCE_DISABLE = "__forcedisable";
	public const string KEY_NO_SHADOW = "noshadow";
	public const string KEY_ART_NEEDED = "art";

	private bool m_fInitted = false;
	private int m_version = -1;
	private bool m_fUsed = false;
	public MWaa.MElement element { get; private set; } // the MElement that we were last initialized from

	public float width  { get; private set; } // the default width in world units
	public float height { get; private set; } // the default height in world units
	public float widthLeft { get; private set; } // distance from the element's position to the left edge of its visual

	public string script { get; private set; }
	
	private bool m_fCondition = false; // compute a condition at game load time; if false, don't generate any gameObjects

	private GameObject		m_gobjVisual;
	private BodyBuilder		m_bodybuilder;
	private float m_uAlpha = 1; // The current alpha value, follows 'alpha' property

	private bool m_fExtendForward;
	private bool m_fExtendBack;
	private float m_degTilt;
	private Vector3 m_posCollPrev;

	private BodyBuilder bodybuilderEnsure
		{
		get
			{
			if (m_bodybuilder == null)
				{
				if (m_gobjVisual == null)
					{
					// Created lazily when the element has no visual yet, named after the element
					// id.
					m_gobjVisual = new GameObject(element.id, typeof(BodyBuilder));
					m_gobjVisual.transform.SetParent(transform, false);
					m_bodybuilder = m_gobjVisual.GetComponent<BodyBuilder>();
					}
				else
					{
					m_bodybuilder = m_gobjVisual.GetComponentInChildren<BodyBuilder>();
					if (m_bodybuilder == null)
						m_bodybuilder = m_gobjVisual.AddComponent<BodyBuilder>();
					}
				m_bodybuilder.rootTransform = transform;
				m_bodybuilder.bodyctrlScript = this;
				}
			return m_bodybuilder;
			}
		}
	
	private BoxCollider m_collider;
	private BoxCollider m_trigger;
	private Shootable	m_shootableBounds;
	private float		m_dTUpdateShootableBounds;

	private SoundSource m_sndsrc;

	private void Destroy()
		{
		m_collider = null;
		m_bodybuilder = null;
		m_gobjVisual = null;
		m_shootableBounds = null;
		m_sndsrc = null;
		while (transform.childCount > 0)
			{
			Transform transform = this.transform.GetChild(0);
			transform.SetParent(null);
			// Children are detached before destruction because Unity destroys objects at end of
			// frame; without this the loop would see the same first child forever.
			Destroy(transform.gameObject);
			}

		// flip has to be undone the same way it was applied so it can be flipped back
		SetFlipped(false);
		}

	// Get a boolean reflecting the evaluation of the "condition", or fixed true if we don't have one.
	public bool condition { get { return m_fCondition; } }

	public Vector3 centerSprite
		{
		get
			{
			Vector3 pos = transform.position;
			Vector3	min = pos, max = pos;
			if (m_collider != null)
				{
				Bounds bounds = m_collider.bounds;
				min = bounds.min;
				max = bounds.max;
				}
			else if (m_trigger != null)
				{
				Bounds bounds = m_trigger.bounds;
				min = bounds.min;
				max = bounds.max;
				}
			// The result is relative to the element position: only the x offset of the collider
			// (or trigger) center, with y and z zero. Without either box it is zero.
			return new Vector3((min.x + max.x) * 0.5f, 0, pos.z) - pos;
			}
		}

	// Get for client access: triggers
	public BoxCollider trigger { get { return m_trigger; } }
	// Get for client access: colliders
	public BoxCollider coll { get { return m_collider; } }

	/*	Get a position next to this element from which a character at posRef can approach it,
		preferring a free spot around the collider, then around the trigger.
	*/
	public Vector3 PosApproach(Vector3 posRef, Vector2 offset)
		{
		// Doors force the front-first ranking in FTryGetApproach.
		bool fApproachFront = isDoor;	// doors always want us to be in front; we'd get confused if they had neighbors on either side
		Vector3	posOut;
		if (FTryGetApproach(m_collider, fApproachFront, posRef, offset, out posOut))
			return posOut;
		Vector3 posOut2;
		// The trigger spots are computed with offset -1, one unit inside its bounds rather than
		// outside.
		if (FTryGetApproach(m_trigger, fApproachFront, posRef, -Vector2.one, out posOut2))
			return posOut2;
		// If neither box has a free spot, the collider's fallback is returned: its first occupied
		// candidate, or posRef (or the element position when there is no collider).
		return posOut;
		}
	enum Side { None = 0, Front, Back, Left, Right }
	private bool FTryGetApproach(Collider collider, bool fApproachFront, Vector3 posRef, Vector2 offset, out Vector3 posOut)
		{
		if (collider == null)
			{
			posOut = transform.position;
			return false;
			}

		Bounds bounds = collider.bounds;
		Vector3	posElement = transform.position;

		// deltaX and deltaZ describe char's position relative to the element.
		float deltaX = posRef.x - bounds.center.x;
		float deltaZ = posRef.z - posElement.z;

		// We have four options: Front, Left, Right, Back. Rank them in priority order:
		Side side1, side2, side3, side4;
		// Ranking is front-first when the character is in front of the box, side-first when level
		// with it or further off to the side than behind it, back-first otherwise.
		if (posRef.z < bounds.min.z || fApproachFront)
			{ // main: front, left, right, back
			side1 = Side.Front;
			side2 = (deltaX < 0) ? Side.Left : Side.Right;
			side3 = (deltaX < 0) ? Side.Right : Side.Left;
			side4 = Side.Back;
			}
		else if (posRef.z < bounds.max.z || Mathf.Abs(deltaX) - bounds.extents.x > Mathf.Abs(posRef.z - bounds.max.z))
			{	// main: left, right, front, back
			side1 = (deltaX < 0) ? Side.Left : Side.Right;
			side2 = (deltaZ < 0) ? Side.Front : Side.Back;
			side3 = (deltaZ < 0) ? Side.Back : Side.Front;
			side4 = (deltaX < 0) ? Side.Right : Side.Left;
			}
		else
			{ // main: back, left, right, front
			side1 = Side.Back;
			side2 = (deltaX < 0) ? Side.Left : Side.Right;
			side3 = (deltaX < 0) ? Side.Right : Side.Left;
			side4 = Side.Front;
			}

		// Try the Side enums one at a time until we find an open spot, in priority order. Fall back on the first occupied one
		// if we don't find one that's empty.
		Vector3	posBest = posRef;
		bool fNonBack = false;
		bool fBackBackup = false;
		Vector3	posBackup = posRef;
		for (int i=0; i<4; ++i)
			{
			// Maps i 0..3 to side1..side4 in ranking order.
			Side side = (i<2) ? ((i==0) ? side1 : side2) : ((i==2) ? side3 : side4);
			switch (side)
				{
			case Side.Front:
				// A side that reaches the front or back edge has no spot on that side, so it is
				// skipped.
				if (m_fExtendForward)
					continue;
				posBest.x = bounds.center.x;
				posBest.y = posElement.y;
				posBest.z = bounds.min.z - offset.y;
				break;

			case Side.Back:
				if (m_fExtendBack)
					continue;
				posBest.x = bounds.center.x;
				posBest.y = posElement.y;
				posBest.z = bounds.max.z + offset.y;
				break;

			case Side.Left:
			case Side.Right:
				// With both front and back extended, only the first of left/right is tried.
				if (fNonBack && m_fExtendForward && m_fExtendBack)
					continue;
				fNonBack = true;
				posBest = posElement;
				posBest.x = (side == Side.Left) ? bounds.min.x - offset.x : bounds.max.x + offset.x;
				break;
				}

			// Make sure the Vector3 we generated isn't out of bounds.
			if (posBest.x < 0 || posBest.x > Waa.instance.rightEdge || posBest.z < 0 || posBest.z > 384)
				continue;

			// look for a spot with nothing else around it
			if (!Physics.CheckSphere(posBest, Mathf.Min(offset.x, offset.y) * 0.5f))
				{
				posOut = posBest;
				return true;
				}

			// This spot is occupied; remember the first such one as a fallback.
			if (!fBackBackup)
				{
				posBackup = posBest;
				fBackBackup = true;
				}
			}
		posOut = fBackBackup ? posBackup : posRef;
		return false;
		}

	/*	Get the passed Vector3, except that if is inside this element's wall collider, get the closest point that isn't.
	*/
	public Vector3 PosNearestWalkable(Vector3 pos, Vector2 offset)
		{
		if (m_collider == null)
			return pos;

		Bounds	bounds = m_collider.bounds;
		Vector3 posMin = bounds.min;
		Vector3 posMax = bounds.max;
		offset *= 0.5f;
		// Each distance is enlarged by half the character size, so a character touching the box
		// from outside counts as inside. Example: offset (20, 10) adds 10 in x and 5 in z.
		Vector3	dPosMin	= pos - posMin;	dPosMin.x += offset.x;	dPosMin.z += offset.y;
		Vector3 dPosMax = posMax - pos;	dPosMax.x += offset.x;	dPosMax.z += offset.y;

		// If we're not within the real bounds, there's no adjustments to be made
		if (dPosMin.x < 0 || dPosMax.x < 0 || dPosMin.z < 0 || dPosMax.z < 0)
			return pos;

		// If any of the current distances are zero, make sure they don't register as "least"
		dPosMin += Vector3.one;
		dPosMax += Vector3.one;

		// If we can go around the back or front, get rid of those edges from consideration
		if (m_fExtendBack || posMax.z >= 384)	dPosMax.z = float.MaxValue;
		if (m_fExtendForward || posMin.z <= 0)	dPosMin.z = float.MaxValue;

		if (dPosMin.x < dPosMax.x)
			{
			if (dPosMin.x < dPosMin.z)	// left < right && left < front
				{
				if (dPosMin.x < dPosMax.z) // left < right && left < front && left < back
					pos.x -= dPosMin.x;
				else // left < right && left < front && back <= left
					pos.z += dPosMax.z;
				}
			else if (dPosMin.z < dPosMax.z) // front <= left && front < back
				pos.z -= dPosMin.z;
			else // front <= left && back <= front
				pos.z += dPosMax.z;
			}
		else
			{
			if (dPosMax.x < dPosMin.z)	// right <= left && right < front
				{
				if (dPosMax.x < dPosMax.z) // right <= left && right < front && right < back
					pos.x += dPosMax.x;
				else // right <= left && right < front && back <= right
					pos.z += dPosMax.z;
				}
			else if (dPosMin.z < dPosMax.z) // front <= right && front < back
				pos.z -= dPosMin.z;
			else // front <= right && back <= front
				pos.z += dPosMax.z;
			}
		return pos;
		}
	
	/// <summary>
	/// Axis-aligned overlap test of a box of half-size (dX, dZ) around pos with the collider;
	/// merely touching edges do not count as intersecting.
	/// </summary>
	public bool FIsIntersecting(Vector3 pos, float dX, float dZ)
		{
		if (m_collider == null)
			return false;

		Bounds	bounds = m_collider.bounds;
		Vector3 posMin = bounds.min;
		Vector3 posMax = bounds.max;

		return !(posMin.x >= pos.x + dX || posMin.z >= pos.z + dZ ||
				posMax.x <= pos.x - dX || posMax.z <= pos.z - dZ);
		}

	// True if this is just one of those big floor decal things that never blocks anything and never gets shadows.
	public bool isFloorDecal { get; private set; }
	// True if this is a door, which gets special collider and trigger extents.
	public bool isDoor { get; private set; }

	public bool isBackWall { get; private set; }
	
	// Script to run when this element is created, if any
	public string onCreateScript
		{
		get
			{
			return (element != null ? element.GetString(KEY_ON_CREATE_SCRIPT) : null);
			}
		}

	bool			m_fPlayer = false;
	public bool		isPlayer
		{
		get { return m_fPlayer; }
		set
			{
			// Setting the same value is a no-op, so the body builder is never released and
			// re-taken needlessly.
			if (value == m_fPlayer)
				return;
			m_fPlayer = value;
			if (m_bodybuilder != null)
				{
				// Links are cleared only if they still point at this element, so another owner of
				// the body builder is left intact.
				if (m_bodybuilder.bodyctrlScript == this)
					m_bodybuilder.bodyctrlScript = null;
				if (m_bodybuilder.rootTransform == transform)
					m_bodybuilder.rootTransform = null;
				m_bodybuilder = null;
				}
			if (m_fPlayer)
				{
				PlayerController pc = PlayerController.instance;
				// Without a PlayerController the element is marked as player but has no body
				// builder.
				if (pc == null)
					return;
				m_bodybuilder = pc.bodybuilder;
				m_bodybuilder.bodyctrlScript = this;
				}
			}
		}
	
	Transform		m_xfmPosition = null;
	public Transform	positionTransform
		{
		get
			{
			if (m_xfmPosition != null)
				return m_xfmPosition;
			return transform;
			}
		}
	
	void OnDestroy()
		{
		// Releases the player body builder link when the element goes away.
		isPlayer = false;
		}

	private void UpdateShootableBounds()
		{
		Vector3	pos = transform.position;
		Vector3 ptMin = pos;
		Vector3 ptMax = pos;

		foreach (SpriteRenderer sr in GetComponentsInChildren<SpriteRenderer>())
			{
			if (sr.sprite == null || sr.GetComponent<Puppet2D_HiddenBone>() != null)
				continue;

			Sprite s = sr.sprite;
			Rect r = s.textureRect;

			// Sprite rectangle corners in the sprite's local units, relative to its pivot.
			Vector2	ptRectMin = (-s.pivot + s.textureRectOffset) / s.pixelsPerUnit;
			Vector2 ptRectMax = ptRectMin + (r.max - r.min) / s.pixelsPerUnit;

			Transform tr = sr.transform;
			for (int i = 0; i < 4; ++i)
				{
				Vector2	pt;
				// i 0..3 visits corners (min,min), (max,min), (max,max), (min,max).
				pt.x = (i % 3 == 0) ? ptRectMin.x : ptRectMax.x;
				pt.y = (i < 2) ? ptRectMin.y : ptRectMax.y;
				Vector3	pt3 = tr.TransformPoint(pt);

				ptMin = Vector3.Min(ptMin, pt3);
				ptMax = Vector3.Max(ptMax, pt3);
				}
			}

		// World-space min/max are converted into the shootable's local space before building the
		// rectangle polygon.
		Transform trShootable = m_shootableBounds.transform;
		Vector2	ptShootMin = trShootable.InverseTransformPoint(ptMin);
		Vector2 ptShootMax = trShootable.InverseTransformPoint(ptMax);
		Vector2[] aPoints = new Vector2[4];
		aPoints[0] = ptShootMin;
		aPoints[1] = new Vector2(ptShootMax.x, ptShootMin.y);
		aPoints[2] = ptShootMax;
		aPoints[3] = new Vector2(ptShootMin.x, ptShootMax.y);
		m_shootableBounds.SetPoly(aPoints);
		}

	public void Update()
		{
		// A paused world clock also pauses the shootable refresh timer.
		if (ClockState.IsPaused(ClockState.Clock.World))
			return;
		if (m_shootableBounds != null)
			{
			m_dTUpdateShootableBounds -= ClockState.Dt(ClockState.Clock.World);
			if (m_dTUpdateShootableBounds <= 0)
				{
				// Refreshes at most once per second of world time.
				m_dTUpdateShootableBounds = 1;
				UpdateShootableBounds();
				}
			}
		}

	// IBodyBuilderController
	public bool FWantsActive(BodyBuilder bb)
		{
		// Elements never need active updates.
		return false;
		}
	
	public void UpdateActive(BodyBuilder bb)
		{
        Debug.LogError("Element [" + (element != null ? element.ToString() : name) + "] is \"active\" updating its BodyBuilder, but doesn't have anything to do.");
		// Still does the per-frame bookkeeping so position and navigation stay in sync.
		UpdateAlways(bb);
		}
	
	public void UpdateInactive(BodyBuilder bb)
		{
		if (isPlayer)
			{
			// Follow the body builder's root while it drives the player.
			transform.position = bb.rootTransform.position;
			}
		UpdateAlways(bb);
		}
	
	Vector3 m_posUpdateLast;
	public void UpdateDataPosition()
		{
		if (element != null)
			{
			Vector3 pos = transform.position;
			element.SetInt("x", (int)pos.x);
			// Only elements on the floor (z from 0 to 256) track their depth: the grid row is z / 1.5,
			// and at or in front of row 0 the height is stored as a negative z instead.
			int iZ = element.GetInt("z", 0, false);
			// Only floor positions are written back: depth 150 gives row 100. Row 0 or less stores
			// the height as a negative z, matching FInit's below-floor case.
			if (iZ >= 0 && iZ <= 256)
				{
				int iNewZ = (int)(pos.z / 1.5f);
				element.SetInt("z", iNewZ <= 0 ? -(int)pos.y : iNewZ);
				}
			}
		}

	// This is about making the navgrid block/unblock in response to movement.
	void UpdateAlways(BodyBuilder bb)
		{
		// Write our position back to the data if we moved
		bool fObstacleMoved = false;
		Vector3	posNow = this.transform.position;
		Vector3 dPos = posNow - m_posUpdateLast;
		// A squared distance of 0.000001 means a move of more than 0.001 units is treated as
		// movement.
		if (dPos.sqrMagnitude > 0.000001f)
			{
			fObstacleMoved |= true;
			m_posUpdateLast = posNow;
			}

		if (fObstacleMoved)
			UpdateDataPosition();

		if (m_collider != null)
			{
			// See if we moved this frame
			bool fObstacleMovedThisFrame = fObstacleMoved;
			// A tracked position can move even when the element itself does not.
			if (m_xfmPosition != null)
				{
				Vector3 posCurr = m_xfmPosition.position;
				Vector3 dPos2 = posCurr - m_posCollPrev;
				if (dPos2.sqrMagnitude > 0.000001f)
					{
					fObstacleMovedThisFrame |= true;
					m_posCollPrev = posCurr;
					}
				}

			if (fObstacleMovedThisFrame)
				PathMesh.OnObstacleMoved();
			}
		}
	
	public bool FReinitIfNeeded()
		{
		// Re-run initialization from our current element.
		// we will return false if nothing needed to be redone.
		return element != null && FInit(element);
		}

	public bool FInit(MWaa.MElement e)
		{
		element = e;

		if (e.GetBool(KEY_FORCE_DISABLE))
			{
			Destroy();
			return false;
			}
		float x = e.GetInt("x");
		float y, z;
		// Floor elements keep the default sprite y offset; below-floor and back-wall placements
		// reset it to zero further down.
		float yOff = WorldConstants.ELEMENT_SPRITE_Y_OFFSET; // offset to stop z-fighting on opaque floor elements
		bool fNoColl = false; // suppress collider generation for some elements
		bool fNoShadow = false; // default for the "noshadow" setting
		bool fBackWall = false;
		{ // Handle Z: below 0 = below the floor with height -(z), up to 256 = grid row on the floor, above 256 = on the back wall with height z - 256
		// Worked numbers: z -40 gives height 40 at depth 0; z 100 gives depth 150; z 300 gives
		// height 44 on the back wall at depth 384. 384 is 256 rows times 1.5, which is the back
		// edge that other checks in this class test against.
		int iZ = e.GetInt("z");
		if (iZ < 0)
			{
			y = -iZ;
			z = 0;
			yOff = 0;
			fNoColl = true;
			fNoShadow = true;
			}
		else if (iZ <= 256)
			{
			y = 0;
			z = iZ * 1.5f;
			}
		else
			{ // > 256
			z = 384;
			y = iZ - 256;
			yOff = 0;
			fNoColl = true;
			fNoShadow = true;
			fBackWall = true;
			}
		}

		Vector3 pos3 = new Vector3(x, 0, z);
		transform.position = pos3;

		m_posUpdateLast = transform.position;

		// evaluate the element condition
		bool fCondition = true;
		string strCondition = e.GetString("condition");
		if (!string.IsNullOrEmpty(strCondition))
			fCondition = MExpression.Evaluate(strCondition) != 0;

		bool fFloorDecal = e.GetBool("floordecal");
		if (fFloorDecal)
			{
			fNoColl = true;
			fNoShadow = true;
			}

		bool fUsed = MPlayer.instance.IsUsed(e.waaid + "." + e.id);
		bool fNoClip = e.GetBool("noclip");
		bool fNoVisual = e.HasKey("noclip") ? fNoClip : fNoColl;

		float alpha = Mathf.Clamp01(e.GetFloat("alpha", 1));

		bool fFlipped = e.GetBool("flip");

		// Nothing relevant changed (same data version, same used state, same condition result), so
		// only the cheap dynamic properties are refreshed here, and the method reports no data
		// change.
		if (m_fInitted && m_version == e.version && fUsed == m_fUsed && fCondition == m_fCondition)
			{
			if (!m_fCondition) // this element will go away.
				{
				Destroy();
				}
			else
				{
				if (fNoVisual && m_collider != null) // dynamically suppress the collider
					Destroy(m_collider.gameObject);
				// Handle dynamically updating the alpha if need be
				if (alpha != m_uAlpha)
					{
					m_uAlpha = alpha;
					UpdateAlpha();
					}
				SetFlipped(fFlipped);
				}
			return false; // no data change
			}

		m_uAlpha = alpha;

		// Everything built by an earlier init is torn down before rebuilding, so a re-init never
		// stacks a second visual, collider or trigger.
		Destroy();
		m_fInitted = true;
		m_version = e.version;

		m_fUsed = fUsed;
		m_fCondition = fCondition;
		isFloorDecal = fFloorDecal;
		isDoor = e.GetBool("door");
		isBackWall = fBackWall;
			
		// A false condition still records the version and used state above, so the next re-init
		// with the same inputs takes the early path and does not rebuild.
		if (!fCondition)
			return false;

		string strPrefab = e.GetString(fUsed ? "usedprefab" : "prefab");
		string strSprite = e.GetString(fUsed ? "usedasset" : "asset");
		
		if (fUsed)
			{
			script = e.GetString("usedscript");
			if (string.IsNullOrEmpty(script))
				script = e.GetString("scriptused");
			}
		else
			script = e.GetString("script");

		// With nothing to show, nothing to run and no collider wanted, the element stays as an
		// empty container.
		if (string.IsNullOrEmpty(strPrefab) && string.IsNullOrEmpty(strSprite) && string.IsNullOrEmpty(script) && (fNoVisual || fUsed))
			return false; // this container was (re)initialized as a no-op;

		Vector3 posMin = pos3;
		Vector3 posMax = posMin + new Vector3(1, 1, 1);

		bool fHasVisual = false;

		m_degTilt = Waa.instance.cameraTilt;
		if (e.GetBool("notilt"))
			m_degTilt = 0;
		else if (fFloorDecal)
			m_degTilt = 90;

		// Floatheight overrides default y-offset and z-sorting for object
		float floatHeight = e.GetFloat("floatheight", float.MinValue);
		bool hasFloatHeight = floatHeight != float.MinValue;

		SpriteRenderer sr = null;

		if (!string.IsNullOrEmpty(strPrefab))
			{
            const string _prefix = "prefabs/";
			GameObject gobjPrefab = PrefabLoader.Load<GameObject>(_prefix + strPrefab);
			if (gobjPrefab != null)
				{
				GameObject gobj = Instantiate(gobjPrefab);
				if (gobj != null)
					{
					fHasVisual = true;
					Transform transform = gobj.transform;
					transform.SetParent(this.transform, false);
					transform.eulerAngles = Vector3.right * m_degTilt;
					transform.localPosition = transform.up * (hasFloatHeight ? floatHeight : y);
					yOff = 0;

					// Merge the bounds of all visible renderables
					Bounds bounds = new Bounds(transform.position, Vector3.zero);
					foreach (SpriteRenderer sr2 in gobj.GetComponentsInChildren<SpriteRenderer>())
						{
						if (sr2.sprite == null || sr2.sortingLayerName == "controls" || sr2.sortingLayerName == "bones" || sr2.GetComponent<Puppet2D_HiddenBone>() != null || sr2.GetComponent<Puppet2D_SplineControl>() != null || sr2.GetComponent<Puppet2D_ParentControl>() != null)
							continue;
						Bounds b = sr2.bounds;
						bounds.Encapsulate(b);
						}
					posMin = bounds.min;
					posMax = bounds.max;

					// Disable all ik joint controls, etc, so they don't clutter the view
					foreach (Puppet2D_GlobalControl pgc2d in gobj.GetComponentsInChildren<Puppet2D_GlobalControl>())
						{
						pgc2d.SetControlsVisibility(false);
						}

					m_gobjVisual = gobj;
					m_collider = gobj.GetComponentInChildren<BoxCollider>();
					}
				}
			}

		if (!fHasVisual && !string.IsNullOrEmpty(strSprite))
			{
			string strSpriteName = SpriteLoader.StrStripSpriteName(strSprite);
			Sprite sprite = null;
			// A name of exactly "none" (4 characters) or an 8-character name starting with "none",
			// in any case, loads no sprite.
			if (!strSpriteName.StartsWith("none", StringComparison.CurrentCultureIgnoreCase) || (strSpriteName.Length != 8 && strSpriteName.Length != 4) ) // we support simply "none"
				{
				sprite = SpriteLoader.SpriteForName(strSpriteName, -1);
				}

			if (sprite != null)
				{
				fHasVisual = true;

				int iCrop = element.GetInt(KEY_SPRITE_CROP, int.MinValue);
				if (iCrop != int.MinValue)
					{
					// Crop values outside 0 to 100 are clamped to that range rather than rejected.
					if (iCrop < 0 || iCrop > 100)
						{
						iCrop = Mathf.Clamp(iCrop, 0, 100);
						}
					sprite = SpriteLoader.SprCrop(sprite, iCrop);
					}

				GameObject gobj = new GameObject(sprite.name);
				sr = gobj.AddComponent<SpriteRenderer>();
				sr.sprite = sprite;
				Color corCur = sr.color;
				corCur.a = m_uAlpha;
				sr.color = corCur;
				// The visual's x extent comes from the sprite's pixel width; with 100 pixels at 50
				// pixels per unit the width is 2. Only floor decals take a z extent from the
				// sprite height.
				posMax.x = posMin.x + (sprite.rect.width / sprite.pixelsPerUnit);
				if (fFloorDecal)
					{
					posMax.z = posMin.z + (sprite.rect.height / sprite.pixelsPerUnit);
					}
				Transform transform = gobj.transform;
				transform.SetParent(this.transform);
				transform.eulerAngles = Vector3.right * m_degTilt;
				transform.localPosition = transform.up * (hasFloatHeight ? floatHeight : y + yOff);
				m_gobjVisual = gobj;
				}
			}

		// Index -1 reads the unsuffixed key "lightsource", then "lightsource0" up to
		// "lightsource10". Each value is "x,y[,radius]"; a radius of zero or less keeps the
		// light's own default.
		for (int iLightSource = -1; iLightSource < 11; iLightSource++)
			{
			const string strKeyPrefix = "lightsource";
			string strKeyCur = strKeyPrefix;
			if (iLightSource >= 0)
				strKeyCur += iLightSource.ToString();
			string strPropValue = element.GetString(strKeyCur);
			string strPropValueShimmer = element.GetString(strKeyCur + "_shimmer");
			string strPropValueFlicker = element.GetString(strKeyCur + "_flicker");
			string strPropValuePart = element.GetString(strKeyCur + "_part");

			if (strPropValue != null)
				{
				string[] aStr = strPropValue.Split(MData.COMMA_DELIMITER);

				Vector3	posOff = Vector3.zero;
				float	radius = -1;

				// Parse position offset
				if (aStr.Length > 0) float.TryParse(aStr[0], out posOff.x);
				if (aStr.Length > 1) float.TryParse(aStr[1], out posOff.y);
				if (aStr.Length > 2) float.TryParse(aStr[2], out radius);

				// Create and initialize light source game object
				GameObject gobjLightSource = new GameObject(strKeyPrefix, typeof(LightSource));
				LightSource lightsource = gobjLightSource.GetComponent<LightSource>();
				if (radius > 0) lightsource.radius = radius;

				// Position transform based on part or self
				Transform transformDest = gobjLightSource.transform;
				Transform transformSrc = transform;
				// With a visual, the offset is in the visual's (or named part's) local space;
				// without one, it is lifted by the element's height and taken in the element's own
				// space.
				if (m_gobjVisual != null)
					{
					transformSrc = m_gobjVisual.transform;
					if (!string.IsNullOrEmpty(strPropValuePart))
						{
						Transform transformPart = bodybuilderEnsure.XfmFromPart(strPropValuePart);
						if (transformPart != null)
							transformSrc = transformPart;
						}
					posOff = transformSrc.TransformPoint(posOff);
					}
				else
					{
					posOff.y += hasFloatHeight ? floatHeight : y;
					posOff = transform.TransformPoint(posOff);
					}
				transformDest.SetParent(transformSrc, false);
				transformDest.position = posOff;


				// Update shimmer if defined
				if (!string.IsNullOrEmpty(strPropValueShimmer))
					{
					string[] aStrShimmer = strPropValueShimmer.Split(MData.COMMA_DELIMITER);

					int		seedOffset = 3;
					float	speed = 0.2f;
					float	power = 1.0f;

					// Parse shimmer parameters
					if (aStrShimmer.Length > 0) int.TryParse(aStrShimmer[0], out seedOffset);
					if (aStrShimmer.Length > 1) float.TryParse(aStrShimmer[1], out speed);
					if (aStrShimmer.Length > 2) float.TryParse(aStrShimmer[2], out power);

					lightsource.SetShimmer(seedOffset, speed, power);
					}

				// Update flicker if defined
				if (!string.IsNullOrEmpty(strPropValueFlicker))
					{
					string[] aStrFlicker= strPropValueFlicker.Split(MData.COMMA_DELIMITER);
					int		seedOffset = 60;
					string	animSeed = "01";

					// Parse flicker parameters
					if (aStrFlicker.Length > 0) int.TryParse(aStrFlicker[0], out seedOffset);
					if (aStrFlicker.Length > 1) animSeed = aStrFlicker[1];

					lightsource.SetFlicker(seedOffset, animSeed);
					}

				}
		}
		
		// Same key scheme as light sources. A cookie needs at least "x,y,sprite"; pivot, direction
		// and scale are optional further fields, and shorter values are ignored.
		for (int iLightCookie = -1; iLightCookie < 11; iLightCookie++)
			{
			const string strKeyPrefix = "lightcookie";
			string strKeyCur = strKeyPrefix;
			if (iLightCookie >= 0)
				strKeyCur += iLightCookie.ToString();
			string strPropValue = element.GetString(strKeyCur);
			string strPropValueShimmer = element.GetString(strKeyCur + "_shimmer");
			string strPropValueFlicker = element.GetString(strKeyCur + "_flicker");
			string strPropValuePart = element.GetString(strKeyCur + "_part");
				
			if (strPropValue != null)
				{
				string[] aStr = strPropValue.Split(MData.COMMA_DELIMITER);

				Vector3	posOff = Vector3.zero;
				float	scale = 1f;
				string	spriteName;
				Vector2	pivot = Vector2.zero;
				float direction = 0;

				// Parse position offset
				if (aStr.Length >= 3)
					{
					float.TryParse(aStr[0], out posOff.x);
					float.TryParse(aStr[1], out posOff.y);
					spriteName = aStr[2];
					if (aStr.Length > 3) float.TryParse(aStr[3], out pivot.x);
					if (aStr.Length > 4) float.TryParse(aStr[4], out pivot.y);
					if (aStr.Length > 5) float.TryParse(aStr[5], out direction);
					if (aStr.Length > 6) float.TryParse(aStr[6], out scale);

					// Create and initialize light source game object
					GameObject gobjLightSource = new GameObject(strKeyPrefix, typeof(CookieLight));
					CookieLight cookie = gobjLightSource.GetComponent<CookieLight>();
					cookie.sprite = SpriteLoader.SpriteForName(spriteName, -1);
					cookie.scale = new Vector2(scale, scale);
					cookie.direction = direction;
					cookie.pivot = pivot;
					
					// Position transform based on part or self
					Transform transformDest = gobjLightSource.transform;
					Transform transformSrc = transform;
					if (m_gobjVisual != null)
						{
						transformSrc = m_gobjVisual.transform;
						if (!string.IsNullOrEmpty(strPropValuePart))
							{
							Transform transformPart = bodybuilderEnsure.XfmFromPart(strPropValuePart);
							if (transformPart != null)
								transformSrc = transformPart;
							}
						posOff = transformSrc.TransformPoint(posOff);
						}
					else
						{
						posOff.y += hasFloatHeight ? floatHeight : y;
						posOff = transform.TransformPoint(posOff);
						}
					transformDest.SetParent(transformSrc, false);
					transformDest.position = posOff;

					// Update shimmer if defined
					if (!string.IsNullOrEmpty(strPropValueShimmer))
						{
						string[] aStrShimmer = strPropValueShimmer.Split(MData.COMMA_DELIMITER);

						int		seedOffset = 3;
						float	speed = 0.2f;
						float	power = 1.0f;

						// Parse shimmer parameters
						if (aStrShimmer.Length > 0) int.TryParse(aStrShimmer[0], out seedOffset);
						if (aStrShimmer.Length > 1) float.TryParse(aStrShimmer[1], out speed);
						if (aStrShimmer.Length > 2) float.TryParse(aStrShimmer[2], out power);

						cookie.SetShimmer(seedOffset, speed, power);
						}

					// Update flicker if defined
					if (!string.IsNullOrEmpty(strPropValueFlicker))
						{
						string[] aStrFlicker= strPropValueFlicker.Split(MData.COMMA_DELIMITER);
						int		seedOffset = 60;
						string	animSeed = "01";

						// Parse flicker parameters
						if (aStrFlicker.Length > 0) int.TryParse(aStrFlicker[0], out seedOffset);
						if (aStrFlicker.Length > 1) animSeed = aStrFlicker[1];

						cookie.SetFlicker(seedOffset, animSeed);
						}
					}
				}
		}

		// Elements without a visual get their extents from the data, and an empty holder object.
		if (!fHasVisual)
			{
			if (fNoClip && string.IsNullOrEmpty(script))
				return false;

			// Nameless "standard" 1x1 door or transparent square
			posMax.x = posMin.x + e.GetFloat("width", posMax.x - posMin.x);
			posMax.z = posMin.z + e.GetFloat("height", posMax.z - posMin.z) * 1.5f;

			if (m_gobjVisual == null)
				{
				m_gobjVisual = new GameObject(element.id);
				Transform transform = m_gobjVisual.transform;
				transform.SetParent(this.transform);
				transform.eulerAngles = Vector3.right * m_degTilt;
				transform.localPosition = transform.up * (hasFloatHeight ? floatHeight : y + yOff);
				}
			}

		width = posMax.x - posMin.x;
		height = posMax.z - posMin.z;

		// widthLeft is positive when the visual's left edge lies left of the element position;
		// SetFlipped and the body builder's xCenter depend on it.
		widthLeft = pos3.x - posMin.x;

		// per-axis stretch of the visual and its colliders
		float stretchDefaultZ = fFloorDecal ? 2 : 1;
		Vector3 stretch = new Vector3(1, e.GetFloat("stretchy", stretchDefaultZ), e.GetFloat("stretchz", 1));
		if (fHasVisual) 
			{
			// Sorting is added only when the prefab does not bring its own DepthSortingElement.
			if (m_gobjVisual.GetComponentInChildren<DepthSortingElement>() == null)
				{
				DepthSortingElement.DepthGroup depthGroup = (isFloorDecal ? DepthSortingElement.DepthGroup.FloorElements : (isBackWall ? DepthSortingElement.DepthGroup.BackWallElements : DepthSortingElement.DepthGroup.Elements));
				DepthSortingElement ds = m_gobjVisual.AddComponent<DepthSortingElement>();
				ds.depthGroup = depthGroup;
				ds.retainZ = true;
				ds.alwaysUpdate = false;
				}
			Transform stretchy = m_gobjVisual.transform;
			stretchy.localScale = Vector3.Scale(stretchy.localScale, stretch);
			bool shadowProp = !e.GetBool(KEY_NO_SHADOW, fNoShadow);
			// Shadows are built only in dark levels and only when "noshadow" is not set; floor
			// decals, back-wall and below-floor elements default to no shadow.
			if (Waa.instance.isDark && shadowProp)
				{
				Transform shadowParent = new GameObject("shadow_group", typeof(ShadowGroup)).GetComponent<ShadowGroup>().transform;
				shadowParent.SetParent(transform, false);
				shadowParent.rotation = stretchy.rotation;

				if (Waa.instance.meshShadowPrefab != null)
					{
					foreach (MeshRenderer mr in GetComponentsInChildren<MeshRenderer>())
						{
						MeshShadowCaster smr = Instantiate(Waa.instance.meshShadowPrefab);
						smr.gameObject.name = mr.gameObject.name + "shadow";
						smr.sourceMesh = mr;
						smr.transform.SetParent(shadowParent, false);
						//Offset mesh by half sprite extents and sprite pivot
						smr.transform.localPosition = Vector3.right * (width * 0.5f) - Vector3.up * WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
						shadowParent.GetComponent<ShadowGroup>().AddShadow(smr);
						}
					}

				if (Waa.instance.skinnedShadowPrefab != null)
					{
					foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>())
						{
						SkinnedShadowCaster ssc = Instantiate(Waa.instance.skinnedShadowPrefab);
						ssc.gameObject.name = smr.gameObject.name + "shadow";
						ssc.sourceMesh = smr;
						ssc.transform.SetParent(shadowParent, false);
						//Offset mesh by half sprite extents and sprite pivot
						ssc.transform.localPosition = Vector3.right * (width * 0.5f) - Vector3.up * WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
						shadowParent.GetComponent<ShadowGroup>().AddShadow(ssc);
						}
					}

				if (Waa.instance.spriteShadowPrefab != null)
					{
					// Generate shadows from sprites matching the creation of meshes
					foreach (SpriteRenderer sr2 in GetComponentsInChildren<SpriteRenderer>())
						{
						SpriteShadowCaster ssc = Instantiate(Waa.instance.spriteShadowPrefab);
						ssc.gameObject.name = sr2.gameObject.name + "_shadow";
						ssc.sourceSprite = sr2;
						ssc.transform.SetParent(shadowParent, false);
						//Offset mesh by half sprite extents and sprite pivot
						ssc.transform.localPosition = Vector3.right * (width * 0.5f) - Vector3.up * WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
						shadowParent.GetComponent<ShadowGroup>().AddShadow(ssc);
						}
					}
				}
			}

		// extent options: the element reaches all the way to the front or back
		m_fExtendForward = e.GetBool("extendforward");
		m_fExtendBack = e.GetBool("extendback");

		// An existing collider from a prefab is kept, so only its center and size are reused below
		// instead of creating another one.
		bool fCreateCollider = !fNoVisual && m_collider == null;
		bool fCreateTrigger = !string.IsNullOrEmpty(script);

		if (fCreateCollider || fCreateTrigger)
			{
			// Extents are measured relative to the element position so stretching scales them
			// around that position, not around the world origin.
			Vector3 posVisMin2 = posMin - pos3;
			posVisMin2.x *= stretch.x;
			posVisMin2.y *= fFloorDecal ? stretch.z : stretch.y;
			posVisMin2.z *= fFloorDecal ? stretch.y : stretch.z;
			Vector3 posVisMax2 = posMax - pos3;
			posVisMax2.x *= stretch.x;
			posVisMax2.y *= fFloorDecal ? stretch.z : stretch.y;
			posVisMax2.z *= fFloorDecal ? stretch.y : stretch.z;
			Vector3 posMin2 = pos3 + posVisMin2;
			Vector3 posMax2 = pos3 + posVisMax2;

			// Doors near the back reach past it; doors near the front are moved back and reach past the front.
			bool moveToFar = false;
			if (isDoor)
				{
				// 379 is within 5 units of the back edge at 384; such doors reach to 385, one unit
				// past the back. Doors within 10 units of the front are marked to move back and
				// grow 15 units deeper instead.
				if (m_fExtendBack || posMax2.z >= 379)
					{ // push the door past the back edge
					posMax2.z = 385;
					}
				else if (posMin2.z < 10)
					{
					posMax2.z += 15;
					moveToFar = true;
					}
				else
					posMax2.z = pos3.z;
				// Doors not at the front reach 15 units toward the camera; others overshoot the
				// front edge to -1.
				if (m_fExtendForward || posMin2.z < 10)
					posMin2.z = -1; // overshoot 0, since NPCs sometimes slip in from slightly below it
				else
					posMin2.z -= 15;
				}
			else
				{
				// Ordinary obstacles get 5 extra units behind and 10 in front unless they extend
				// all the way, in which case they run from -1 to 385.
				if (m_fExtendBack)
					posMax2.z = 385;
				else
					posMax2.z += 5;
				if (m_fExtendForward)
					posMin2.z = -1;
				else
					posMin2.z -= 10;
				}
			// The box always reaches below y 0, so it spans the walking plane regardless of the
			// visual's height.
			posMin2.y = Mathf.Min(posMin2.y, -1); // Make sure they're really below 0 so nothing is blocked
			Vector3 posCollCenter, posCollSize;
			if (m_collider != null)
				{
				posCollCenter = m_collider.center;
				posCollSize = m_collider.size;
				}
			else
				{
				posCollCenter = (posMin2 + posMax2) * 0.5f - pos3;
				posCollSize = posMax2 - posMin2;
				}

			// Look for an explicit, sensible tracktarget element, fallback target is self
			Transform		transformTrack = null;
			m_xfmPosition = null;
			string strTrack = e.GetString("trackposition");
			if (!string.IsNullOrEmpty(strTrack))
				{
				transformTrack = transform.FindDescendant(strTrack);
				}

			// The tracked transform drives only x and z; y is left untouched so the holder,
			// collider and trigger stay on the floor.
			if (transformTrack != null)
				{
				// If something other than self is tracked, create an empty holder of an element position
				GameObject gobjPos = new GameObject("trackposition", typeof(TrackTransform));
				m_xfmPosition = gobjPos.transform;
				m_xfmPosition.SetParent(transform, false);

				TrackTransform tt = gobjPos.GetComponent<TrackTransform>();
				tt.targetTransform = transformTrack;
				tt.x = true;
				tt.y = false;
				tt.z = true;

				// Stored so UpdateAlways can tell when the tracked position has moved and the
				// navigation mesh needs refreshing.
				m_posCollPrev = m_xfmPosition.position;
				}

			// Create collider
			if (fCreateCollider)
				{
				GameObject gobjColl = new GameObject("collider", typeof(BoxCollider));
				Transform transform = gobjColl.transform;
				transform.SetParent(this.transform, false);
				transform.localScale = stretch;
				// If this element tracks something else, track their position
				if (transformTrack!=null)
					{
					TrackTransform tt = gobjColl.AddComponent<TrackTransform>();
					tt.targetTransform = transformTrack;
					tt.x = true;
					tt.y = false;
					tt.z = true;
					}

				m_collider = gobjColl.GetComponent<BoxCollider>();
				gobjColl.layer = WorldConstants.COLLIDER_LAYER;
				m_collider.center = posCollCenter;
				m_collider.size = posCollSize;
				}

			if (fCreateTrigger)
				{
				GameObject gobjTrigger = new GameObject("trigger", typeof(BoxCollider));
				Transform transform = gobjTrigger.transform;
				transform.SetParent(this.transform, false);
				transform.localScale = stretch;
				// If this element tracks something else, track their position
				if (transformTrack!=null)
					{
					TrackTransform tt = gobjTrigger.AddComponent<TrackTransform>();
					tt.targetTransform = transformTrack;
					tt.x = true;
					tt.y = false;
					tt.z = true;
					}

				m_trigger = gobjTrigger.GetComponent<BoxCollider>();
				m_trigger.isTrigger = true;

				float proximity = e.GetFloat("proximity", 0f);
				// With proximity 0 the trigger grows by 20 in x and 30 in z (depth is scaled by
				// 1.5 like grid rows), i.e. 10 units each side in x and 15 each side in z.
				float addSize = (10f + proximity) * 2;
				
				Vector3 posCenter = Vector3.Scale(posCollCenter, stretch);
				Vector3 posSize = Vector3.Scale(posCollSize, stretch) + new Vector3(addSize, 0, addSize * 1.5f);
				if (isDoor) // alter the doors specially so the player can trigger them from the inside, without obstructing the whole thing.
					{
					// Doors lose half the added depth and are shifted to one side: behind the
					// position for doors moved back, in front of it otherwise.
					posSize.z -= addSize * 1.5f * 0.5f;
					if (moveToFar) // door near the front that was moved back
						posCenter.z = posSize.z * 0.5f;
					else
						posCenter.z = -posSize.z * 0.5f;
					}
				m_trigger.center = posCenter;
				m_trigger.size = posSize;

				// Generate a "shootable" component if there isn't one yet.
				if (GetComponentInChildren<Shootable>() == null)
					{
					// Three shapes are possible: sprite triangles when a plain sprite exists, a
					// fixed-height rectangle (default 125) over the collider width when there is
					// no visual, or bounds of all sprites refreshed over time for prefabs.
					if (sr != null)
						{
						Sprite sprite = sr.sprite;
						ushort[] indices = sprite.triangles;
						// A sprite with no triangles gets no shootable area at all.
						if (indices.Length >= 3)
							{
							GameObject gobjShoot = new GameObject("shootable_" + e.id, typeof(Shootable));
							Shootable shoot = gobjShoot.GetComponent<Shootable>();
							Transform transformShoot = gobjShoot.transform;
							Transform transformSprite = sr.transform;
							transformShoot.SetParent(transform, false);
							transformShoot.localPosition = transformSprite.localPosition;
							transformShoot.localEulerAngles = transformSprite.localEulerAngles;
							shoot.SetTriangles(sprite.vertices, sprite.triangles, transformSprite.localScale);
							}
						}
					else if (!fHasVisual)
						{
						GameObject gobjShoot = new GameObject("shootable_" + e.id, typeof(Shootable));
						Shootable shoot = gobjShoot.GetComponent<Shootable>();
						gobjShoot.transform.SetParent(transform, false);
						float shootableHeight = element.GetInt("shootableheight", 125);
						
						Vector2[] aPoints = new Vector2[4];
						float extentHalf = posCollSize.x * 0.5f;
						aPoints[0] = new Vector2(posCollCenter.x - extentHalf, 0);
						aPoints[1] = new Vector2(posCollCenter.x + extentHalf, 0);
						aPoints[2] = new Vector2(posCollCenter.x + extentHalf, shootableHeight);
						aPoints[3] = new Vector2(posCollCenter.x - extentHalf, shootableHeight);
						shoot.points = aPoints;
						}
					else
						{
						GameObject gobjShoot = new GameObject("shootable_" + e.id, typeof(Shootable));
						gobjShoot.transform.SetParent(transform, false);
						m_shootableBounds = gobjShoot.GetComponent<Shootable>();
						// A random first delay in [0, 1) staggers the once-per-second refresh so
						// many elements do not all recompute in the same frame.
						m_dTUpdateShootableBounds = UnityEngine.Random.Range(0f, 1f);
						UpdateShootableBounds();
						}
					}
				}
			}

		// Applied after colliders and triggers exist, so their sizes and the child offsets are
		// flipped together.
		SetFlipped(fFlipped);

		m_bodybuilder = bodybuilderEnsure;
		if (m_bodybuilder != null)
			{
			m_bodybuilder.bodyctrlScript = this;
			m_bodybuilder.rootTransform = transform;
			// Worked example: width 10 with widthLeft 2 gives xCenter 3, the visual's center
			// relative to the element position.
			m_bodybuilder.xCenter = width * 0.5f - widthLeft;
			m_bodybuilder.ConfigureFromData(element);
			}

		// Sounds sit at the horizontal middle of the extents, at the minimum corner's height and
		// depth.
		Vector3 posCenterSound = posMin;
		posCenterSound.x = (posMin.x + posMax.x) * 0.5f;
		// Index -1 reads the unsuffixed "ambientsound" key, then "ambientsound0" to
		// "ambientsound5".
		for (int i = -1; i < 6; ++i)
			AddSound(i < 0 ? "" : i.ToString(), posCenterSound);

		if (m_uAlpha < 1)
			UpdateAlpha();

		return true;
		}

	void ParsePartAndOffset(string strKey, string[] aStr, int iStr0, out string strPart, out Vector3 dPosOffset, Vector3 dPosDefault)
		{
		strPart = null;
		dPosOffset = dPosDefault;
		if (aStr == null || iStr0 >= aStr.Length)
			return;

		// Reads up to three values from iStr0: an optional leading part name, then integers
		// filling x, y, z from index 0. A non-integer after the first value stops parsing and logs
		// an error.
		for (int iStr = iStr0, cStrMac = iStr0; cStrMac < aStr.Length && cStrMac-iStr < 3; ++cStrMac)
			{
			int iVal;
			if (!int.TryParse(aStr[cStrMac], out iVal))
				{
				// Cannot parse as int, treat as part. Cannot be the second value. Cannot be a repeat.
				if (cStrMac == iStr0)
					{
					strPart = aStr[cStrMac];
					++iStr;
					}
				else
					{
					MEvalContext.LogErrorStatic("element prop [" + strKey + "] expects an integer in parameter " + (cStrMac + 1) + ", got [" + aStr[cStrMac] + ".");
					break;
					}
				}
			else
				{
				// Could parse as int, use it
				dPosOffset[cStrMac-iStr] = iVal;
				}
			}
		}

	bool m_fFlipped = false;
	public void SetFlipped(bool fFlipped)
		{
		// Only a change of state does anything, so calling twice with the same value never flips
		// back.
		if (fFlipped == m_fFlipped)
			return;
		m_fFlipped = fFlipped;
		// flip the character horizontal flip flag
		Vector3 scale = transform.localScale;
		scale.x = -scale.x;
		transform.localScale = scale;
		// compensate for root transform scale flip
		Vector3 adjust = Vector3.right * (width - widthLeft * 2);
		if (m_fFlipped)
			adjust = -adjust;
		if (m_trigger != null)
			{
			Vector3 triggerSize = m_trigger.size;
			// Collider sizes are negated along with the parent scale so the product stays
			// positive.
			triggerSize.x = -triggerSize.x;
			m_trigger.size = triggerSize;
			}
		if (m_collider != null)
			{
			Vector3 colliderSize = m_collider.size;
			colliderSize.x = -colliderSize.x;
			m_collider.size = colliderSize;
			}
		// Every direct child is shifted, including collider, trigger, lights and shootable
		// holders.
		for (int i=transform.childCount-1; i>=0; --i)
			{
			transform.GetChild(i).localPosition += adjust;
			}
		// flip all IK controls too
		foreach (Puppet2D_GlobalControl pgc2d in GetComponentsInChildren<Puppet2D_GlobalControl>())
			{
			scale = pgc2d.transform.localScale;
			scale.x = -scale.x;
			pgc2d.transform.localScale = scale;
			// IK controls keep their own flip flag in step with the negated scale.
			pgc2d.flip = !pgc2d.flip;
			}
		}

	void UpdateAlpha()
		{
		if (m_bodybuilder != null)
			m_bodybuilder.SetAlpha(m_uAlpha);
		else if (m_gobjVisual != null)
			m_gobjVisual.SetAlpha(m_uAlpha);
		}

	public void AddProp(string strKey, string strProp)
		{
		bodybuilderEnsure.AddProp(strKey, strProp);
		}

	public void AddDecal(string strKey, string strDecal)
		{
		bodybuilderEnsure.AddDecal(strKey, strDecal);
		}
	
	// Unequip a prop (on all bones).
	public void RemoveProp(string strKey)
		{
		bodybuilderEnsure.RemoveProp(strKey);
		}

	public void AddParticleEmitter(string strName, string strEmitter, bool fUnspawnOnUntrigger)
		{
		bodybuilderEnsure.AddParticleEmitter(strName, strEmitter, fUnspawnOnUntrigger);
		}

	void AddSound(string strSuffix, Vector3 posCenter)
		{
		string strKeySound = KEY_SOUND_NAME_PREFIX + strSuffix;
		string str = element.GetString(strKeySound);
		if (str == null)
			return;
		string[] aStr = str.Split(',');
		// Format is "name" or "name,distance"; anything else is ignored. Distance defaults to 256
		// when missing or unparsable.
		if (aStr.Length < 1 || aStr.Length > 2)
			return;
		float dist = 256f;
		if (aStr.Length > 1)
			{
			if (!float.TryParse(aStr[1], out dist))
				dist = 256f;
			}
		string strKeyVolume = KEY_SOUND_VOLUME_PREFIX + strSuffix;
		float volume = element.GetFloat(strKeyVolume, 1f);
		bodybuilderEnsure.AddSound(aStr[0], posCenter, dist, volume);
		}
	
	public void PlaySoundPositional(string strName, float gVolume, float gPitch, bool fPauseWithWorldClock)
		{
		// The sound source is created on first use and reused after.
		if (m_sndsrc == null)
			{
			m_sndsrc = new GameObject("soundsource", typeof(SoundSource)).GetComponent<SoundSource>();
			m_sndsrc.transform.SetParent(transform, false);
			}
		m_sndsrc.PlaySoundPositional(strName, gVolume, gPitch, fPauseWithWorldClock);
		}
	
	public void ResetAnimationState(bool fIsQueued)
		{
		bodybuilderEnsure.ResetAnimationState(fIsQueued);
		}

	public bool FTryTriggerAnimation(string strAnim, bool fIsQueued, bool fSnap)
		{
		// Queued animations get an id unique to this object so they can be matched later.
		string strAnimUID = fIsQueued ? strAnim + "_" + gameObject.GetInstanceID() : null;
		return bodybuilderEnsure.FTryTriggerAnimation(strAnim, strAnimUID, fSnap);
		}

	public bool FTryIdle(string strAnim)
		{
		return bodybuilderEnsure.FTryIdle(strAnim);
		}

	public void TeleportTo(Vector2 pos, bool fIsQueued)
		{
		Vector3	transformPos3;
		transformPos3.x = pos.x;
		transformPos3.y = 0;
		// Data depth is in grid rows; row 10 becomes z 15.
		transformPos3.z = pos.y * 1.5f;

		// setting the transform.position directly was causing vexation, so move it as if character is teleporting
		bodybuilderEnsure.TeleportTo(transformPos3, fIsQueued);
		}

	public void MoveTo(Vector2 pos, float sv, string strAnim, bool fIsQueued)
		{
		string strTagname = null;
		if (fIsQueued)
			strTagname = "element_move_ " + gameObject.name + "_" + gameObject.GetInstanceID();

		Vector3	pos3;
		pos3.x = pos.x;
		pos3.y = 0;
		pos3.z = pos.y * 1.5f;

		bodybuilderEnsure.MoveTo(pos3, sv, strAnim, strTagname);
		}
	}
