using System;
using UnityEngine ;
using Random = UnityEngine.Random;

public class HoofprintPale : Hoofprint
{
    public float fadeDelayMin = 1.0f;
    public float fadeDelayMax = 1.5f;

    public float fadeTime = 0.5f;
    public float fadeDelta = 0.1f;

    /// <summary>
    /// Start time of the current fade phase, not of the fade-away.
    /// </summary>
    private double m_tStartFade ;

    private bool m_fFadeOut;
    private Color m_colBase;

    void Awake()
    {
        if ( image != null )
        {
            m_colBase = image.color;
        }

        m_tStartFade = ClockState.T(ClockState.Clock.Dialog) +
                       UnityEngine.Random.Range(fadeDelayMin, fadeDelayMax);
        m_fFadeOut = true;
    }

    private Color
    ColFade()
    {
        // Determine where we are in the fading-in or -out
        double tNow = ClockState.T(ClockState.Clock.Dialog);

        // Go to the fading time this one appeared in
        while (tNow > m_tStartFade + fadeTime)
        {
            m_tStartFade += fadeTime;
            m_tStartFade += UnityEngine.Random.Range(fadeDelayMin, fadeDelayMax);

            m_fFadeOut = !m_fFadeOut;
        }

        // ...and set the fade in/out coefficient
        float dX = Mathf.Clamp01((float) (tNow - m_tStartFade) / Mathf.Max(fadeTime, 1e-6f));
        if (m_fFadeOut)
            dX = 1 - dX;

        Color col = m_colBase;
        // Alpha swings between a-fadeDelta and a; e.g. base alpha 0.5 and delta 0.1 give 0.4 to
        // 0.5.
        col.a = Mathf.Lerp(col.a - fadeDelta, col.a, dX);
        return col;
    }

    protected override void
    Update()
    {
        base.Update() ;

        // Once fading away, the base class owns the color; writing here too would fight it.
        if ( fadingAway)
            return ;

        // Do this here so that we don't glitch when fading away
        if ( image != null )
            {
            image.color = ColFade() ;
            }
    }
}
