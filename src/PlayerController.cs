/*
 * Moves the player character in response to movement keys and to move requests toward a point or
 * element, acting as the controller a BodyBuilderPlayer calls each frame. UpdateActive runs a
 * state machine (auto-idle, stand, keyboard walk, path find, path walk, hidden), repeating
 * transitions until the state settles. It then turns the chosen per-frame delta into a position
 * limited by the path mesh, the depth band and the level's edges. Touching an element's trigger,
 * or reaching a requested element, runs that element's script and remembers the trigger's bounds
 * so that leaving them notifies Popup. Position and facing are copied into MPlayer after every
 * update.
 */
using System;
using UnityEngine;

public class PlayerController : MonoBehaviour, IBodyBuilderController
{
	private enum State
	{
		Nil,
		AutoIdle,
		Stand,
		Walk,
		PathFind,
		PathWalk,
		Hidden
	}

	private const float MIN_REPATH_INTERVAL = 0.1f;

	private const float MIN_REPATH_DISTANCE = 1f;

	public string lanternPrefabName;

	public Sprite defaultHatSprite;

	public Collider objectTrigger;

	public const float debugSpeedBoost = 3f;

	private Puppet2D_GlobalControl m_puppet;

	private Collider m_collider;

	/// <summary>
	/// Element id of the last trigger whose script ran. While that script is still reported
	/// triggered, the same element will not run it again. The id clears once the player leaves the
	/// stored bounds.
	/// </summary>
	private string m_idLastScriptTrigger;

	private Vector3 m_posMinLastScriptTrigger;

	private Vector3 m_posMaxLastScriptTrigger;

	private State m_state;

	private Vector3 m_deltaPosWalk;

	private Vector3 m_posPathFindTarget;

	private Element m_elementPathFindTarget;

	/// <summary>
	/// World-clock time of the last accepted path target, used to drop near-duplicate requests.
	/// </summary>
	private double m_tPathFindTarget;

	private WolPath m_path;

	/// <summary>
	/// Distance walked along m_path, in the same z-scaled metric as m_path.length.
	/// </summary>
	private float m_gPathWalk;

	private Vector3 m_deltaPosPathWalk;

	/// <summary>
	/// Pending move request set by RequestMoveToElement or RequestMoveToPoint. It is consumed by
	/// FGetPathFindTarget, cleared on arrival by TryToSkipMoveRequest, or cancelled on entering or
	/// leaving AutoIdle.
	/// </summary>
	private bool m_fMoveRequested;

	private Vector3 m_posMoveRequested;

	private Element m_elementMoveRequested;

	public float verticalSpeedMultiplier = 2f;

	/// <summary>
	/// Footprint in x and z. Half of each is the margin kept from the level edges and from the
	/// depth limits.
	/// </summary>
	public Vector2 playerSize = new Vector2(33f, 10f);

	public static PlayerController instance
	{
		get;
		private set;
	}

	public BodyBuilderPlayer bodybuilder
	{
		get;
		private set;
	}

	private void Awake()
	{
		PlayerController.instance = this;
		m_puppet = GetComponentInChildren<Puppet2D_GlobalControl>();
		bodybuilder = GetComponentInChildren<BodyBuilderPlayer>();
		m_collider = GetComponent<Collider>();
	}

	private void Start()
	{
		if (bodybuilder != null)
		{
			bodybuilder.bodyctrlUser = this;
			bodybuilder.rootTransform = base.transform;
		}
		UpdateTilt();
	}

	/// <summary>
	/// Turns the player toward the farther level edge, which faces into the room.
	/// </summary>
	public void OnWaaLoaded(Waa waa)
	{
		UpdateTilt();
		if (waa != null)
		{
			float x = base.transform.position.x;
			if (x - waa.leftEdge < waa.rightEdge - x)
			{
				FaceRight();
			}
			else
			{
				FaceLeft();
			}
		}
	}

