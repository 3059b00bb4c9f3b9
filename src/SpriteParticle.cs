/*
 * Runs a pooled 2D sprite particle emitter. Trigger, TriggerTimed and Burst arm spawning, and
 * LateUpdate does all the work. Each frame it sizes the Part pool to maxParticles and turns the
 * spawn accumulator into new particles in expired slots. It then applies drag, acceleration and
 * spin to live particles, and writes faded colour, position and rotation to each slot's child
 * SpriteRenderer. Slot GameObjects are created lazily and reused. The whole pool is destroyed when
 * the emitter is idle or has no sprites.
 */
using System;
using UnityEngine;

public class SpriteParticle : MonoBehaviour
{
	#region Private Structures and Constants

	/// <summary>
	/// Hard cap applied in Init, however large lifetime*rate or burstCount is.
	/// </summary>
	private const int MAX_MAX_PARTICLES = 200;
	/// <summary>
	/// Scales the quadratic drag step: with drag 0.1 and dT 1/60 each frame removes 27*0.1/60*|v| =
	/// 0.045*|v| of the velocity, so 4.5% at speed 1 and 45% at speed 10.
	/// </summary>
	private const float DRAG_RHO = 27.0f;

	/// <summary>
	/// One pool slot; a slot counts as free whenever t1 is below the current world time.
	/// </summary>
	private struct Part
	{
		public static Part None;

		public Vector3 pos;					// position
		public Vector2 v;					// velocity
		public float rad;					// radians, measuered w.r.t. north
		public float w;						// angular velocity
		public double t0;					// creation time
		public double t1;					// expiration time
	    public int iSpr0;					// starting sprite index
	    public GameObject gobj;				// game object of particle, if any
		public Transform xfm;				// xform of particle, or None
		public SpriteRenderer sprend;		// sprite renderer of particle, or None

		static Part()
		{
			None.pos = Vector3.zero;
		    None.v = Vector2.zero;
			None.rad = 0.0f;
			None.w = 0.0f;
			// Negative infinity makes t1 < tZt true for any clock value, so a fresh slot is free
			// on the first LateUpdate.
			None.t0 = Double.NegativeInfinity;
			None.t1 = Double.NegativeInfinity;
		    None.iSpr0 = 0;
		    None.gobj = null;
			None.xfm = null;
			None.sprend = null;
		}
	}
	#endregion // Private Structures and Constants

	#region Public Consts and Readonlys

	/// <summary>
	/// When set, the start angle is the direction from the spawn box centre to the spawn point
	/// instead of a draw from startAngleRange.
	/// </summary>
	public bool angleFromLocalPosition = false;
	public bool orientationFromStartAngle = false;
	public bool orientationFromVelocity = false;
	public float drag = 0.0f;
	/// <summary>
	/// When set, positions stay in this transform's local space and go to
	/// localPosition/localEulerAngles; otherwise they are world-space values.
	/// </summary>
	public bool simulateLocal = false;
	public bool unspawnOnUntrigger = false;
	/// <summary>
	/// preloadOnTriggerCount takes precedence over this flag when it is positive.
	/// </summary>
	public bool preloadOnTrigger = false;
    public int preloadOnTriggerCount = 0;
	public Renderer depthReference = null;
    public Sprite[] sprites = null;
    public string[] spriteNames = null;
    /// <summary>
    /// With burstTime &lt;= 0 a burst queues burstCount spawns at once; otherwise they are spread
    /// evenly over burstTime.
    /// </summary>
    public bool isBurst = false;
	public int burstCount = 0;
	public float burstTime = 0.0f;
    #endregion // Public Consts and Readonlys

    #region Public and Protected Members
	
