/*
 * Adds hold-to-repeat to a Unity Button. Pressing schedules a first repeat after RepeatStartTime
 * seconds, and Update then fires onRepeat every RepeatInterval until the pointer is released or
 * the button is re-enabled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;

// Keyboard input auto-repeat delay: https://docs.microsoft.com/en-us/windows/desktop/inputdev/about-keyboard-input#keyboard_auto_repeat_delay
public class RepeatingButton : Button, IPointerDownHandler, IPointerUpHandler
{
    [Serializable]
    public class RepeatEvent : UnityEvent { }

    public float RepeatStartTime = 1.0f;
    public float RepeatInterval = 0.25f;

    // Event delegates triggered on repeating.
    public RepeatEvent onRepeat
    {
        get { return m_OnRepeat; }
    }

    // Event delegates triggered on repeating.
    [SerializeField]
    private RepeatEvent m_OnRepeat = new RepeatEvent();

    /// <summary>
    /// A negative value means the button is not held. Times use realtimeSinceStartup, so a zero
    /// timeScale doesn't stop repeats.
    /// </summary>
    private float m_tNextRepeat = -1.0f;

    protected override void OnEnable()
    {
        base.OnEnable();
        m_tNextRepeat = -1.0f;
    }

    public override void OnPointerDown(PointerEventData ped)
    {
        m_tNextRepeat = Time.realtimeSinceStartup + RepeatStartTime;
        base.OnPointerDown(ped);
    }

    public override void OnPointerUp(PointerEventData ped)
    {
        base.OnPointerUp(ped);
        m_tNextRepeat = -1.0f;
    }

    private void Update()
    {
        if (m_tNextRepeat < 0.0f)
        {
            return;
        }

        float tNow = Time.realtimeSinceStartup;
        if (tNow >= m_tNextRepeat)
        {
            // The next repeat is scheduled from now, so at most one repeat fires per frame. With
            // the defaults, a press at 10s repeats at 11, 11.25, 11.5 and so on.
            m_tNextRepeat = tNow + RepeatInterval;
            onRepeat.Invoke();
        }
    }
}
