/*
 * Builds two sprites covering everything outside a horizontal range; the first SetEdges call
 * creates them and every call repositions them.
 */
using UnityEngine;

public class Letterbox : MonoBehaviour {
	public Sprite sprite;

	SpriteRenderer m_sprendLeft;
	SpriteRenderer m_sprendRight;

	public void SetEdges(float xLeft, float xRight) {
		if (m_sprendLeft == null) {
			var go = new GameObject("letterbox_left", typeof(SpriteRenderer));
			var xfrm = go.transform;
			xfrm.SetParent(transform, true);
			// Scales the sprite to 1024 world units on each axis; the left copy is turned 180°
			// about y so it mirrors the right one.
			xfrm.localScale = new Vector3(
				1024f * sprite.pixelsPerUnit / sprite.rect.width,
				1024f * sprite.pixelsPerUnit / sprite.rect.height,
				1f);
			xfrm.localEulerAngles = new Vector3(0f, 180f, 0f);
			m_sprendLeft = go.GetComponent<SpriteRenderer>();
			m_sprendLeft.sprite = sprite;
			m_sprendLeft.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[4];
			m_sprendLeft.sortingOrder = 32767;
		}
		if (m_sprendRight == null) {
			var go = new GameObject("letterbox_right", typeof(SpriteRenderer));
			var xfrm = go.transform;
			xfrm.SetParent(transform, true);
			xfrm.localScale = new Vector3(
				1024f * sprite.pixelsPerUnit / sprite.rect.width,
				1024f * sprite.pixelsPerUnit / sprite.rect.height,
				1f);
			m_sprendRight = go.GetComponent<SpriteRenderer>();
			m_sprendRight.sprite = sprite;
			m_sprendRight.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[4];
			m_sprendRight.sortingOrder = 32767;
		}
		// Each 1024-wide sprite sits 512 beyond its edge, so with a centered pivot its inner side
		// lands on xLeft or xRight.
		m_sprendLeft.transform.position = new Vector3(xLeft - 512f, 0f, 0f);
		m_sprendRight.transform.position = new Vector3(xRight + 512f, 0f, 0f);
	}
}
