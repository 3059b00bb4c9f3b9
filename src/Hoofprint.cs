/*
 * Fades an Image found on this object or its children to transparent on the dialog clock, then
 * destroys the object. FadeAway starts the fade once and captures the current colour. Update then
 * scales the alpha down linearly over the fade time and destroys the object when the alpha reaches
 * zero.
 */
using UnityEngine ;
using UnityEngine.UI ;

public class Hoofprint : MonoBehaviour
{
    public float fadeAwayTime = 2f ;

    protected Image
    image
        {
        get
            {
            if ( m_image == null )
                {
                m_image = GetComponentInChildren<Image>() ;
                }

            return m_image ;
            }
        }
    private Image m_image ;

    protected bool fadingAway { get; private set; }
    
    /// <summary>
    /// A negative value means no fade has started, and Update checks for this.
    /// </summary>
    private double m_tStartFadeAway = -1 ;
    private float m_dTFade ;
    
    private Color m_colBaseFadeAway ;

    public virtual void
    FadeAway(float dT = -1)
        {
        // Later calls are ignored, so the first duration wins.
        if ( fadingAway )
            return ;

        fadingAway = true ;

        if ( image != null )
            {
            m_colBaseFadeAway = image.color ;
            }

        m_tStartFadeAway = ClockState.T(ClockState.Clock.Dialog) ;
        m_dTFade = (dT < 0) ? fadeAwayTime : dT ;
        }

    private Color ColFade()
        {
        float dX = (float)(ClockState.T(ClockState.Clock.Dialog) - m_tStartFadeAway) ;
        // Gives the fraction of alpha left. For example, 0.5 s into a 2 s fade gives 0.75. The Max
        // guards against dividing by zero.
        float xscale = Mathf.Clamp01(1 - dX / Mathf.Max(m_dTFade, 1e-6f));
        Color col = m_colBaseFadeAway ;
        col.a *= xscale ;
        return col ;
        }

    protected virtual void
    Update()
        {
        if ( m_tStartFadeAway >= 0 && image != null )
            {
            Color col = ColFade() ;
            image.color = col ;
            // The alpha reaches exactly zero because Clamp01 pins the scale at 0 once the elapsed
            // time reaches the duration.
            if ( col.a == 0 )
                Destroy(gameObject) ;
            }
        }
}