	private void UpdateTilt()
	{
		// Tilts the visual around x to the level's camera tilt, or 12 degrees with no level, and
		// negates the tilt when the puppet's flip is enacted.
		float degTilt = (!(Waa.instance != null)) ? 12f : Waa.instance.cameraTilt;
		Transform transform;
		if (m_puppet != null)
		{
			if (m_puppet.flipEnacted)
			{
				degTilt = 0f - degTilt;
			}
			transform = m_puppet.transform;
		}
		else
		{
			transform = base.transform;
		}
		Vector3 eulerAngles = transform.eulerAngles;
		eulerAngles.x = degTilt;
		transform.eulerAngles = eulerAngles;
	}

	private void OnDestroy()
	{
		PlayerController.instance = null;
	}

	private void Update()
	{
		if (ClockState.IsPaused(ClockState.Clock.World))
		{
			return;
		}
		// Hidden is toggled here from the level's hidePlayer flag. Leaving it goes to AutoIdle, so
		// the state machine then chooses the next state.
		if (Waa.instance != null && Waa.instance.hidePlayer)
		{
			SetState(State.Hidden);
		}
		else if (m_state == State.Hidden)
		{
			SetState(State.AutoIdle);
		}
	}

	public bool FWantsActive(BodyBuilder bb)
	{
		return true;
	}

	public void UpdateActive(BodyBuilder bb)
	{
		if (ClockState.IsPaused(ClockState.Clock.World))
		{
			// While paused, a triggered dialog forces AutoIdle, which also cancels any pending
			// move request.
			if (Dialog.instance.isTriggered)
			{
				SetState(State.AutoIdle);
			}
			return;
		}
		// Arrival is checked before transitions, so a request that is already satisfied does not
		// start a path find.
		switch (m_state)
		{
		case State.Stand:
		case State.Walk:
		case State.PathFind:
		case State.PathWalk:
		case State.Hidden:
			TryToSkipMoveRequest();
			break;
		}
		State state;
		// Applies transitions until a pass leaves the state unchanged, so a chain such as Nil to
		// AutoIdle to Stand to Walk settles within one frame. SetState side effects, including
		// running the path finder, happen inside this loop.
		do
		{
			state = m_state;
			switch (m_state)
			{
			case State.Nil:
				SetState(State.AutoIdle);
				break;
			case State.AutoIdle:
				if (!FShouldAutoIdle())
				{
					SetState(State.Stand);
				}
				break;
			case State.Stand:
				if (FShouldAutoIdle())
				{
					SetState(State.AutoIdle);
				}
				else if (FGetPathFindTarget())
				{
					SetState(State.PathFind);
				}
				else if (FGetWalkTarget())
				{
					SetState(State.Walk);
				}
				break;
			case State.Walk:
				if (FShouldAutoIdle())
				{
					SetState(State.AutoIdle);
				}
				else if (FGetPathFindTarget())
				{
					SetState(State.PathFind);
				}
				else if (!FGetWalkTarget())
				{
					SetState(State.Stand);
				}
				break;
			case State.PathFind:
				if (FShouldAutoIdle())
				{
					SetState(State.AutoIdle);
				}
				else if (FIsPathReady())
				{
					SetState(State.PathWalk);
				}
				else if (FIsPathFailed())
				{
					SetState(State.Stand);
				}
				break;
			// A new request restarts path finding, reaching the end of the path returns to Stand,
			// and a held movement key hands control to a keyboard walk.
			case State.PathWalk:
				if (FShouldAutoIdle())
				{
					SetState(State.AutoIdle);
				}
				else if (FGetPathFindTarget())
				{
					SetState(State.PathFind);
				}
				else if (!FGetPathWalkTarget())
				{
					SetState(State.Stand);
				}
				else if (FGetWalkTarget())
				{
					SetState(State.Walk);
				}
				break;
			}
		}
		while (state != m_state);
		Vector3 dPos = Vector3.zero;
		switch (m_state)
		{
		case State.Walk:
			dPos = m_deltaPosWalk;
			break;
		case State.PathWalk:
			dPos = m_deltaPosPathWalk;
			break;
		}
		// Flips the puppet toward the horizontal motion; zero x keeps the current facing.
		if (m_puppet != null)
		{
			if (dPos.x > 0f)
			{
				m_puppet.flip = false;
			}
			else if (dPos.x < 0f)
			{
				m_puppet.flip = true;
			}
		}
		Vector3 position = base.transform.position;
		// PathWalk follows a computed path and skips the mesh limit. Stand, Walk and PathFind are
		// limited by VecLimitZack.
		switch (m_state)
		{
		case State.Stand:
		case State.Walk:
		case State.PathFind:
			dPos = VecLimitZack(position, dPos);
			break;
		}
		Vector3 posNew = position + dPos;
		switch (m_state)
		{
		case State.Stand:
		case State.Walk:
		case State.PathFind:
		case State.PathWalk:
			// Keeps z within half the player depth of 0 and 384, which is 5 to 379 at the default
			// size of 10, and keeps x half the width inside a loaded level's edges. dPos is
			// recomputed afterwards so the walk animation reflects the clamped motion.
			if (posNew.z < playerSize.y * 0.5f)
			{
				posNew.z = playerSize.y * 0.5f;
			}
			else if (posNew.z > 384f - playerSize.y * 0.5f)
			{
				posNew.z = 384f - playerSize.y * 0.5f;
			}
			if (Waa.instance != null && Waa.instance.isLoaded)
			{
				if (posNew.x < Waa.instance.leftEdge + playerSize.x * 0.5f)
				{
					posNew.x = Waa.instance.leftEdge + playerSize.x * 0.5f;
				}
				else if (posNew.x > Waa.instance.rightEdge - playerSize.x * 0.5f)
				{
					posNew.x = Waa.instance.rightEdge - playerSize.x * 0.5f;
				}
			}
			dPos = posNew - position;
			break;
		}
		base.transform.position = posNew;
		// Motion under 0.1 units, that is a squared magnitude of 0.01, counts as standing for the
		// walk animation.
		if (dPos.sqrMagnitude > 0.01f)
		{
			bb.SetAnimatorBool("walk", true);
		}
		else
		{
			bb.SetAnimatorBool("walk", false);
		}
		if (m_state == State.Stand || m_state == State.Walk)
		{
			if (Controls.player.GetKeyDown(Key.Movement_Jump))
			{
				bb.SetAnimatorTrigger("jump");
			}
		}
		UpdateAlways(bb, posNew);
	}

