/*
 * Eases a horizontal bar toward target at one full unit per fillTime seconds of dialog clock. Each
 * value sets the bar's width to that fraction of its parent's width minus the insets on both
 * sides.
 */
using UnityEngine;
using UnityEngine.UI;
using static ClockState;

public class ProgressBar : MonoBehaviour
{
    [SerializeField] float cur = 0.5f;  // use currentValue= to set value or it won't update visual element.
    public float target = 0.5f;
    public float fillTime = 1;
    public RectTransform bar;
    public int inset; // Insets from bounds of rect.

    public float currentValue
    {
        get { return cur; }
        set
        {
            cur = value;
            SetValue(cur);
        }
    }

    void Update()
    {
        // Never overshoots. Example: fillTime 1, dt 0.1, value 0.5 and target 0.2 give 0.4.
        if (currentValue > target)
            currentValue = Mathf.Max(currentValue - Dt(Clock.Dialog) / fillTime, target);
        else if (currentValue < target)
            currentValue = Mathf.Min(currentValue + Dt(Clock.Dialog) / fillTime, target);
    }

    void SetValue( float u )
    {
        if( bar == null )
            return;

        RectTransform rtParent = bar.parent as RectTransform;
        if( rtParent == null )
            return;

        // Example: parent width 200, inset 10 and value 0.5 give 90.
        u = Mathf.Clamp01( u );
        float width = rtParent.rect.size.x;
        if( inset > 0 )
            width -= inset * 2;
        width *= u;
        bar.SetSizeWithCurrentAnchors( RectTransform.Axis.Horizontal, width );
    }
}
