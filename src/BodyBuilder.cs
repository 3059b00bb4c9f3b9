using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives the puppet of an actor, an element or the player. It dresses the puppet from data and
/// from script (part sprites, props, decals, particle emitters, ambient sounds), keeps the
/// animator parameters, and runs move, teleport and reset requests on rootTransform in order.
/// A queued move reports its ScriptQueue id: the start event when asked, the end event when it
/// arrives. Each frame the controllers are asked FWantsActive and updated active or inactive.
/// </summary>
public class BodyBuilder : MonoBehaviour {
	const string ANIM_WALK = "walk";
	const float DEFAULT_MOVE_SPEED = 256f;

	public Transform headTransform;
	public float moveSpeed = DEFAULT_MOVE_SPEED;	// world units a second for moves without a speed of their own
	public bool keepDefaultSprites;

	public Transform rootTransform { get; set; }	// what moves; this transform when unset
	public IBodyBuilderController bodyctrlScript { get; set; }
	public IBodyBuilderController bodyctrlUser { get; set; }
	public float xCenter { get; set; }	// x of the visual's center relative to the root

	enum Kind { Move, Teleport, Reset }

	class Request {
		public Kind kind;
		public Vector3 pos;
		public float sv;
		public string anim;
		public string id;	// ScriptQueue event name, or null when not queued
	}

	Queue<Request> m_queueReq = new Queue<Request>();
	Animator m_animator;
	Dictionary<string, bool> m_mpStrBool = new Dictionary<string, bool>();
	Dictionary<string, int> m_mpStrInt = new Dictionary<string, int>();
	Dictionary<string, List<GameObject>> m_mpStrAryGobj = new Dictionary<string, List<GameObject>>();	// props, decals and emitters share keys
	string m_strAnimQueue;

	Transform xfmRoot { get { return rootTransform != null ? rootTransform : transform; } }
	Vector3 posCenter { get { return xfmRoot.position + Vector3.right * xCenter; } }

	protected virtual void Awake() {
		m_animator = GetComponentInChildren<Animator>();
	}

	// The animator forgets its parameters when its object is switched off, so they are put back.
	void OnEnable() {
		ApplyAnimatorParameters();
	}

	void OnDestroy() {
		CancelRequests();
	}

	protected virtual void Update() {
		bool fBusy = FRunRequests(ClockState.Dt(ClockState.Clock.World));
		Tick(bodyctrlUser, fBusy);
		if (bodyctrlScript != bodyctrlUser) {
			Tick(bodyctrlScript, fBusy);
		}
	}

	void Tick(IBodyBuilderController ctrl, bool fBusy) {
		if (ctrl == null || (ctrl is Object obj && obj == null)) {
			return;
		}
		if (ctrl.FWantsActive(this) && !fBusy) {
			ctrl.UpdateActive(this);
		} else {
			ctrl.UpdateInactive(this);
		}
	}

#region requests

	public void MoveTo(Vector3 pos, float sv, string strAnim, string strQueueName) {
		// The start event must be raised while the queued command runs, so it is raised here.
		if (strQueueName != null) {
			ScriptQueue.HandleStartEvent(strQueueName);
		}
		AddRequest(new Request { kind = Kind.Move, pos = pos, sv = sv, anim = strAnim, id = strQueueName }, strQueueName != null);
	}

	public void TeleportTo(Vector3 pos, bool fIsQueued) {
		AddRequest(new Request { kind = Kind.Teleport, pos = pos }, fIsQueued);
	}

	public void ResetAnimationState(bool fIsQueued) {
		AddRequest(new Request { kind = Kind.Reset }, fIsQueued);
	}

	// A queued request waits for the ones before it; any other replaces them and starts now.
	void AddRequest(Request req, bool fIsQueued) {
		if (!fIsQueued) {
			CancelRequests();
		}
		m_queueReq.Enqueue(req);
		if (!fIsQueued) {
			FRunRequests(0);
		}
	}

