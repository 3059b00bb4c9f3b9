/*
 * Clears every child of this object and scatters up to count randomly chosen sprites over an x
 * range and a z range of 0 to 384, at Start and on each Repopulate call. The sprite list is loaded
 * from spriteNames once and cached. Each placement gets up to three attempts and is rejected when
 * its footprint overlaps one already placed or fails the Waa check, so fewer than count objects
 * may result. Placed objects can get box colliders and shadow casters, and the method ends by
 * requesting one forced depth-sorting pass.
 */
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
	public string[] spriteNames;
	public int count;
	public uint seed;
	public bool hasColliders;
	public bool hasShadows;

	const int MAX_PLACEMENT_ATTEMPTS = 3;
	/// <summary>
	/// Stays null until the first Repopulate and is then reused, so later changes to spriteNames
	/// are not picked up.
	/// </summary>
	List<Sprite> m_arySpr = null;
	Rando m_rando = new Rando();

	void Start ()
	{
		Repopulate();
	}

	/// <summary>
	/// Names for which SpriteLoader returns null are skipped; null or empty input yields an empty
	/// list.
	/// </summary>
	List<Sprite> LoadSpriteArray(string[] aStr)
	{
		List<Sprite> arySpr = new List<Sprite>();
		if(aStr == null || aStr.Length == 0)
			return arySpr;

		for(int i = 0; i < aStr.Length; i++)
		{
			string strSpriteName = aStr[i];
			var sprite = SpriteLoader.SpriteForName(strSpriteName, -1f);
			if(sprite != null) {

				arySpr.Add(sprite);
			}
		}
		return arySpr;
	}

	public void Repopulate()
	{
		Transform t = this.transform;

		// tear down old clutter.
		while(t.childCount > 0)
		{
			Transform tChild = t.GetChild(0);
			// Destroy is deferred to the end of the frame, so the child is detached first to make
			// childCount drop now and let the loop end.
			tChild.SetParent(null);
			GameObject.Destroy(tChild.gameObject);
		}

		if(m_arySpr == null)
			m_arySpr = LoadSpriteArray(spriteNames);

		if(m_arySpr == null || m_arySpr.Count == 0)
			return;

		float left = 0;
		// Without a Waa instance the x range defaults to 0 to 1024.
		float right = 1024;
		if(Waa.instance != null)
		{
			left = Waa.instance.leftGeom16by9;
			right = Waa.instance.rightGeom16by9;
		}

		// The random sequence is restarted on every call, so each repopulation draws from the same
		// sequence for a given seed.
		m_rando.Seed(seed);

		int x1 = (int)left;
		int x2 = (int)right;
		int dx = x2 - x1;

		int z1 = 0;
		int dz = 384 - z1;


		Vector3 rotZero = new Vector3(12,0,0);

		List<Rect> aryRect = new List<Rect>();

		for(int i = 0; i < count; i++)
		{

			for(int iTry = 0; iTry < MAX_PLACEMENT_ATTEMPTS; ++iTry)
			{
				// A new sprite is picked on every attempt, so a retry can use a different sprite.
				int iSpr = m_rando.NRand(m_arySpr.Count);
				Vector2 dPos = m_arySpr[iSpr].bounds.size;

				float dx_unit = dPos.x;
				// Footprint is the sprite width by one unit of depth; with colliders a 3-unit-wide
				// sprite gets a 4 by 16 rectangle.
				float dz_unit = 1;

				// anything with colliders requires bigger dx, dz to ensure there's properly a gap.
				if(hasColliders)
				{
					dx_unit += 1; // a 1 unit gap for colliders.
					dz_unit += 15; // 15 unit of gap for colliders.
				}

				Vector3 pos;
				pos.x = x1 + m_rando.NRand(dx);
				pos.y = WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
				pos.z = z1 + m_rando.NRand(dz);

				Rect rectPos = new Rect(new Vector2(pos.x, pos.z), new Vector2(dx_unit, dz_unit));

				bool fHasIntersection = false;
				for(int j = 0; j < aryRect.Count; j++)
				{
					Rect rectCheck = aryRect[j];
					if(rectPos.FIsIntersecting(rectCheck))
					{
						fHasIntersection = true;
						break;
					}
				}
				if(fHasIntersection)
					continue;

				// Check global intersection
				if(Waa.instance != null && Waa.instance.FIsIntersecting(pos, dx_unit * 0.5f, dz_unit * 0.5f))
					continue;

				aryRect.Add(rectPos);


				// The recorded footprint keeps the unshifted x; only the object itself is moved
				// left by half the sprite width.
				pos.x += -dPos.x * 0.5f;

				GameObject go = new GameObject("clutter_" + i.ToString(),
				                               new System.Type[] { typeof(SpriteRenderer),
						typeof(DepthSortingElement),
				                  });
				Transform tGo = go.transform;
				tGo.SetParent(t);
				tGo.position = pos;
				tGo.eulerAngles = rotZero;

				SpriteRenderer sre = go.GetComponent<SpriteRenderer>();
				sre.sprite = m_arySpr[iSpr];

				if(hasColliders)
				{
					BoxCollider bc = go.AddComponent<BoxCollider>();
					// The collider sits at half the sprite size, offset 2.5 units along z.
					Vector3 pos2 = dPos * 0.5f;
					pos2.z = -2.5f;
					bc.center = pos2;

					Vector3 size = new Vector3(dx_unit, dPos.y  + 1, dz_unit);
					bc.size = size;

					go.layer = WorldConstants.COLLIDER_LAYER;
				}

				// Shadows are only cast when a Waa is in the scene.
				if(hasShadows && Waa.instance != null && Waa.instance.spriteShadowPrefab != null)
				{
					if(Waa.instance.isDark == true)
					{
						SpriteShadowCaster shadowCaster = GameObject.Instantiate<SpriteShadowCaster>(Waa.instance.spriteShadowPrefab);
						shadowCaster.name = go.name;
						shadowCaster.sourceSprite = sre;
						// The shadow is parented to this root, not to the clutter object, so the
						// teardown loop removes it with the rest.
						shadowCaster.transform.SetParent(transform, false);
						shadowCaster.transform.localPosition = tGo.localPosition + Vector3.right*(dPos.x/2) - Vector3.up * WorldConstants.ELEMENT_SPRITE_Y_OFFSET;
					}
				}

				// A successful placement ends the retries for this item.
				break;
			}
		}

		DepthSortingManager.ForceUpdateOneTime();
	}

}
