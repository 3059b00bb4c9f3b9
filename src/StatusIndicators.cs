/*
 * Shows one icon for each status effect the actor currently has, labelled with its count and laid
 * out in rows of two that stack upward. Each frame Update reads every known effect's count from
 * the actor, adds or updates icons for positive counts, removes the rest, and then positions the
 * icons in list order.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class StatusIndicators : MonoBehaviour {
	public float	iconGap = 5.0f;
	public float	rowGap = 5.0f;
	public Transform	iconPrefab;

	public MActor	actor {
		get; set;
	}

	private DepthSortingElement	m_dse;
	private struct Icon	{
		public string			effectid;
		public Transform		xfm;
		public SpriteRenderer	sprend;
		public Text				text;
	};
	private List<Icon>	m_aryIcon = new List<Icon>();

 	private void	Awake() {
		m_dse = GetComponent<DepthSortingElement>();
	}

	private void	Update() {
		int	i;
		int	c;
		Vector3	v;

		if (m_dse != null) {
			m_dse.enabled = true;
		}

		foreach (StatusEffectInfo	sei in StatusEffects.effects) {
 			// An effect's count is the actor's int stored under the effect id, and a missing key
 			// counts as 0.
 			int n = actor.GetInt(sei.id, 0, false);
			if (n > 0) {
				EnsureIcon(sei, n);
			} else {
				RemoveIcon(sei);
			}
		}

		i = 0;
		c = m_aryIcon.Count;
		v = Vector3.zero;
		// Each pair is centred on x = 0 with iconGap between the two sprites. For widths 1 and 2
		// with a gap of 5, cx is 8: the left icon centre sits at -3.5 and the right at +3, so the
		// inner edges are 5 apart. Each row then rises by its taller sprite plus rowGap.
		while (i < c - 1) {
			Icon	iconL = m_aryIcon[i];
			Icon	iconR = m_aryIcon[i+1];
			i += 2;

			Bounds	bndL = iconL.sprend.sprite.bounds;
			Bounds	bndR = iconR.sprend.sprite.bounds;
			float cx = bndL.size.x + bndR.size.x + iconGap;
			iconL.xfm.localPosition = v + (cx*0.5f - bndL.size.x*0.5f) * Vector3.left + bndL.size.y*0.5f * Vector3.up;
			iconR.xfm.localPosition = v + (cx*0.5f - bndR.size.x*0.5f) * Vector3.right + bndR.size.y*0.5f * Vector3.up;

			v += (Mathf.Max(bndL.size.y, bndR.size.y) + rowGap) * Vector3.up;
		}

		// When the count is odd, the last icon is centred alone on the top row.
		if (i < c) {
			Icon	icon = m_aryIcon[i];
			++i;

			Bounds	bnd = icon.sprend.sprite.bounds;
			Vector3     v2 = v + bnd.size.y * 0.5f * Vector3.up;
			icon.xfm.localPosition = v2;
		}
	}

	private void	EnsureIcon(StatusEffectInfo sei, int n) {
		int	i;
		int	c;
		Icon	icon;

		c = m_aryIcon.Count;
		for (i = 0 ; i < c ; ++i) {
			icon = m_aryIcon[i];
			if (icon.effectid == sei.id) {
				// Icon is a struct copy, but text refers to the shared component, so setting the
				// label here changes the shown icon.
				icon.text.text = n.ToString();
				return;
			}
		}

		icon = new Icon();
		icon.effectid = sei.id;
		// The icon is parented without keeping its world position, so its local layout starts from
		// the prefab's values.
		icon.xfm = GameObject.Instantiate(iconPrefab);
		icon.xfm.SetParent(transform, false);
		icon.sprend = icon.xfm.GetComponentInChildren<SpriteRenderer>();
		icon.text = icon.xfm.GetComponentInChildren<Text>();
		icon.sprend.sprite = SpriteLoader.SpriteParticleForName(sei.spriteName, -1.0f);
		icon.text.text = n.ToString();
		// A grey level of 0 gives black text and 1 gives white; Color.Lerp clamps values outside
		// that range.
		icon.text.color = Color.Lerp(Color.black, Color.white, sei.greylevel);

		m_aryIcon.Add(icon);
	}

	private void	RemoveIcon(StatusEffectInfo sei) {
		int	i;
		int	c;
		Icon	icon;

		c = m_aryIcon.Count;
		for (i = 0 ; i < c ; ++i) {
			icon = m_aryIcon[i];
			if (icon.effectid == sei.id) {
				// EnsureIcon keeps at most one icon per effect id, so the search stops at the
				// first match; later icons shift down a slot and move on the next layout pass.
				m_aryIcon.RemoveAt(i);
				GameObject.Destroy(icon.xfm.gameObject);
				break;
			}
		}
	}
}