	// Runs requests in order until one is still under way; true while one is.
	bool FRunRequests(float dT) {
		while (m_queueReq.Count > 0) {
			Request req = m_queueReq.Peek();
			if (!FRunRequest(req, ref dT)) {
				return true;
			}
			m_queueReq.Dequeue();
			EndRequest(req);
		}
		return false;
	}

	bool FRunRequest(Request req, ref float dT) {
		Transform xfm = xfmRoot;
		switch (req.kind) {
		case Kind.Teleport:
			xfm.position = req.pos;
			return true;
		case Kind.Reset:
			ResetAnimation();
			return true;
		}
		Vector3 dPos = req.pos - xfm.position;
		float s = dPos.magnitude;
		float sStep = (req.sv > 0 ? req.sv : moveSpeed) * dT;
		// One step a frame: a move that arrives uses up the frame, so the next one starts later.
		dT = 0;
		if (sStep < s) {
			xfm.position += dPos * (sStep / s);
			SetAnimatorBool(req.anim ?? ANIM_WALK, true);
			return false;
		}
		xfm.position = req.pos;
		return true;
	}

	void EndRequest(Request req) {
		if (req.kind == Kind.Move) {
			SetAnimatorBool(req.anim ?? ANIM_WALK, false);
		}
		if (req.id != null) {
			ScriptQueue.HandleEndEvent(req.id);
		}
	}

	// Dropped requests still end, so no script queue waits on them forever.
	void CancelRequests() {
		while (m_queueReq.Count > 0) {
			EndRequest(m_queueReq.Dequeue());
		}
	}

#endregion

#region animator

	public void SetAnimatorBool(string strName, bool f) {
		m_mpStrBool[strName] = f;
		if (m_animator != null) {
			m_animator.SetBool(strName, f);
		}
	}

	public bool FAnimatorBool(string strName) {
		bool f;
		return m_mpStrBool.TryGetValue(strName, out f) && f;
	}

	public void SetAnimatorInt(string strName, int n) {
		m_mpStrInt[strName] = n;
		if (m_animator != null) {
			m_animator.SetInteger(strName, n);
		}
	}

	public void SetAnimatorTrigger(string strName) {
		if (m_animator != null) {
			m_animator.SetTrigger(strName);
		}
	}

	void ApplyAnimatorParameters() {
		if (m_animator == null) {
			return;
		}
		foreach (KeyValuePair<string, bool> kv in m_mpStrBool) {
			m_animator.SetBool(kv.Key, kv.Value);
		}
		foreach (KeyValuePair<string, int> kv in m_mpStrInt) {
			m_animator.SetInteger(kv.Key, kv.Value);
		}
	}

	// Back to the animator's default state, with the kept parameters: an animator that is
	// switched off and on again starts over.
	void ResetAnimation() {
		if (m_animator != null) {
			m_animator.enabled = false;
			m_animator.enabled = true;
			ApplyAnimatorParameters();
		}
	}

	/// <summary>
	/// A snap jumps straight to the animation's state; otherwise it is triggered. A queued
	/// animation's id is ended at its next animation marker.
	/// </summary>
	public bool FTryTriggerAnimation(string strAnim, string strQueueUid, bool fSnap) {
		if (m_animator == null || string.IsNullOrEmpty(strAnim)) {
			return false;
		}
		if (fSnap) {
			m_animator.Play(strAnim);
		} else {
			m_animator.SetTrigger(strAnim);
		}
		OnAnimationMarker();
		m_strAnimQueue = strQueueUid;
		return true;
	}

	// No animation means the default idle.
	public bool FTryIdle(string strAnim) {
		if (m_animator == null) {
			return false;
		}
		if (string.IsNullOrEmpty(strAnim)) {
			ResetAnimation();
		} else {
			m_animator.Play(strAnim);
		}
		return true;
	}

	public void OnAnimationMarker() {
		if (m_strAnimQueue != null) {
			ScriptQueue.HandleEndEvent(m_strAnimQueue);
			m_strAnimQueue = null;
		}
	}

#endregion

#region look