	// Don't set these directly; init from MParticleSystem
	public int maxParticles = 25;
	/// <summary>
	/// Spawns per second; a fresh rate is drawn on the first trigger and again after every spawn.
	/// </summary>
	public Vector2 spawnRateRange = Vector2.one * 5.0f;
	public Vector2 lifetimeRange = Vector2.one;
	public float fadeInTime = 0.25f;
	public float fadeOutTime = 0.25f;
	public Vector3 spawnBoxMin = Vector2.one * -0.5f;
	public Vector3 spawnBoxMax = Vector2.one * 0.5f;
	/// <summary>
	/// Both components negative selects the spawnBox; otherwise spawn distance is drawn between x
	/// and y around the origin.
	/// </summary>
	public Vector2 spawnRadius = -Vector2.one;
    /// <summary>
    /// Degrees, turned into velocity via cos/sin, so 0 moves along +x and 90 along +y.
    /// </summary>
    public Vector2 startAngleRange = Vector2.up * 360.0f;
	public Vector2 startSpeedRange = Vector2.zero;
	public Vector2 orientationRange = Vector3.zero;
    public Vector2 startSpinRange = Vector3.zero;
	public Vector2 acceleration = Vector2.zero;
	public Color color = Color.white;
	public bool triggerOnSpawn = true;
	public float triggerOnSpawnTimeout = -1.0f;				// negative value means "trigger forever"
	public float groundY = -1000.0f;                        // if below this, start fading
	/// <summary>
	/// Frames per second of sprite animation; values near or below zero keep each particle on its
	/// starting sprite.
	/// </summary>
	public float spriteAnimationFrameRate = -1.0f;
    /// <summary>
    /// Starting sprites are picked among every firstFrameStride-th index: 8 sprites with stride 4
    /// start at 0 or 4.
    /// </summary>
    public int firstFrameStride = 1;

	public bool isRunning
	{
		// m_cPart is the live count from the last LateUpdate, so this stays true while old
		// particles finish after untriggering.
		get { return m_fTriggered || m_cPart > 0; }
	}

	/// <summary>
	/// Burst emitters are redirected to Burst. Otherwise the emitter is armed with no deadline.
	/// Preloading happens only on the transition from untriggered. With preloadOnTriggerCount 10
	/// the next LateUpdate spawns up to 10 particles, one per free slot.
	/// </summary>
	public void Trigger()
	{
        if (isBurst)
        {
            Burst();
            return;
        }

        if (!m_fTriggered)
        {
            if (preloadOnTriggerCount > 0)
                m_gSpawnAccum = preloadOnTriggerCount;
            else if (preloadOnTrigger)
                m_gSpawnAccum = spawnRateRange.Midpoint() * lifetimeRange.Midpoint();
            m_dGSpawn = spawnRateRange.Rand();
        }
		m_fTriggered = true;
		m_fWasTriggered = true;
	    // Clears any pending TriggerTimed deadline, so the emitter runs until Untrigger.
	    m_tUntrigger = -1.0;
	    m_vInherit = Vector2.zero;
	}

	public void TriggerTimed(float dT)
	{
        TriggerTimed(dT, Vector2.zero);
	}

    public void TriggerTimed(float dT, Vector2 vInherit)
    {
        if (!m_fTriggered)
        {
            if (preloadOnTriggerCount > 0)
                m_gSpawnAccum = preloadOnTriggerCount;
            else if (preloadOnTrigger)
                m_gSpawnAccum = spawnRateRange.Midpoint() * lifetimeRange.Midpoint();
            m_dGSpawn = spawnRateRange.Rand();
        }
        m_fTriggered = true;
        m_fWasTriggered = true;
        // The deadline only moves later. With a pending deadline of 12, a call at t=10 with dT=1
        // gives 11 and keeps 12.
        double tZt = ClockState.T(ClockState.Clock.World) + dT;
        if (m_tUntrigger < tZt)
            m_tUntrigger = tZt;
        // Added to the velocity of every particle spawned until the next trigger call replaces it.
        m_vInherit = vInherit;
    }

    public void Burst()
	{
        // Forces burst mode so LateUpdate uses burst accumulation and the post-pass deadline
        // check.
        isBurst = true;
        m_gSpawnAccum = burstTime <= 0 ? burstCount : 0;
        m_fTriggered = true;
        m_fWasTriggered = true;
        // LateUpdate tests this deadline after its spawn pass for bursts, so the final frame still
        // spawns.
        m_tUntrigger = ClockState.T(ClockState.Clock.World) + burstTime;
        m_vInherit = Vector2.zero;
    }

	/// <summary>
	/// Only stops new spawns; live particles run out their lifetimes.
	/// </summary>
	public void Untrigger()
	{
		m_fTriggered = false;
	    m_tUntrigger = -1.0;
    }