	/// <summary>
	/// An inactive body is forced to AutoIdle but still tracks trigger exit and publishes its
	/// position.
	/// </summary>
	public void UpdateInactive(BodyBuilder bb)
	{
		SetState(State.AutoIdle);
		UpdateAlways(bb, base.transform.position);
	}

	private void UpdateAlways(BodyBuilder bb, Vector3 posNew)
	{
		// Clears the remembered trigger once the collider's xz bounds no longer overlap the stored
		// box, or, with no collider, once the position leaves it. This check is skipped in
		// AutoIdle.
		if (m_state != State.AutoIdle && m_idLastScriptTrigger != null)
		{
			if (m_collider != null)
			{
				Bounds bounds = m_collider.bounds;
				Vector3 min = bounds.min;
				Vector3 max = bounds.max;
				if (max.x < m_posMinLastScriptTrigger.x || max.z < m_posMinLastScriptTrigger.z || min.x > m_posMaxLastScriptTrigger.x || min.z > m_posMaxLastScriptTrigger.z)
				{
					m_idLastScriptTrigger = null;
					Popup.OnPlayerExitTrigger();
				}
			}
			else if (posNew.x < m_posMinLastScriptTrigger.x || posNew.z < m_posMinLastScriptTrigger.z || posNew.x > m_posMaxLastScriptTrigger.x || posNew.z > m_posMaxLastScriptTrigger.z)
			{
				m_idLastScriptTrigger = null;
				Popup.OnPlayerExitTrigger();
			}
		}
		UpdateDataPosition();
	}

	private void UpdateDataPosition()
	{
		Vector3 position = base.transform.position;
		MPlayer.instance.x = (int)position.x;
		// x is truncated to whole units and z is divided by 1.5 first, so z=10 is stored as 6.
		MPlayer.instance.z = (int)(position.z / 1.5f);
		MPlayer.instance.facingRight = facingRight;
	}

