/*
 * Forwards pointer clicks to a serialized UnityEvent that listeners reach through onClick.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class ClickDetector : MonoBehaviour, IPointerClickHandler
{

    [Serializable]
    public class ClickEvent : UnityEvent { }

    [SerializeField]
    private ClickEvent m_OnClick = new ClickEvent();

    public ClickEvent onClick { get { return m_OnClick; } }

    public void OnPointerClick(PointerEventData ped)
    {
        // A click that ends a drag is skipped, so onClick fires only for plain clicks.
        if (ped.dragging)
        {
            return;
        }
        m_OnClick.Invoke();   
    }

}