	/// <summary>
	/// Copies settings from mpsys, using each current field value as the default, then sizes the
	/// pool.
	/// </summary>
	public void Init(MParticleSystem mpsys, MWaa.MElement element = null)
	{
		spawnRateRange = mpsys.GetVector2("spawnRate", spawnRateRange).Sort();
		lifetimeRange = mpsys.GetVector2("lifetime", lifetimeRange).Sort();
		fadeInTime = mpsys.GetFloat("fadeInTime", fadeInTime);
		fadeOutTime = mpsys.GetFloat("fadeOutTime", fadeOutTime);
		spawnBoxMin = mpsys.SpawnBoxMin(spawnBoxMin);
		spawnBoxMax = mpsys.SpawnBoxMax(spawnBoxMax);
		spawnRadius = mpsys.spawnRadius;
		startAngleRange = mpsys.StartAngleRange(startAngleRange);
		startSpeedRange = mpsys.StartSpeedRange(startSpeedRange);
		angleFromLocalPosition = mpsys.GetBool("angleFromLocalPosition", angleFromLocalPosition);
		orientationFromStartAngle = mpsys.GetBool("orientationFromStartAngle", orientationFromStartAngle);
		orientationFromVelocity = mpsys.orientationFromVelocity;
		orientationRange = mpsys.OrientationRange(orientationRange);
        startSpinRange = mpsys.StartSpinRange(startSpinRange);
		acceleration = mpsys.Acceleration(acceleration);
		drag = mpsys.GetFloat("drag", drag);
		// Unlike its neighbours, the default here is false rather than the current field value.
		simulateLocal = mpsys.GetBool("local", false);
		color = mpsys.Tint(color);
		triggerOnSpawn = mpsys.GetBool("triggerOnSpawn", triggerOnSpawn);
		triggerOnSpawnTimeout = mpsys.GetFloat("triggerOnSpawnTimeout", triggerOnSpawnTimeout);
		unspawnOnUntrigger = mpsys.GetBool("unspawnOnUntrigger", unspawnOnUntrigger);
        preloadOnTriggerCount = mpsys.GetInt("preloadOnTrigger", preloadOnTriggerCount);
        groundY = mpsys.GetFloat("groundY", groundY);
		// Start resolves these names only when sprites is empty.
		spriteNames = mpsys.GetArray("spriteNames").ToArray();
        spriteAnimationFrameRate = mpsys.GetFloat("framerate", -1.0f);
        firstFrameStride = mpsys.GetInt("firstFrameStride", 1);
		isBurst = mpsys.isBurst;
		burstCount = mpsys.burstCount;
		burstTime = mpsys.burstTime;

	    int max;
	    if (isBurst)
	    {
	        max = burstCount;
	    }
	    else
	    {
            // One more than the longest lifetime times the highest rate, rounded up: lifetime 2
            // and rate 5.5 give 1 + 11 = 12 slots.
            max = 1 + Mathf.CeilToInt(lifetimeRange.y * spawnRateRange.y);
        }
        if (max > MAX_MAX_PARTICLES)
			max = MAX_MAX_PARTICLES;
		maxParticles = max;
	}

	#endregion // Public and Protected Members

	#region Private Members

	/// <summary>
	/// Null while idle; otherwise its length is maxParticles.
	/// </summary>
	private Part[] m_aPart;
	private int m_cPart = 0;
	private float m_dGSpawn = 0;
	/// <summary>
	/// Pending spawns. Each free slot consumes one whole unit, and only the fraction carries to the
	/// next frame.
	/// </summary>
	private float m_gSpawnAccum = 0;
	private bool m_fTriggered = false;
	/// <summary>
	/// Lets Start skip its auto-trigger when something triggered first, and gates
	/// unspawnOnUntrigger.
	/// </summary>
	private bool m_fWasTriggered = false;
	/// <summary>
	/// Negative means no deadline.
	/// </summary>
	private double m_tUntrigger = -1.0;
	private Vector2 m_vInherit = Vector3.zero;

	/// <summary>
	/// Fills sprites from spriteNames through SpriteLoader, then auto-triggers, timed when
	/// triggerOnSpawnTimeout is non-negative.
	/// </summary>
	private void Start()
	{
	    if (sprites == null || sprites.Length == 0)
	    {
	        if (!(spriteNames == null || spriteNames.Length == 0))
	        {
	            sprites = new Sprite[spriteNames.Length];
	            for (int i = 0; i < spriteNames.Length; i++)
	            {
	                sprites[i] = SpriteLoader.SpriteParticleForName(spriteNames[i]);
	            }
	        }
	    }
        
        if (triggerOnSpawn && !m_fWasTriggered)
        {
			if (triggerOnSpawnTimeout >= 0.0f)
				TriggerTimed(triggerOnSpawnTimeout);
			else
				Trigger();
        }
	}