	/// <summary>
	/// Runs the old state's exit actions and then the new state's entry actions, and does nothing
	/// if the state is unchanged. Leaving Stand notifies Popup of movement, and leaving PathWalk
	/// drops the path.
	/// </summary>
	private void SetState(State state)
	{
		if (m_state == state)
		{
			return;
		}
		switch (m_state)
		{
		case State.AutoIdle:
			CancelMoveRequest();
			break;
		case State.Stand:
			Popup.OnPlayerMoved();
			break;
		case State.PathWalk:
			m_path = null;
			break;
		case State.Hidden:
			if (bodybuilder != null)
			{
				bodybuilder.gameObject.SetActive(true);
			}
			break;
		}
		m_state = state;
		switch (m_state)
		{
		case State.AutoIdle:
			CancelMoveRequest();
			break;
		// The path is computed synchronously on entry, so on the next loop pass PathFind goes to
		// PathWalk if a path was found and to Stand otherwise.
		case State.PathFind:
		{
			Vector3 target = m_posPathFindTarget;
			m_path = Pathing.instance.PathFind(base.transform.position, target, 2f);
			if (m_path != null)
			{
				// Length is summed with z scaled by playerSpeed / playerVerticalSpeed, which is
				// 0.5 at the default multiplier, so a 10-unit z step counts as 5.
				// FGetPathWalkTarget measures with the same metric.
				float gPath = 0f;
				Vector3 posPrev = m_path.points[0];
				for (int i = 1; i < m_path.points.Length; i++)
				{
					Vector3 posNext = m_path.points[i];
					Vector3 dPos = posNext - posPrev;
					dPos.z *= playerSpeed / playerVerticalSpeed;
					gPath += dPos.magnitude;
					posPrev = posNext;
				}
				m_path.length = gPath;
			}
			break;
		}
		case State.PathWalk:
			m_gPathWalk = 0f;
			break;
		case State.Hidden:
			if (bodybuilder != null)
			{
				bodybuilder.gameObject.SetActive(false);
			}
			break;
		}
	}

	private bool FShouldAutoIdle()
	{
		if (Waa.instance != null && Waa.instance.isLoadingOrGoingToLoad)
		{
			return true;
		}
		if (FadeState.isFading)
		{
			return true;
		}
		if (ClockState.IsPaused(ClockState.Clock.World))
		{
			return true;
		}
		if (!Controls.allowPlayerKeys)
		{
			return true;
		}
		return false;
	}

	public bool isAutoIdling => m_state == State.AutoIdle;

	private void CancelMoveRequest()
	{
		m_fMoveRequested = false;
		m_elementMoveRequested = null;
	}

	/// <summary>
	/// A point request within 1 unit in xz just clears the flag. An element request runs the
	/// element's trigger once the player's object trigger overlaps it, or, without an object
	/// trigger, once the position lies inside it.
	/// </summary>
	private void TryToSkipMoveRequest()
	{
		if (!m_fMoveRequested)
		{
			return;
		}
		if (m_elementMoveRequested == null)
		{
			Vector3 dPos = base.transform.position - m_posMoveRequested;
			dPos.y = 0f;
			if (dPos.magnitude < 1f)
			{
				m_fMoveRequested = false;
			}
			return;
		}
		Collider triggerCollider = m_elementMoveRequested.trigger;
		if (!(triggerCollider != null))
		{
			return;
		}
		if (objectTrigger != null)
		{
			if (!triggerCollider.bounds.Intersects(objectTrigger.bounds))
			{
				return;
			}
		}
		else if (!triggerCollider.bounds.Contains(base.transform.position))
		{
			return;
		}
		TryTriggerElement(m_elementMoveRequested, triggerCollider);
		m_fMoveRequested = false;
		m_elementMoveRequested = null;
	}

	/// <summary>
	/// Consumes the request. One within 1 unit of the current target and less than 0.1 world time
	/// after the last accepted one is ignored. The element moves to m_elementPathFindTarget so
	/// TryTriggerElement can recognise arrival.
	/// </summary>
	private bool FGetPathFindTarget()
	{
		if (!m_fMoveRequested)
		{
			return false;
		}
		m_fMoveRequested = false;
		Vector3 posMoveRequested = m_posMoveRequested;
		if ((posMoveRequested - m_posPathFindTarget).magnitude < 1f && ClockState.T(ClockState.Clock.World) - m_tPathFindTarget < 0.1f)
		{
			return false;
		}
		m_posPathFindTarget = posMoveRequested;
		m_elementPathFindTarget = m_elementMoveRequested;
		m_tPathFindTarget = ClockState.T(ClockState.Clock.World);
		m_elementMoveRequested = null;
		return true;
	}

