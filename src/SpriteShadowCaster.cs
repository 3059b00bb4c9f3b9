/*
 * Gives the ShadowCaster base one shadow quad for an opaque sprite. The sprite's texture rectangle
 * is centred by its pivot and scaled by pixelsPerUnit into four world corners. It is paired with
 * pixel texture coordinates and a face normal.
 */
using UnityEngine;

public class SpriteShadowCaster : ShadowCaster
{
	public SpriteRenderer sourceSprite;

	protected override int CShadow()
	{
        // Missing, disabled or partly transparent sprites cast nothing.
        if (sourceSprite == null || sourceSprite.sprite == null || !sourceSprite.enabled || sourceSprite.color.a < 1.0f)
            return 0;
        return 1;
	}

	protected override void GetShadowInfo(int iShadow, ref ShadowableObjectInfo soi)
	{
		CreateShadowInfo(4, ref soi);

	    soi.tex = sourceSprite.sprite.texture;
        Sprite sprite = sourceSprite.sprite;
	    Rect rect = sprite.textureRect;
        // Pivot-relative centre in pixels: rect 64x64 with pivot (32,0) gives (0,32), which is
        // 0.32 units at 100 pixels per unit.
        Vector2 vCenter = rect.size*0.5f - sprite.pivot + sprite.textureRectOffset;
        float pixelsPerUnit = sprite.pixelsPerUnit;
	    Bounds r = new Bounds(vCenter/pixelsPerUnit, rect.size/pixelsPerUnit);
		Vector3 vPos = r.center;
		Vector3 vExtents = r.extents;
		Vector3 vExtentsNeg = vExtents;
		vExtentsNeg.x = -vExtentsNeg.x;
		soi.aPos[0] = vPos + vExtents;
		soi.aPos[1] = vPos + vExtentsNeg;
		soi.aPos[2] = vPos - vExtents;
		soi.aPos[3] = vPos - vExtentsNeg;

	    Transform xfm = sourceSprite.transform;
		for (int i = 0; i < 4; i++)
		{
			soi.aPos[i] = xfm.TransformPoint(soi.aPos[i]);
		}

		// Texture coordinates are pixel positions of the rect, listed in the same corner order as
		// aPos.
		soi.aSt[0] = rect.max;
		soi.aSt[1] = new Vector2(rect.xMin, rect.yMax);
		soi.aSt[2] = rect.min;
		soi.aSt[3] = new Vector2(rect.xMax, rect.yMin);

		soi.nrm = Vector3.Cross(soi.aPos[1]-soi.aPos[0], soi.aPos[2]-soi.aPos[0]).normalized;
	}
}