	private void LateUpdate()
	{
        // Clearing the pool here drops the array and destroys the particle objects already
        // created as children of this transform.
        if (!isRunning || maxParticles <= 0 || sprites == null || sprites.Length == 0)
		{
			if (m_aPart != null)
			{
				for (int i = 0; i < m_aPart.Length; i++)
				{
					if (m_aPart[i].gobj != null)
						Destroy(m_aPart[i].gobj);
				}
			}
			m_aPart = null;
			m_cPart = 0;
			return;
		}

		#region Maintain array size

		// Existing slots are copied over, and any added slots start as Part.None.
		if (m_aPart == null || maxParticles != m_aPart.Length)
		{
			int cPartTmp = m_aPart == null ? 0 : m_aPart.Length;
			Part[] aPartTmp = new Part[maxParticles];
			if (cPartTmp > 0)
				Array.Copy(m_aPart, aPartTmp, Mathf.Min(maxParticles, cPartTmp));
			m_aPart = aPartTmp;
			if (cPartTmp < maxParticles)
			{
				var ptNone = Part.None;
				for (int i = cPartTmp; i < maxParticles; i++)
					m_aPart[i] = ptNone;
			}
		}

		#endregion // Maintain array size

		#region Gather information for update pass

		// Recounted from scratch below.
		m_cPart = 0;
		double tZt = ClockState.T(ClockState.Clock.World);
		float dT = ClockState.Dt(ClockState.Clock.World);
	    // Non-burst emitters stop before spawning, so nothing spawns at or after the deadline.
	    if (!isBurst && m_tUntrigger >= 0.0 && tZt >= m_tUntrigger)
	        m_fTriggered = false;
	    // With a SelfDepthSorter on depthReference, particle sorters share its parent and sit one
	    // order beyond its offset.
	    int nDepthOffset = 1;
		Renderer rendRef;
		if (depthReference == null)
		{
			rendRef = null;
			nDepthOffset = 1;
		}
		else
		{
			SelfDepthSorter sds = depthReference.GetComponent<SelfDepthSorter>();
			if (sds != null)
			{
				rendRef = sds.parent;
				nDepthOffset = 1 + sds.orderOffset;
			}
			else
			{
				rendRef = depthReference;
			}
		}

		if (isBurst)
		{
		    if (burstTime > 0.0f)
		    {
		        // Spreads the burst over time: burstCount 20, burstTime 0.5 and dT 0.02 add 0.8
		        // spawns per frame.
		        m_gSpawnAccum += burstCount * dT / burstTime;
		    }
		}
		else
		{
		    m_gSpawnAccum += m_dGSpawn * dT;
        }
        Vector2 vAccel = acceleration * dT;
		Vector3 vUpWorld = Vector3.up;
		if (!simulateLocal)
		{
			// Two cross products give world up with its component along transform.forward removed
			// (not normalised), so vertical motion stays in the emitter's plane.
			Vector3 vX = Vector3.Cross(vUpWorld, transform.forward);
			vUpWorld = Vector3.Cross(transform.forward, vX);
		}
		for (int i = 0; i < m_aPart.Length; i++)
		{
			var pt = m_aPart[i];
			// Expired slots are deactivated every frame, including ones already inactive.
			if (pt.t1 < tZt)
			{
				if (pt.xfm != null)
				    pt.xfm.gameObject.SetActive(false);
            }

            // Spawn new particles, or if we're not spawning new particles, simulate the old ones
            //
            if (pt.t1 < tZt)
			{
				// At most one spawn per free slot per frame. The accumulator is spent even while
				// untriggered, so no backlog builds up.
				if (m_gSpawnAccum >= 1.0f)
				{
					m_gSpawnAccum--;
                    m_dGSpawn = spawnRateRange.Rand();
					if (m_fTriggered)
					{
						m_cPart++;

                        // Random spawn position in our spawn region
						Vector3 vPos;
                        if (spawnRadius.x < 0.0f && spawnRadius.y < 0.0f)
                        {
                            vPos.x = UnityEngine.Random.Range(spawnBoxMin.x, spawnBoxMax.x);
                            vPos.y = UnityEngine.Random.Range(spawnBoxMin.y, spawnBoxMax.y);
							vPos.z = UnityEngine.Random.Range(spawnBoxMin.z, spawnBoxMax.z);
							// For a flat box, z is set per slot so later slots sit slightly nearer
							// the camera's depth order.
							if (Mathf.Abs(spawnBoxMin.z - spawnBoxMax.z) < 0.0001f)
							{
								// it's a 2d slab at some constant z, so just do the tiniest bit of sorting
								vPos.z = spawnBoxMax.z - 0.01f * i;
							}
						}
                        else
                        {
                            // Angle is uniform and distance is uniform between x and y, so points
                            // cluster toward the inner radius.
                            float a = UnityEngine.Random.Range(-Mathf.PI, Mathf.PI);
                            float d = UnityEngine.Random.Range(spawnRadius.x, spawnRadius.y);
                            vPos.x = Mathf.Cos(a) * d;
                            vPos.y = Mathf.Sin(a) * d;
                            vPos.z = -0.01f * i;		// just enough to cause particle depth to increase over time
                        }

						// Get true world pos
						if (simulateLocal)
						{
							pt.pos = vPos;
						}
						else
						{
							pt.pos = transform.TransformPoint(vPos);
						}

						// Get starting angle
						float radStart;
					    if (angleFromLocalPosition)
					    {
					        // Measured from the spawn box centre even in radius mode.
					        Vector2 v = vPos - (spawnBoxMax+spawnBoxMin)*0.5f;
					        radStart = Mathf.Atan2(v.y, v.x);
					    }
					    else
					    {
					        radStart = UnityEngine.Random.Range(startAngleRange.x, startAngleRange.y) * Mathf.Deg2Rad;
					    }

                        // Get object velocity
						float dSpeed = UnityEngine.Random.Range(startSpeedRange.x, startSpeedRange.y);
						pt.v.x = Mathf.Cos(radStart) * dSpeed;
						pt.v.y = Mathf.Sin(radStart) * dSpeed;
					    pt.v += m_vInherit;
                        
                        // Get object orientation
						if (orientationFromStartAngle)
						{
							// Start angle 0 (moving +x) gives an orientation of pi/2.
							pt.rad = Mathf.PI * 0.5f - radStart;
						}
                        else if (orientationFromVelocity)
                        {
                            // Subtracting pi/2 turns the sprite's up axis onto the velocity:
                            // moving +x gives -90 degrees about z, which maps up onto +x.
                            pt.rad = Mathf.Atan2(pt.v.y, pt.v.x) - Mathf.PI*0.5f;
                        }
						else
						{
							pt.rad = UnityEngine.Random.Range(orientationRange.x, orientationRange.y) * Mathf.Deg2Rad;
						}

					    // Get object spin
						pt.w = UnityEngine.Random.Range(startSpinRange.x, startSpinRange.y) * Mathf.Deg2Rad;

					    // Object lifetime
						pt.t0 = tZt;
						pt.t1 = tZt + lifetimeRange.Rand();

					    // Assign starting sprite
					    if (firstFrameStride < 1)
					    {
					        pt.iSpr0 = 0;
					    }
					    else
					    {
					        // Ceiling division: 7 sprites with stride 3 give 3 possible starts, 0,
					        // 3 and 6.
					        int nFirstFrames = (sprites.Length + firstFrameStride - 1)/firstFrameStride; 
					        pt.iSpr0 = UnityEngine.Random.Range(0, nFirstFrames) * firstFrameStride;
					    }
					        
                        // Assign it a game object
                        if (pt.xfm == null)
						{
							// Created once per slot under this transform, then kept and toggled
							// active for reuse.
							GameObject go = new GameObject("particle_" + i, typeof(SpriteRenderer));
							SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
							go.transform.SetParent(transform, false);
							pt.gobj = go;
							pt.xfm = go.transform;
							pt.sprend = sr;
							if (depthReference != null)
							{
								var sds = go.AddComponent<SelfDepthSorter>();
								sds.parent = rendRef;
								sds.orderOffset = nDepthOffset;
							}
						}
						pt.xfm.gameObject.SetActive(true);
						// Modulo keeps a stride-derived start inside the array.
						pt.sprend.sprite = sprites[pt.iSpr0%sprites.Length];					

						m_aPart[i] = pt;
					}
				}
			}
			else
			{
				// Drag
				Vector2 dvDrag = -DRAG_RHO * drag * dT * pt.v.magnitude * pt.v;
				// If the drag step would overshoot, the particle stops instead of reversing.
				if (dvDrag.sqrMagnitude >= pt.v.sqrMagnitude)
					pt.v = Vector2.zero;
				else
					pt.v += dvDrag;

                // Acceleration
                pt.v += vAccel;
				
				// Position
				Vector3 v = pt.v.y * dT * vUpWorld;
				// Vertical velocity follows vUpWorld while horizontal velocity is applied along x
				// alone.
				v.x += pt.v.x * dT;
				pt.pos += v;
				
				// if this particle has hit the "ground", fade it out quickly
				if (pt.pos.y < groundY)
				{
					// Only shortens life, leaving at most fadeOutTime so the fade-out starts now.
					if (pt.t1 > tZt + fadeOutTime)
						pt.t1 = tZt + fadeOutTime;
				}

                // Curve the artwork based on direction of motion - note that we only orient the
                // directions of the sprites
				if (orientationFromVelocity)
				{
                    float radTarget = Mathf.Atan2(pt.v.y, pt.v.x) - Mathf.PI*0.5f;
				    // Wrapping into [-pi, pi] takes the short way round. Pow(0.001, dT) leaves
				    // 0.1% of the error after one second, about 3.2% after dT 0.5.
				    float radDelta = pt.rad - radTarget;
				    if (radDelta < -Mathf.PI)
				        radDelta += Mathf.PI*2.0f;
				    else if (radDelta > Mathf.PI)
				        radDelta -= Mathf.PI*2.0f;
				    pt.rad = radTarget + Mathf.Pow(0.001f, dT)*radDelta;
				}
				else
				{
					// Orientation
					pt.rad += pt.w*dT;
				}

			    // Animation FPS
			    if (spriteAnimationFrameRate > 0.000001f)
			    {
			        // Frame from age: age 0.5 s at 12 fps from start 4 gives 4 + 6 = 10, taken
			        // modulo the sprite count.
			        int iSprite = pt.iSpr0 + (int) ((tZt - pt.t0)*spriteAnimationFrameRate);
                    pt.sprend.sprite = sprites[iSprite%sprites.Length];
				}

				m_cPart++;
				m_aPart[i] = pt;
			}
		}
		// Keeps only the fraction; whole spawns with no free slot are dropped.
		m_gSpawnAccum -= Mathf.Floor(m_gSpawnAccum);

        // Bursts untrigger after the pass, so spawns queued on the deadline frame still happen.
        if (isBurst && m_tUntrigger >= 0.0 && tZt >= m_tUntrigger)
			m_fTriggered = false;

		// Destroys the host once untriggered and the last particle has expired.
		if (m_cPart == 0 && unspawnOnUntrigger && !m_fTriggered && m_fWasTriggered)
		{
			Destroy(gameObject);
			return;
		}

		// Get tilt
		float gTilt;
		// Tilt goes on the particles' X Euler angle; local simulation never tilts.
		if (simulateLocal || Waa.instance == null)
			gTilt = 0.0f;
		else
			gTilt = Waa.instance.cameraTilt;

		#endregion // Gather information for update and render passes

		#region Actual updates

		// Second pass: particles spawned above get colour and transform this same frame.
		for (int i = 0; i < m_aPart.Length; i++)
		{
			var pt = m_aPart[i];
			if (pt.t1 >= tZt)
			{
				// Update color
				Color clr = color;
				float dt;
				dt = (float)(tZt - pt.t0);
				// Fades multiply. fadeInTime 0.25 at age 0.1 scales alpha by 0.4, and a particle
				// shorter than both fades gets both factors.
				if (dt < fadeInTime)
					clr.a *= dt/fadeInTime;
				dt = (float) (pt.t1-tZt);
				if (dt < fadeOutTime)
					clr.a *= dt/fadeOutTime;
				pt.sprend.color = clr;

				// Update local position and orientation
				Vector3 vEuler = new Vector3(gTilt, 0.0f, pt.rad*Mathf.Rad2Deg);
				if (simulateLocal)
				{
					pt.xfm.localPosition = pt.pos;
					pt.xfm.localEulerAngles = vEuler;
				}
				else
				{
					pt.xfm.position = pt.pos;
					pt.xfm.eulerAngles = vEuler;
				}
			}
		}

		#endregion // Actual updates

	}

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.grey;
		DrawGizmo();
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		DrawGizmo();
	}

	/// <summary>
	/// Draws the spawn box in local space, even when spawnRadius mode is active.
	/// </summary>
	private void DrawGizmo()
	{
		Gizmos.matrix = transform.localToWorldMatrix;
		Vector3 v = spawnBoxMax - spawnBoxMin;
		Gizmos.DrawWireCube(spawnBoxMin + v*0.5f, v);
	} 

	#endregion // Private Members
}
