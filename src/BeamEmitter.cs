/*
 * Draws a beam between start and end as a pool of sprite segments that light up at random spots
 * along it while emitting is set. On the first emitting frame the pool is filled with inactive
 * segments at fixed positions. Each frame an accumulator turns elapsed world time into a count of
 * segments to activate, picked at random from the unused list. Active segments fade in and out
 * over a random lifetime and go back to the unused list when it ends. Clearing emitting destroys
 * only unused segments, so active ones run out their lifetime first.
 */
using System.Collections.Generic;
using UnityEngine;

public class BeamEmitter : MonoBehaviour
{
    public Sprite[] sprites;
    public float spawnRate = 2f;
    public float spacing = 100f;
    /// <summary>
    /// Lower (x) and upper (y) bound of a segment's random lifetime; x also divides the spawn rate
    /// in Update.
    /// </summary>
    public Vector2 segmentDuration;
    public bool loop = true;
    public float duration = 1f;
    public float segmentFadeInTime = 0.1f;
    public float segmentFadeOutTime = 0.5f;
    public  bool        emitting;
    public  Vector3     start;
    public  Vector3     end;
    bool     m_fStarted;
    /// <summary>
    /// Fractional count of segments owed, carried between frames so low rates still spawn.
    /// </summary>
    float    m_gAccum;
    struct Seg
    {
        public SpriteRenderer sprend;
        public double         spawnTime;
        public double         unspawnTime;
    }
    /// <summary>
    /// Active segments; each Seg moves between this list and the idle pool instead of being
    /// recreated.
    /// </summary>
    List<Seg>   m_arySeg        = new List<Seg>();
    List<Seg>   m_arySegUnused  = new List<Seg>();
    // Update is called once per frame
    void Update()
    {
        if (emitting)
        {
            Vector3 delta   = end - start;
            float   len     = Mathf.Max(delta.magnitude, 1f);
            float   segsPerChunk = len / spacing;
            if (!m_fStarted)
            {
                m_fStarted = true;
                // Pool size is ceil(spawnRate) times the whole number of segments per length, less
                // those already pooled: length 250 and spacing 100 give 2.5, truncated to 2, and
                // spawnRate 2 makes 4.
                for (int i = Mathf.CeilToInt(spawnRate) * (int)segsPerChunk, j = m_arySeg.Count + m_arySegUnused.Count; j < i; j++)
                {
                    GameObject              go      = new GameObject("segment", typeof(SpriteRenderer));
                    go.transform.SetParent(transform, false);
                    Seg                     seg;
                    seg.sprend                      = go.GetComponent<SpriteRenderer>();
                    if (sprites.Length == 0)
                    {
                        // With no sprites, the renderer gets a 1x1 sprite cut from the black
                        // texture.
                        Sprite              sprite  = Sprite.Create(Texture2D.blackTexture, new Rect(0, 0, 1, 1), Vector2.zero, 1f, 1, SpriteMeshType.FullRect);
                        seg.sprend.sprite           = sprite;
                    }
                    // Float modulo wraps positions along the beam: with 2.5 per length and spacing
                    // 100, j = 0..3 gives offsets 50, 150, 250 and 100, fractions 0.2, 0.6, 1.0
                    // and 0.4 of length 250.
                    float                   dpos    = ((j % segsPerChunk) + 0.5f) * spacing;
                    seg.sprend.transform.localPosition
                                                    = start + delta * (dpos / len);
                    seg.spawnTime                   = 0;
                    seg.unspawnTime                 = 0;
                    m_arySegUnused.Add(seg);
                }            
            }

            // Spawns per second are segments per length times spawnRate over the shortest
            // lifetime, e.g. 2.5 × 2 / 0.5 = 10.
            m_gAccum += ClockState.Dt(ClockState.Clock.World) * segsPerChunk * spawnRate / segmentDuration.x;
            while (m_gAccum >= 1f)
            {
                // The owed spawn is consumed even when the pool is empty, so it is dropped rather
                // than queued.
                m_gAccum--;

                // do we have an unused segment?
                if (m_arySegUnused.Count > 0)
                {
                    int                     ind     = Random.Range(0, m_arySegUnused.Count);
                    Seg                     seg     = m_arySegUnused[ind];
                    m_arySegUnused.RemoveAt(ind);

                    seg.sprend.sprite       = sprites[Random.Range(0, sprites.Length)];
                    seg.spawnTime           = ClockState.T(ClockState.Clock.World);
                    seg.unspawnTime         = seg.spawnTime + Random.Range(segmentDuration.x, segmentDuration.y);
                    seg.sprend.gameObject.SetActive(true);
                    Transform               t       = seg.sprend.transform;
                    Vector3                 scale   = t.localScale;
                    // Integer Random.Range(0, 2) yields 0 or 1, so each axis becomes -1 or 1,
                    // mirroring the sprite at random.
                    scale.x                         = (Random.Range(0, 2) * 2 - 1);
                    scale.y                         = (Random.Range(0, 2) * 2 - 1);
                    t.localScale                    = scale;
                    
                    m_arySeg.Add(seg);
                }
            }
        }
        else
        {
            m_fStarted = false;
            // Active segments are left alone; they return to the pool below on expiry and are
            // destroyed on a later non-emitting frame.
            for (int i = 0; i < m_arySegUnused.Count; i++)
            {
                Destroy(m_arySegUnused[i].sprend.gameObject);
            }
            m_arySegUnused.Clear();
        }

        if (m_arySeg.Count == 0)
            return;

        double                  tCur    = ClockState.T(ClockState.Clock.World);
        for (int i = 0; i < m_arySeg.Count; i++)
        {
            Seg                 seg     = m_arySeg[i];
            if (tCur >= seg.unspawnTime)
            {
                // unspawn
                m_arySegUnused.Add(seg);
                // Swap-remove moves the last active segment into slot i so the list needn't shift;
                // m_arySeg keeps no order.
                m_arySeg[i] = m_arySeg[m_arySeg.Count - 1];
                m_arySeg.RemoveAt(m_arySeg.Count - 1);
                seg.sprend.gameObject.SetActive(false);
                continue;
            }

            // Alpha is the lower of a fade-in ramp from spawnTime and a fade-out ramp to
            // unspawnTime: with fade-in 0.1, fade-out 0.5 and life 0 to 2, t = 0.05 gives 0.5, t =
            // 1 gives 1, t = 1.75 gives 0.5.
            float               alpha   = 1f;
            if (segmentFadeInTime > 0f)
            {
                alpha               = Mathf.Min(alpha, (float)(tCur - seg.spawnTime) / segmentFadeInTime);
            }
            if (segmentFadeOutTime > 0f)
            {
                alpha               = Mathf.Min(alpha, (float)(seg.unspawnTime - tCur) / segmentFadeOutTime);
            }
            seg.sprend.color        = seg.sprend.color.WithAlpha(alpha);
        }
    }
}
