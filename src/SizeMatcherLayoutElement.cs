/*
 * Resizes this RectTransform every LateUpdate, in edit mode too, to fit referenceTransform plus
 * padding. It measures the reference's corners in this object's local space and treats baseWidth
 * and baseHeight as minimums. Any size beyond those minimums is snapped to whole increments,
 * rounding down for Inside and up for Outside.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode(), RequireComponent(typeof(RectTransform))]
public class SizeMatcherLayoutElement : MonoBehaviour
{
    public RectTransform referenceTransform;

    public enum FitMode { Inside, Outside };
    public FitMode horizontalFit;
    public float baseWidth;
    public float widthIncrement = 0.0f;

    public FitMode verticalFit;
    public float baseHeight;
    public float heightIncrement = 0.0f;

    public RectOffset padding;

    private Vector2 m_dPos = new Vector2();

    private void LateUpdate()
    {
        if (referenceTransform == null)
        {
            return;
        }

        var ary = new Vector3[4];
        referenceTransform.GetWorldCorners(ary);
        Vector3 min = Vector3.zero;
        Vector3 max = Vector3.zero;
        var rt = GetComponent<RectTransform>();
        int i;
        for (i = 0; i < 4; i++)
        {
            var posChild = rt.InverseTransformPoint(ary[i]);
            // Min and max start from the first corner rather than from zero, so a box lying wholly
            // on one side of the pivot is measured correctly.
            min = (i == 0) ? posChild : Vector3.Min(posChild, min);
            max = (i == 0) ? posChild : Vector3.Max(posChild, max);
        }

        m_dPos = (Vector2)(max - min) + new Vector2(padding.horizontal, padding.vertical);

        // Example: with baseWidth 100 and widthIncrement 32, a measured width of 150 has an excess
        // of 50. That excess becomes 32 with Inside, giving 132, or 64 with Outside, giving 164.
        // An increment of 0 keeps 150.
        if (m_dPos.x < baseWidth)
        {
            m_dPos.x = baseWidth;
        }
        else if (widthIncrement > 0.0)
        {
            float dx = m_dPos.x - baseWidth;

            switch (horizontalFit)
            {
                case FitMode.Inside:
                    dx = Mathf.Floor(dx / widthIncrement) * widthIncrement;
                    break;
                case FitMode.Outside:
                    dx = Mathf.Ceil(dx / widthIncrement) * widthIncrement;
                    break;
            }

            m_dPos.x = baseWidth + dx;
        }
        if (m_dPos.y < baseHeight)
        {
            m_dPos.y = baseHeight;
        }
        else if (heightIncrement > 0.0)
        {
            float dy = m_dPos.y - baseHeight;

            switch (verticalFit)
            {
                case FitMode.Inside:
                    dy = Mathf.Floor(dy / heightIncrement) * heightIncrement;
                    break;
                case FitMode.Outside:
                    dy = Mathf.Ceil(dy / heightIncrement) * heightIncrement;
                    break;
            }

            m_dPos.y = baseHeight + dy;
        }

        rt.anchorMin = Vector2.one * 0.5f;
        rt.anchorMax = rt.anchorMin;

        // With both anchors at the center, the rect runs right and down from the anchor by the
        // computed size. localPosition then shifts it by half the padding difference.
        rt.offsetMin = new Vector2(0, -m_dPos.y);
        rt.offsetMax = new Vector2(m_dPos.x, 0);
        rt.localPosition = new Vector3((padding.right - padding.left) * 0.5f, (padding.top - padding.bottom) * 0.5f);
    }
}
