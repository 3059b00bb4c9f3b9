/*
 * Each frame passes the four local corners of its rect to SetPoly in the order min, bottom-right,
 * max and top-left, and skips objects without a RectTransform.
 */
using UnityEngine;

[ExecuteInEditMode]
public class RectShootable : Shootable
{
    Vector2[] aPos = new Vector2[4];

    void Update()
    {
        RectTransform rt = transform as RectTransform;
        if (rt == null)
            return;

        Rect rect = rt.rect;
        aPos[0] = rect.min;
        aPos[2] = rect.max;
        aPos[1].x = aPos[2].x;
        aPos[1].y = aPos[0].y;
        aPos[3].x = aPos[0].x;
        aPos[3].y = aPos[2].y;
        SetPoly(aPos);
    }
}
