/*
 * Renders expanding ring ripples as a post-process effect. Trigger calls store timed records in a
 * fixed array of eight slots, and the array is re-sorted by remaining strength so the weakest slot
 * is overwritten first. LateUpdate turns the four strongest into shader vectors holding screen
 * position, ring radius and ring width. The effect registers only while the strongest ripple
 * lasts, and Run copies the image unchanged when the shader was not found.
 */
using System;
using UnityEngine;

public class Ripple : PostProcessEffect
{
    private const int MAX_RIPPLES = 8;
    private static string[] s_aStrParam = new string[] { "_Ripple0", "_Ripple1", "_Ripple2", "_Ripple3" };

    private static Ripple s_ripple;
    /// <summary>
    /// Adds the component to the world camera's object if there is one, otherwise to a new object.
    /// </summary>
    public static Ripple instance
    {
        get
        {
            if (s_ripple == null)
            {
                GameObject go;
                Camera camUI = UpRender.worldCamera;
                if (camUI != null)
                    go = camUI.gameObject;
                else
                    go = new GameObject("ripple");
                s_ripple = go.AddComponent<Ripple>();
            }
            return s_ripple;
        }
    }


    [Serializable]
    public struct Record
    {
        public double   t0;
        public Vector3	pos;
        public float    width;
        public float    speed;
        public float	lifetime;
    }
    private Record[] m_aRipple = new Record[MAX_RIPPLES];


    void Awake()
    {
        // Gives every slot a lifetime of 1, so the strength formula in SortRipples never divides
        // by zero.
        Record @default = m_aRipple[0];
        @default.lifetime = 1;
        for (int i = 0; i < m_aRipple.Length; i++)
            m_aRipple[i] = @default;
    }

    void Start()
    {
        Shader shader = Shader.Find("Custom/Ripple");
        if (shader == null)
            return;

        m_mat = new Material(shader);
    }

    Material m_mat;

    /// <summary>
    /// The empty override keeps enabling from registering the effect; LateUpdate sets isRunning
    /// instead.
    /// </summary>
    public override void OnEnable()
    {
    }

    public void Trigger(Vector3 posWorld, string strRipple)
    {
        MRipple ripple = MRipple.RippleFind(strRipple);
        if (ripple == null)
            return;
        foreach (MRipple.Ring ring in ripple.rings)
            TriggerInternal(posWorld, ring.width, ring.speed, ring.lifetime, ring.delay);
    }

    public void Trigger(Vector3 posWorld, float sWidth, float sv, float dT)
    {
        TriggerInternal(posWorld, sWidth, sv, dT, 0);
    }

    /// <summary>
    /// Lifetimes below 0.0001 are ignored. The start time is pushed back by the delay plus the time
    /// to travel one width: width 2 at speed 4 adds 0.5 s.
    /// </summary>
    public void TriggerInternal(Vector3 posWorld, float sWidth, float sv, float dT, float dTDelay)
    {
        if (dT < 0.0001f)
            return;

        Record ripple = new Record();
        ripple.t0 = ClockState.T(ClockState.Clock.World) + dTDelay;
        if (sv > 0.0001f)
            ripple.t0 += sWidth / sv;
        ripple.pos = posWorld;
        ripple.width = sWidth;
        ripple.speed = sv;
        ripple.lifetime = dT;

        SortRipples();

        // After the sort, the last slot holds the weakest ripple, which the new one replaces.
        m_aRipple[m_aRipple.Length - 1] = ripple;
    }

    private void SortRipples()
    {
        double tCur = ClockState.T(ClockState.Clock.World);
        Array.Sort(m_aRipple, (Record a, Record b) =>
        {
            // Strength is the fraction of life left times the width, and the comparator puts
            // higher strength first. Example: width 2, lifetime 4 and age 1 give 1.5; ripples that
            // have not started score above their width.
            double valA = (1 - (tCur - a.t0) / a.lifetime) * a.width;
            double valB = (1 - (tCur - b.t0) / b.lifetime) * b.width - valA;
            if (valB < 0)
                return -1;
            if (valB > 0)
                return 1;
            return 0;
        });
    }

    void LateUpdate()
    {
        if (m_mat == null)
            return;

        SortRipples();

        double tCur = ClockState.T(ClockState.Clock.World);
        // Slot 0 is the strongest, so once it has ended the effect unregisters.
        if (tCur >= m_aRipple[0].t0 + m_aRipple[0].lifetime)
        {
            isRunning = false;
            return;
        }
        else
        {
            isRunning = true;
        }

        // Scales pixel sizes relative to a 768-pixel screen height.
        float sPerHeight = Screen.height / 768f;
        // Only the first four slots reach the shader, one for each parameter name.
        for (int i = 0; i < 4; i++)
        {
            Record ripple = m_aRipple[i];

            Vector4 vecRipple = UpRender.PosRenderToScreen(RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, ripple.pos));
            {
                float dT = (float)(tCur - ripple.t0);
                // The radius grows with elapsed time and stops growing at the lifetime.
                vecRipple.z = ripple.speed * sPerHeight * Mathf.Clamp(dT, 0, ripple.lifetime);

                float lerp;

                // Before t0 the ring fades in quadratically over width/speed seconds: dT -0.5 with
                // width 1 and speed 1 gives 0.25. After t0 it fades as 1 - (dT/lifetime)^2: dT 2
                // with lifetime 4 gives 0.75.
                if (dT < 0)
                {
                    lerp = Mathf.Clamp01(1 + dT / (ripple.width / ripple.speed));
                    lerp *= lerp;
                }
                else
                {
                    lerp = Mathf.Clamp01(dT / ripple.lifetime);
                    lerp = 1 - lerp * lerp;
                }
                vecRipple.w = ripple.width * sPerHeight * lerp;
            }
            m_mat.SetVector(s_aStrParam[i], vecRipple);
        }
    }

    public override void Run(RenderTexture rtexSrc, RenderTexture rtexDst)
    {
        if (m_mat == null)
        {
            Graphics.Blit(rtexSrc, rtexDst);
            return;
        }
        Graphics.Blit(rtexSrc, rtexDst, m_mat);
    }
}
