/*
 * A Hoofprint that starts its own fade after a random delay between fadeDelayMin and fadeDelayMax
 * on the dialog clock.
 */
using System;
using UnityEngine ;

public class
HoofprintDark
    :  Hoofprint
{
    public float fadeDelayMin = 1.0f ;
    public float fadeDelayMax = 1.5f ;

    private double m_tTriggerFade ;

    void Awake()
        {
        m_tTriggerFade = ClockState.T(ClockState.Clock.Dialog) +
                         UnityEngine.Random.Range(fadeDelayMin, fadeDelayMax) ;
        }

    protected override void
    Update()
        {
        if ( m_tTriggerFade >= 0 && ClockState.T(ClockState.Clock.Dialog) >= m_tTriggerFade )
            {
            // Set to -1 so the trigger fires only once.
            m_tTriggerFade = -1 ;
            FadeAway() ;
            }

        base.Update() ;
        }
}
