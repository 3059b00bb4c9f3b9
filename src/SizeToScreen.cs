using UnityEngine;
using UnityEngine.UI;

// What a nightmare. I got pretty confused trying to figure out how to do this.
// It would be nice if this could do what UE4's anchoring can do.

[RequireComponent(typeof(RectTransform))]
public class SizeToScreen : MonoBehaviour
{
    private RectTransform m_rt;
    private Canvas m_canvas;

    private void Awake()
    {
        m_rt = transform as RectTransform;
    }

    private void Start()
    {
        UpdateCanvas();
    }

    private void OnTransformParentChanged()
    {
        UpdateCanvas();
    }

    private void UpdateCanvas()
    {
        // Finds the nearest Canvas up the hierarchy, this object included. It is looked up again
        // whenever the object is reparented.
        m_canvas = GetComponentInParent<Canvas>();
        UpdateFit();
    }

    private void LateUpdate()
    {
        UpdateFit();
    }

    private void UpdateFit()
    {
        if (m_canvas == null || m_rt == null)
        {
            return;
        }

        var rtParent = m_canvas.transform as RectTransform;
        // Copies the canvas rect's sizeDelta and position every LateUpdate. Without a canvas,
        // nothing happens.
        m_rt.sizeDelta = rtParent.sizeDelta;
        m_rt.position = rtParent.position;
    }
}
