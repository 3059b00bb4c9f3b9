/*
 * Grows a beam of sprite chunks from start to end and, once duration has passed since Trigger,
 * retracts it from the start, so the lit part spans from a tail distance to a head distance that
 * both advance at travelSpeed. Init copies settings from an MParticleSystem, and Start resolves
 * sprite names and may call Trigger. Each Update advances head and tail, maps them to a run of
 * chunk indices, creates or repositions chunks in that run and moves chunks that leave it to a
 * fade-out list. FadeChunk cycles each live chunk's sprite every lifetime and sets its alpha;
 * fading chunks are destroyed once transparent, and the object can destroy itself when idle.
 */
using System.Collections.Generic;
using UnityEngine;

public class BeamEmitter2 : MonoBehaviour
{
    public string[]             spriteNames;
    public Sprite[]             sprites;
    public float                spacing = 100f;
    /// <summary>
    /// Distance per second for head and tail; zero or below makes each jump the whole length in one
    /// frame.
    /// </summary>
    public float                travelSpeed = -1f;
    public float                duration = 1f;
    public float                lifetime = 0.1f;
    public float                fadeInTime;
    public float                fadeOutTime;
    public float                fadeOutTimeFinal;
    public enum                 AnimType
    {
        None,
        Random,
        Ordered,
    }
    public AnimType             animationType = AnimType.None;
    public bool                 triggerOnSpawn = true;
    public bool                 unspawnOnUntrigger;

    public Transform            startTransform;
    public Vector3              startPosition;
    public Transform            endTransform;
    public Vector3              endPosition;

    /// <summary>
    /// Without a startTransform, startPosition is already in this object's local space; otherwise
    /// it is read as local to startTransform and converted into this object's local space. end
    /// follows the same rule.
    /// </summary>
    public Vector3              start { get { return startTransform == null ? startPosition : transform.InverseTransformPoint(startTransform.TransformPoint(startPosition)); } }
    public Vector3              end { get { return endTransform == null ? endPosition : transform.InverseTransformPoint(endTransform.TransformPoint(endPosition)); } }

    /// <summary>
    /// Stays true after Untrigger until every live and fading chunk is gone.
    /// </summary>
    public bool                 isRunning { get { return m_fTriggered || m_aryChunk.Count > 0 || m_aryChunkFadeOut.Count > 0; } }
    public bool                 hitEnd { get; private set; }

    struct Chunk
    {
        /// <summary>
        /// Position along the beam in chunks; live chunks stay in index order, so m_aryChunk[k]
        /// holds index startIndex + k.
        /// </summary>
        public  int                 index;
        /// <summary>
        /// Start of the chunk's current animation cycle, stepped forward by lifetime each cycle.
        /// </summary>
        public  double              lastSpawnTime;
        public  SpriteRenderer        sprend;
        public  int                 spriteIndex;
    }
    List<Chunk>                 m_aryChunk              = new List<Chunk>();
    List<Chunk>                 m_aryChunkFadeOut       = new List<Chunk>();

    double                      m_tStarted              = -1;
    bool                        m_fTriggered;
    /// <summary>
    /// Set by Trigger and never cleared, so self-destruction only follows a beam that was triggered
    /// at least once.
    /// </summary>
    bool                        m_fWasTriggered;
    /// <summary>
    /// Tail and head distances along the beam; each is pinned to length + 1 once it reaches the
    /// end.
    /// </summary>
    float                       m_sStartCur;
    float                       m_sEndCur;

    
    public void Init(MParticleSystem mpsys)
    {
        if (mpsys == null)
            return;
        spriteNames = mpsys.GetArray("spriteNames").ToArray();
        spacing = mpsys.GetFloat("spacing", 10);
        travelSpeed = mpsys.GetFloat("speed", 100);
        duration = mpsys.GetFloat("duration", 1);
        lifetime = mpsys.GetFloat("lifetime", 1);
        fadeInTime = mpsys.GetFloat("fadeInTime", fadeInTime);
        fadeOutTime = mpsys.GetFloat("fadeOutTime", fadeOutTime);
        // Falls back to the fadeOutTime just read when the key is absent.
        fadeOutTimeFinal = mpsys.GetFloat("fadeOutTimeFinal", fadeOutTime);
        string t = mpsys.GetString("animation");
        // Unrecognised or missing animation values map to None.
        if (t == "ordered")
            animationType = AnimType.Ordered;
        else if (t == "random")
            animationType = AnimType.Random;
        else
            animationType = AnimType.None;
        triggerOnSpawn = mpsys.GetBool("triggerOnSpawn", triggerOnSpawn);
        unspawnOnUntrigger = mpsys.GetBool("unspawnOnUntrigger", unspawnOnUntrigger);
    }