	/// <summary>
	/// Like PortraitBuilder: each sprite part below this object whose name is a data key (an
	/// actor's "hat", say) takes that sprite; then the move speed and alpha.
	/// </summary>
	public void ConfigureFromData(MData data) {
		if (data == null) {
			return;
		}
		foreach (SpriteRenderer sr in GetComponentsInChildren<SpriteRenderer>(true)) {
			string strSprite = sr.transform == transform ? null : data.GetString(sr.gameObject.name, null, false);
			if (strSprite != null) {
				SetPartSprite(sr, strSprite, 1, false);
			}
		}
		moveSpeed = data.GetFloat(Actor.KEY_MOVE_SPEED, moveSpeed, false);
		SetAlpha(data.GetFloat("alpha", 1, false));
	}

	public void SetAlpha(float uAlpha) {
		gameObject.SetAlpha(uAlpha);
	}

	// The part's own transform; null or empty names this object.
	public Transform XfmFromPart(string strPart) {
		return transform.FindDescendant(strPart);
	}

	public void ReplaceBodyPartWithSprite(string strPart, string strSprite) {
		SetPartSprite(SrFromPart(strPart), strSprite, 1, false);
	}

	// No item takes the part's sprite away.
	public void ReplaceBodyPartWithItem(string strBodyPart, MItem item) {
		if (item == null) {
			SetPartSprite(SrFromPart(strBodyPart), null, 1, false);
		} else {
			SetPartSprite(SrFromPart(strBodyPart), item.GetString("sprite", null, false), item.GetFloat("alpha", 1, false), item.GetBool("elvibrato", false, false));
		}
	}

	SpriteRenderer SrFromPart(string strPart) {
		Transform xfm = XfmFromPart(strPart);
		if (xfm == null) {
			MEvalContext.LogErrorStatic("BodyBuilder [" + name + "] has no part [" + strPart + "].");
			return null;
		}
		return xfm.GetComponent<SpriteRenderer>();
	}

	void SetPartSprite(SpriteRenderer sr, string strSprite, float uAlpha, bool fElvibrato) {
		if (sr == null) {
			return;
		}
		sr.sprite = string.IsNullOrEmpty(strSprite) ? null : SpriteLoader.SpriteLoadPart(strSprite);
		sr.color = sr.color.WithAlpha(uAlpha);
		if (fElvibrato && WestOfLoathing.instance != null && WestOfLoathing.instance.elVibratoMaterial != null) {
			sr.material = WestOfLoathing.instance.elVibratoMaterial;
		}
	}

	// A prop is "prefab[,part][,x[,y[,z]]]": the prefab goes on the part at that offset.
	public void AddProp(string strKey, string strProp) {
		string[] aStr = strProp.Split(MData.COMMA_DELIMITER);
		GameObject prefab = PrefabLoader.Load<GameObject>("prefabs/" + aStr[0].Trim());
		if (prefab == null) {
			MEvalContext.LogErrorStatic("BodyBuilder [" + name + "] can't find prop [" + aStr[0] + "] for [" + strKey + "].");
			return;
		}
		Attach(strKey, Instantiate(prefab), aStr);
	}

	// A decal is "sprite[,part][,x[,y[,z]]]".
	public void AddDecal(string strKey, string strDecal) {
		string[] aStr = strDecal.Split(MData.COMMA_DELIMITER);
		GameObject gobj = new GameObject(aStr[0].Trim(), typeof(SpriteRenderer));
		gobj.GetComponent<SpriteRenderer>().sprite = SpriteLoader.SpriteCenteredForName(aStr[0].Trim());
		Attach(strKey, gobj, aStr);
	}