	private bool FIsPathReady()
	{
		return m_path != null;
	}

	private bool FIsPathFailed()
	{
		return m_path == null;
	}

	public float speedBoost
	{
		get
		{
			return 1f;
		}
	}

	/// <summary>
	/// Falls back to 25 when there is no bodybuilder.
	/// </summary>
	private float playerSpeed => (!(bodybuilder != null)) ? 25f : bodybuilder.moveSpeed;

	private float playerVerticalSpeed => playerSpeed * verticalSpeedMultiplier;

	private float speed => playerSpeed;

	private float verticalSpeed => playerVerticalSpeed;

	/// <summary>
	/// Advances the distance by speed times frame time, capped at the path length, then walks the
	/// segments to the point that far along. For points (0,0,0), (10,0,0), (10,0,20) at multiplier
	/// 2 the length is 20, and distance 15 gives (10,0,10). Returns false once the end has been
	/// reached.
	/// </summary>
	private bool FGetPathWalkTarget()
	{
		if (m_path == null)
		{
			return false;
		}
		if (m_gPathWalk >= m_path.length - 0.000001f)
		{
			return false;
		}
		float gStep = speed * ClockState.Dt(ClockState.Clock.World);
		m_gPathWalk = Mathf.Min(m_gPathWalk + gStep, m_path.length);
		float gRemaining = m_gPathWalk;
		Vector3 posPrev = m_path.points[0];
		Vector3 target = m_path.points[m_path.points.Length - 1];
		for (int i = 1; i < m_path.points.Length; i++)
		{
			Vector3 posNext = m_path.points[i];
			Vector3 dPos = posNext - posPrev;
			Vector3 dPosScaled = dPos;
			dPosScaled.z *= playerSpeed / playerVerticalSpeed;
			float magnitude = dPosScaled.magnitude;
			if (gRemaining < magnitude)
			{
				target = posPrev + dPos * (gRemaining / magnitude);
				break;
			}
			gRemaining -= magnitude;
			posPrev = posNext;
		}
		// The delta is the whole offset from the current position to that point, with y zeroed,
		// not a fixed-speed step.
		Vector3 deltaPosPathWalk = target - base.transform.position;
		deltaPosPathWalk.y = 0f;
		m_deltaPosPathWalk = deltaPosPathWalk;
		return true;
	}

	private bool FGetWalkTarget()
	{
		// Opposite keys cancel but still count as pressed, which gives a zero delta in Walk.
		bool fKeyDown = false;
		Vector3 dPos = Vector3.zero;
		if (Controls.player.GetKey(Key.Movement_Up))
		{
			fKeyDown = true;
			dPos.z += 1f;
		}
		if (Controls.player.GetKey(Key.Movement_Down))
		{
			fKeyDown = true;
			dPos.z -= 1f;
		}
		if (Controls.player.GetKey(Key.Movement_Left))
		{
			fKeyDown = true;
			dPos.x -= 1f;
		}
		if (Controls.player.GetKey(Key.Movement_Right))
		{
			fKeyDown = true;
			dPos.x += 1f;
		}
		if (!fKeyDown)
		{
			return false;
		}
		// Normalizing happens before z is scaled, so at the default multiplier z moves twice as
		// fast as x.
		dPos = dPos.normalized;
		dPos.z *= verticalSpeedMultiplier;
		m_deltaPosWalk = dPos * speed * ClockState.Dt(ClockState.Clock.World);
		return true;
	}