    void Start()
    {
        // Names are loaded only when no sprites were assigned directly.
        if ((sprites == null || sprites.Length == 0) &&
            spriteNames != null && spriteNames.Length > 0)
        {
            sprites = new Sprite[spriteNames.Length];
            for (int i = 0; i < spriteNames.Length; i++)
            {
                sprites[i] = SpriteLoader.SpriteParticleForName(spriteNames[i]);
            }
        }
        if (triggerOnSpawn)
            Trigger();
    }

    public void         Trigger()
    {
        // retrigger only if not already triggered
        if (m_fTriggered)
            return;

        m_fTriggered        = true;
        m_fWasTriggered     = true;
        hitEnd              = false;
        m_tStarted          = ClockState.T(ClockState.Clock.World);
        // Both ends restart at distance 0, so the beam grows again from start.
        m_sStartCur         = 0f;
        m_sEndCur           = 0f;
    }

    public void         Untrigger()
    {
        // untrigger beam, but allow existing chunks to continue to travel
        m_fTriggered = false;
    }

    void                Update()
    {
        // With nothing to draw, the beam marks hitEnd and clears its trigger so it counts as
        // finished.
        if (sprites == null || sprites.Length == 0)
        {
            // done?
            if (m_fTriggered)
            {
                hitEnd = true;
                Untrigger();
            }
            return;
        }
        if (!isRunning)
            return;

        float T = ClockState.Dt(ClockState.Clock.World);
        Vector3 start = this.start;
        Vector3 delta = end - start;
        float fLen = delta.magnitude;
        float fDist = travelSpeed <= 0f ? fLen + 1f : travelSpeed * T;
        // Example: length 300, speed 100 and a 0.5 s frame move 50; on the sixth such frame 250 +
        // 50 reaches 300, so the head is pinned at 301 and hitEnd is set.
        if (m_sEndCur + fDist >= fLen)
        {
            m_sEndCur = fLen + 1f;
            hitEnd = true;
        }
        else
            m_sEndCur += fDist;
        double tCur = ClockState.T(ClockState.Clock.World);
        // The tail only moves once duration has elapsed since Trigger; with duration 0 or less it
        // stays at the start.
        if (duration > 0f && tCur - m_tStarted >= duration)
        {
            if (m_sStartCur + fDist >= fLen)
            {
                m_sStartCur = fLen + 1f;
            }
            else
                m_sStartCur += fDist;
        }

        // determine the chunk indices to cover
        int chunks = Mathf.Max(1, Mathf.RoundToInt(fLen / this.spacing));
        // Chunk count rounds length / spacing and scale.x stretches sprites to fill: length 260
        // and spacing 100 give 3 chunks of about 86.7 and scale.x about 0.867.
        float chunkLen = fLen / chunks;
        Vector3 chunkScale = new Vector3(chunkLen / this.spacing, 1, 1);
        // z aligns each sprite with the start-to-end direction; x offsets Waa.instance.cameraTilt
        // by this object's own x rotation.
        Vector3 chunkRot = new Vector3(
            Waa.instance != null ? Waa.instance.cameraTilt - transform.eulerAngles.x : 0f,
            0,
            Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);

        bool xformDirty = startTransform != null || endTransform != null;

        // The tail floors and the head ceils, so a partly reached chunk is shown, and clamping
        // absorbs the pinned length + 1; with chunkLen 100, tail 0 and head 150, indices 0 and 1
        // are live.
        int startIndex = Mathf.Clamp(Mathf.FloorToInt(m_sStartCur / chunkLen), 0, chunks);
        int endIndex = Mathf.Clamp(Mathf.CeilToInt(m_sEndCur / chunkLen), 0, chunks);

        // remove any outside the range
        for (int i = m_aryChunk.Count - 1; i >= 0; i--)
        {
            // Walking backwards keeps RemoveAt from skipping entries, and RemoveAt keeps order,
            // which the slot mapping below relies on.
            int index = m_aryChunk[i].index;
            if (index < startIndex || index >= endIndex)
            {
                // add to fade-out list
                m_aryChunkFadeOut.Add(m_aryChunk[i]);
                m_aryChunk.RemoveAt(i);
            }
        }

        xformDirty = true;

        for (int i = startIndex; i < endIndex; i++)
        {
            float tChunk = i * chunkLen;
            bool first = xformDirty;
            Chunk chunk;
            // The run only grows at its end, so a missing slot means a new chunk after the last
            // one.
            if (i - startIndex >= m_aryChunk.Count)
            {
                GameObject              go = new GameObject($"chunk_{i}", typeof(SpriteRenderer));
                go.transform.SetParent(transform, false);
                chunk.index = i;
                chunk.lastSpawnTime = tCur;
                // Ordered chunks start on successive sprites along the beam; the others start on a
                // random one.
                if (animationType != AnimType.Ordered)
                    chunk.spriteIndex = Random.Range(0, sprites.Length);
                else
                    chunk.spriteIndex = i % sprites.Length;
                chunk.sprend = go.GetComponent<SpriteRenderer>();
                chunk.sprend.sprite = sprites[chunk.spriteIndex];
                m_aryChunk.Add(chunk);
            }
            else
                chunk = m_aryChunk[i - startIndex];
            if (first)
            {
                // Centre of chunk i as a fraction of the length; with 3 chunks of 100, chunk 1
                // sits at 150 / 300, halfway.
                Vector3                 pos = start + delta * (tChunk + (chunkLen * 0.5f)) / Mathf.Max(1, fLen);
                chunk.sprend.transform.localPosition = pos;
                chunk.sprend.transform.localEulerAngles = chunkRot;
                chunk.sprend.transform.localScale = chunkScale;
            }

            FadeChunk(ref chunk, tCur, false);
            // Chunk is a struct, so the copy changed by FadeChunk must be written back.
            m_aryChunk[i - startIndex] = chunk;
        }
        
        // Backwards again, since finished chunks are removed in place.
        for (int i = m_aryChunkFadeOut.Count - 1; i >= 0; i--)
        {
            Chunk chunk = m_aryChunkFadeOut[i];
            if (FadeChunk(ref chunk, tCur, true))
            {
                m_aryChunkFadeOut.RemoveAt(i);
                continue;
            }
            m_aryChunkFadeOut[i] = chunk;
        }

        // With no chunk in range, as once the tail meets the head, the trigger clears and
        // isRunning lasts only while fading chunks remain.
        if (m_aryChunk.Count == 0)
        {
            m_fTriggered = false;
        }

        if (!isRunning && unspawnOnUntrigger && m_fWasTriggered)
        {
            Destroy(this.gameObject);
        }
    }