	// An emitter is "emitter[,part][,x[,y[,z]]]", built the way Projectile builds its emitters.
	public void AddParticleEmitter(string strKey, string strEmitter, bool fUnspawnOnUntrigger) {
		string[] aStr = strEmitter.Split(MData.COMMA_DELIMITER);
		string strName = aStr[0].Trim();
		MParticleSystem psys = ModelManager.GetPsys(strName);
		if (psys == null) {
			MEvalContext.LogErrorStatic("Can't find particle emitter [" + strName + "] for [" + strKey + "].");
			return;
		}
		GameObject gobj;
		if (psys.isBeam) {
			gobj = new GameObject(strName, typeof(BeamEmitter2), typeof(DepthSortingElement));
			BeamEmitter2 beam = gobj.GetComponent<BeamEmitter2>();
			beam.Init(psys);
			beam.unspawnOnUntrigger |= fUnspawnOnUntrigger;
		} else {
			gobj = new GameObject(strName, typeof(SpriteParticle), typeof(DepthSortingElement));
			SpriteParticle spart = gobj.GetComponent<SpriteParticle>();
			spart.Init(psys);
			spart.unspawnOnUntrigger |= fUnspawnOnUntrigger;
		}
		gobj.GetComponent<DepthSortingElement>().depthGroup = DepthSortingElement.DepthGroup.Elements;
		Attach(strKey, gobj, aStr);
	}

	void Attach(string strKey, GameObject gobj, string[] aStr) {
		Transform xfmPart = XfmFromPart(PartAndOffset(aStr, out Vector3 dPos));
		gobj.transform.SetParent(xfmPart != null ? xfmPart : transform, false);
		gobj.transform.localPosition = dPos;
		List<GameObject> aryGobj;
		if (!m_mpStrAryGobj.TryGetValue(strKey, out aryGobj)) {
			m_mpStrAryGobj[strKey] = aryGobj = new List<GameObject>();
		}
		aryGobj.Add(gobj);
	}

	// From index 1: an optional part name, then up to three integer offsets (as Element reads them).
	static string PartAndOffset(string[] aStr, out Vector3 dPos) {
		float[] aN = new float[3];
		string strPart = null;
		int iCoord = 1;
		for (int i = 1; i < aStr.Length && i - iCoord < 3; i++) {
			int n;
			if (int.TryParse(aStr[i].Trim(), out n)) {
				aN[i - iCoord] = n;
			} else if (i == 1) {
				strPart = aStr[i].Trim();
				iCoord++;
			} else {
				MEvalContext.LogErrorStatic("[" + string.Join(",", aStr) + "] expects an integer in parameter " + (i + 1) + ".");
				break;
			}
		}
		dPos = new Vector3(aN[0], aN[1], aN[2]);
		return strPart;
	}

	// Takes off everything added under the key, on all parts.
	public void RemoveProp(string strKey) {
		List<GameObject> aryGobj;
		if (!m_mpStrAryGobj.TryGetValue(strKey, out aryGobj)) {
			return;
		}
		foreach (GameObject gobj in aryGobj) {
			if (gobj != null) {
				Destroy(gobj);
			}
		}
		m_mpStrAryGobj.Remove(strKey);
	}

	// A looping ambient sound at posCenter (world), heard within sDist; it goes when this does.
	public void AddSound(string strName, Vector3 posCenter, float sDist, float uVolume) {
		AudioSource asrc = SoundPlayer.instance.AsrcGetPositional(strName, sDist);
		if (asrc == null) {
			return;
		}
		asrc.transform.SetParent(transform, false);
		asrc.transform.position = posCenter;
		asrc.loop = true;
		asrc.volume = uVolume;
		asrc.Play();
	}

#endregion

#region projectiles

	// From the part at the offset in its space, or from the body's center.
	public Vector3 PosProjectileSource(string strPart, Vector3 dPos) {
		Transform xfm = string.IsNullOrEmpty(strPart) ? null : XfmFromPart(strPart);
		return xfm != null ? xfm.TransformPoint(dPos) : posCenter + dPos;
	}

	public Vector3 PosProjectileTarget() {
		return headTransform != null ? headTransform.position : posCenter;
	}

#endregion
}