	/// <summary>
	/// Probes the path mesh ten steps ahead and takes the offset PathMesh.PosLimit allows, clamped
	/// back to one frame's travel in the z-rescaled metric. Returns zero when the probe cannot
	/// move, including when dPos itself is zero.
	/// </summary>
	private Vector3 VecLimitZack(Vector3 pos, Vector3 dPos)
	{
		Vector3 dPosProbe = dPos * 10f;
		Vector3 dPosLimited = PathMesh.PosLimit(pos, dPosProbe) - pos;
		if (dPosLimited.magnitude < 0.0001f)
		{
			return Vector3.zero;
		}
		Vector3 dPosClamped = dPosLimited;
		dPosClamped.z /= verticalSpeedMultiplier;
		dPosClamped = Vector3.ClampMagnitude(dPosClamped, speed * ClockState.Dt(ClockState.Clock.World));
		dPosClamped.z *= verticalSpeedMultiplier;
		return dPosClamped;
	}

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.blue;
		Gizmos.DrawWireCube(base.transform.position, new Vector3(playerSize.x, 0f, playerSize.y));
	}

	public void RequestMoveToElement(Element element)
	{
		// The approach point is computed from the current position, and the element is kept so
		// arrival can trigger it.
		m_posMoveRequested = element.PosApproach(base.transform.position, Vector2.one);
		m_elementMoveRequested = element;
		m_fMoveRequested = true;
	}

	public void RequestMoveToPoint(Vector3 pos)
	{
		m_posMoveRequested = pos;
		m_fMoveRequested = true;
	}

	public void RequestFace(string strExpression, float dT)
	{
		if (bodybuilder != null)
		{
			bodybuilder.RequestFace(strExpression, dT);
		}
	}

	public void FaceLeft()
	{
		if (m_puppet != null)
		{
			m_puppet.flip = true;
			UpdateDataPosition();
		}
	}

	public void FaceRight()
	{
		if (m_puppet != null)
		{
			m_puppet.flip = false;
			UpdateDataPosition();
		}
	}

	public bool facingRight
	{
		get
		{
			if (m_puppet != null)
			{
				return !m_puppet.flip;
			}
			// Without a puppet, facing comes from the sign of the x scale.
			return base.transform.localScale.x > 0f;
		}
	}

	private void OnTriggerEnter(Collider coll)
	{
		// Ignores triggers while auto-idling, loading or fading, and reacts only to trigger
		// colliders on or under an Element.
		if (m_state == State.AutoIdle)
		{
			return;
		}
		if (Waa.instance.isLoadingOrGoingToLoad)
		{
			return;
		}
		if (FadeState.isFading)
		{
			return;
		}
		if (!coll.isTrigger)
		{
			return;
		}
		Element componentInParent = coll.GetComponentInParent<Element>();
		if (componentInParent == null)
		{
			return;
		}
		TryTriggerElement(componentInParent, coll);
	}

	private void TryTriggerElement(Element e, Collider coll)
	{
		if (m_state == State.AutoIdle)
		{
			return;
		}
		string script = e.script;
		if (string.IsNullOrEmpty(script))
		{
			return;
		}
		// The same element does not restart its script while Popup or Dialog still reports that
		// script triggered.
		if (e.element.id == m_idLastScriptTrigger && (Popup.FIsScriptTriggered(script) || Dialog.FIsScriptTriggered(script)))
		{
			return;
		}
		ScriptContext scriptContext = new ScriptContext(script, MPlayer.instance, Waa.instance.waa, e.element, true);
		// A script that fails to build is exited immediately.
		if (scriptContext.isError)
		{
			scriptContext.ForceExitScript();
			return;
		}
		bool fPopup = scriptContext.type == ScriptType.Popup;
		if (fPopup && Dialog.instance.isTriggered)
		{
			return;
		}
		// During a path walk, only the target element may start a non-popup script, and doing so
		// stops the walk. Popups from elements passed along the way still show, and the target's
		// popup also stops the walk.
		if (m_state == State.PathWalk)
		{
			if (!fPopup)
			{
				if (e != m_elementPathFindTarget)
				{
					scriptContext.ForceExitScript();
					return;
				}
				SetState(State.Stand);
			}
			else if (e == m_elementPathFindTarget)
			{
				SetState(State.Stand);
			}
		}
		// Anchors the popup 150 units above the trigger's bottom, at its center x and near z. The
		// trigger's bounds are stored for the exit test in UpdateAlways before the script runs.
		Bounds bounds = coll.bounds;
		Vector3 min = bounds.min;
		Popup.PrimePopup(new Vector3(bounds.center.x, min.y + 150f, min.z), coll, false);
		m_idLastScriptTrigger = e.element.id;
		m_posMinLastScriptTrigger = bounds.min;
		m_posMaxLastScriptTrigger = bounds.max;
		scriptContext.Run();
	}
}
