/*
 * Forwards each UI scroll event to a UnityEvent that can be assigned in the Inspector, passing the
 * scroll delta and the pointer position as its two Vector2 arguments.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ScrollDetector : MonoBehaviour, IScrollHandler
{
    [Serializable]
    public class ScrollEvent : UnityEvent<Vector2, Vector2> { }

    public void OnScroll(PointerEventData ped)
    {
        m_OnScroll.Invoke(ped.scrollDelta, ped.position);
    }

    // Event delegates triggered on scroll.
    public ScrollEvent onScroll
    {
        get { return m_OnScroll; }
    }

    // Event delegates triggered on scroll.
    [SerializeField]
    private ScrollEvent m_OnScroll = new ScrollEvent();
}
