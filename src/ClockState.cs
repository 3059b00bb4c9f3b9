/*
 * Keeps four clocks, each advanced every frame by the unscaled frame time times an effective rate.
 * A clock's effective rate is its own ratio times the ratios of every clock declared after it, and
 * a paused clock counts as zero, so pausing Dialog stops both Dialog and World. Pauses are
 * ref-counted per clock, and Time.timeScale follows World's effective rate.
 */
using System;
using UnityEngine;

public class ClockState : MonoBehaviour
{
    public enum Clock
    {
        World,
        Dialog,
        Console,
        Realtime,
    }

    /// <summary>
    /// Frames longer than 0.1 s count as 1/60 s, so a 0.5 s hitch advances the clocks by about
    /// 0.0167 s.
    /// </summary>
    const double MAX_DT = 0.1;
    const double NOMINAL_DT = (1.0 / 60.0);
    double[] m_aT;
    double[] m_adT;
    double[] m_ardT;
    double[] m_ardTCalc;

    // Integer, because it's a ref count.
    // We can pause multiple times, and hence we to be very careful about when
    // we unpause. We unpause when it's down to zero.
    int[] m_aCPause;

    #region Singleton

    private static ClockState s_cs = null;
    public static ClockState instance
    {
        // AddComponent runs Awake at once, so the arrays exist before the new instance is
        // returned.
        get
        {
            if (s_cs == null)
            {
                GameObject gobj = new GameObject("Clock");
                gobj.hideFlags = HideFlags.DontSave;
                s_cs = gobj.AddComponent<ClockState>();
            }
            return s_cs;
        }
    }

    #endregion // Singleton

    private void Awake()
    {
        int cClock = System.Enum.GetNames(typeof(Clock)).Length;
        m_aT = new double[cClock];
        m_adT = new double[cClock];
        m_ardT = new double[cClock];
        m_ardTCalc = new double[cClock];
        m_aCPause = new int[cClock];
        for (int i = 0; i < cClock; i++)
        {
            m_aT[i] = 0;
            m_adT[i] = 0;
            m_ardT[i] = 1.0;
            m_ardTCalc[i] = 1.0;
            m_aCPause[i] = 0;
        }
    }

    private void OnDestroy()
    {
        s_cs = null;
    }

    void Update()
    {
        double dt = Time.unscaledDeltaTime;
        if (dt > MAX_DT)
        {
            dt = NOMINAL_DT;
        }

        double rdTAll = 1.0;
        // Runs from the last clock to the first so that rdTAll carries the later ratios down; for
        // example, Console at 0.5 and World at 2 give World an effective rate of 1.0.
        for (int i = m_aT.Length - 1; i >= 0; --i)
        {
            double rdT = (m_aCPause[i] > 0) ? 0.0 : m_ardT[i];
            rdTAll *= rdT;

			double dtScaled = dt * rdTAll;
            m_aT[i] += dtScaled;
            m_adT[i] = dtScaled;

            m_ardTCalc[i] = rdTAll;
        }

        Time.timeScale = (float)Rdt();
    }

    public static double T(Clock c = Clock.World)
    {
        return instance.m_aT[(int)c];
    }

    public static float Dt(Clock c = Clock.World)
    {
        return (float)instance.m_adT[(int)c];
    }

    public static void PushPause(Clock c = Clock.World)
    {
        ++instance.m_aCPause[(int)c];
    }

    public static void PopPause(Clock c = Clock.World)
    {
        --instance.m_aCPause[(int)c];
    }

    public static void SetClockRatio(double rdT, Clock c = Clock.World)
    {
        instance.m_ardT[(int)c] = rdT;
    }

    public static double Rdt(Clock c = Clock.World)
    {
        return instance.m_ardTCalc[(int)c];
    }

    /// <summary>
    /// Reads the rate computed in the last Update, so a PushPause shows here only after the next
    /// frame.
    /// </summary>
    public static bool IsPaused(Clock c = Clock.World)
    {
        return Rdt(c) <= 0.000000001;
    }
}