    /// <summary>
    /// Advances one chunk's animation and sets its alpha; returns true only when a fading chunk has
    /// been destroyed and must be dropped from its list.
    /// </summary>
    bool FadeChunk(ref Chunk chunk, double tCur, bool unspawn)
    {
        // update chunk animation
        float chunkLifetime = (float) (tCur - chunk.lastSpawnTime);
        if (!unspawn && chunkLifetime >= lifetime)
        {
            // Stepping lastSpawnTime by lifetime rather than to tCur keeps cycles in phase; at
            // most one step happens per call.
            chunk.lastSpawnTime += lifetime;
            chunkLifetime = (float) (tCur - chunk.lastSpawnTime);
            if (animationType != AnimType.None)
            {
                // Random adds 1 to length - 1 before the modulo, so with two or more sprites the
                // same one is never picked twice in a row.
                if (animationType == AnimType.Ordered)
                    chunk.spriteIndex = (chunk.spriteIndex + 1) % sprites.Length;
                else if (animationType == AnimType.Random)
                    chunk.spriteIndex = (chunk.spriteIndex + Random.Range(1, sprites.Length)) % sprites.Length;
                chunk.sprend.sprite = sprites[chunk.spriteIndex];
            }
        }

        // fade chunk
        float chunkAlpha;
        if (unspawn)
        {
            // Equals the current alpha minus dt / fadeOutTimeFinal, so a fully opaque chunk takes
            // fadeOutTimeFinal seconds to vanish.
            chunkAlpha = ((chunk.sprend.color.a * fadeOutTimeFinal) - ClockState.Dt(ClockState.Clock.World)) / fadeOutTimeFinal;
        }
        else
            chunkAlpha = (lifetime - chunkLifetime) / fadeOutTime;
        // Live alpha is the lower of a fade-in ramp from the cycle start and a fade-out ramp to
        // its end, capped at 1: lifetime 1, fadeInTime 0.2 and fadeOutTime 0.25 give 0.5 at age
        // 0.1 and 0.4 at age 0.9.
        chunkAlpha = Mathf.Min(1f, Mathf.Min(chunkLifetime / fadeInTime, chunkAlpha));

        // The small threshold ends the fade without waiting for alpha to reach exactly zero.
        if (unspawn && chunkAlpha <= 1e-4f)
        {
            // remove chunk
            Destroy(chunk.sprend.gameObject);
            return true;
        }
        chunk.sprend.color = chunk.sprend.color.WithAlpha(chunkAlpha);

        return false;
    }
}
