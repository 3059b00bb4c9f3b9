using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a number with one Image per digit place, drawn from digitSprites (the sprites for 0 to 9).
/// places run left to right and the number is right-aligned in them: leading places that the
/// number does not reach are hidden, and digits beyond the places are dropped.
/// </summary>
public class DigitSprites : MonoBehaviour {
	public Sprite[] digitSprites;
	public Image[] places;

	int m_n;

	public int number {
		get { return m_n; }
		set {
			m_n = value;
			string str = Mathf.Max(value, 0).ToString();
			for (int i = 0; i < places.Length; i++) {
				// The digit shown in this place counts from the right: the last place is the ones.
				int iDigit = str.Length - (places.Length - i);
				places[i].gameObject.SetActive(iDigit >= 0);
				if (iDigit >= 0) places[i].sprite = digitSprites[str[iDigit] - '0'];
			}
		}
	}
}
