/*
 * Button that also raises onLongPress when held for longPressTime real-time seconds, and
 * suppresses the normal click for that press.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class LongPressButton : UnityEngine.UI.Button, IPointerDownHandler, IPointerUpHandler {
    [Serializable]
    public class LongPressEvent : UnityEvent {}

    public float longPressTime = 1f;

    [SerializeField]
    private LongPressEvent m_OnLongPress = new LongPressEvent();

    /// <summary>
    /// -1 when idle, the press time while held, and -2 once the long press has fired.
    /// </summary>
    private float m_tDown = -1f;

    public LongPressEvent onLongPress {
        get {
            return m_OnLongPress;
        }
    }

    public override void OnPointerDown(PointerEventData ped) {
        m_tDown = Time.realtimeSinceStartup;

        base.OnPointerDown(ped);
    }

    public override void OnPointerUp(PointerEventData ped) {
        // Clearing eligibleForClick stops the base button from also clicking after a long press.
        if (m_tDown == -2f) ped.eligibleForClick = false;
        base.OnPointerUp(ped);

        m_tDown = -1f;
    }

    void Update() {
        if (m_tDown >= 0f) {
            if (Time.realtimeSinceStartup - m_tDown >= longPressTime) {
                m_tDown = -2f;
                onLongPress.Invoke();
            }
        }
    }
}
