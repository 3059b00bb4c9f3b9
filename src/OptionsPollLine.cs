/*
 * Draws one poll option as a bar whose width is its share of cMax and whose colour is its ratio to
 * cMost, and skips redrawing when all three counts match the cached ones.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsPollLine : MonoBehaviour
{
	public Image fillBar;
	public Text voteCount;
	public Gradient fillGradient;

	RectTransform m_rtSelf;
	RectTransform m_rtFill;

	void Awake()
	{
		m_rtSelf = transform as RectTransform;
		m_rtFill = fillBar.transform as RectTransform;
	}

	void OnDisable()
	{
		// Clearing the cache to -1 makes the first Set after re-enabling redraw, even with
		// unchanged counts.
		m_cPrev = -1;
		m_cMostPrev = -1;
		m_cMaxPrev = -1;
	}

	public void Set(string str, int c, int cMost, int cMax)
	{
		// do nothing if no material change
		if ((c == m_cPrev) && (cMost == m_cMostPrev) && (cMax == m_cMaxPrev))
			return;

		Debug.Log("poll option: new values [" + str + ", " + c + ", " + cMost + ", " + cMax + "]");

		Awake();

		m_cPrev = c;
		m_cMostPrev = cMost;
		m_cMaxPrev = cMax;

		// c < 0 means zero the bar
		if (c < 0)
		{
			voteCount.text = null;
			m_rtFill.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0);
			return;
		}

		voteCount.text = str;


		// For c=3 and cMax=12 the fill's right anchor sits at 0.25 of the line, and cMost=6 picks
		// the gradient colour at 0.5.
		float udxFill = cMax > 0 ? ((float) c / (float) cMax) : 0;
		m_rtFill.anchorMin = Vector2.zero;
		m_rtFill.anchorMax = new Vector2(udxFill, 1);
		m_rtFill.sizeDelta = Vector2.zero;

		if (fillGradient != null)
		{
			float uFill = cMost > 0 ? Mathf.Clamp01((float)c / (float)cMost) : 0;
			fillBar.color = fillGradient.Evaluate(uFill);
		}
	}
	int m_cPrev = -1;
	int m_cMostPrev = -1;
	int m_cMaxPrev = -1;
}
