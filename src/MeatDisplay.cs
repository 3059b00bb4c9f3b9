/*
 * Shows the player's meat count in a text label, polling MPlayer.instance every frame and
 * rewriting the text only when the count changes.
 */
using UnityEngine;
using UnityEngine.UI;

public class MeatDisplay : MonoBehaviour {
	public Text meatText;
	public string format = ":{0}";

	void Start() {
		UpdateMeat();
	}

	void Update() {
		UpdateMeat();
	}

	#region private 

	int m_meatPrev = -1;

	void UpdateMeat() {
		if (MPlayer.instance == null) {
			return;
		}
		int meat = MPlayer.instance.meat;
		if (meat == m_meatPrev) {
			return;
		}
		m_meatPrev = meat;
		meatText.text = string.Format(format, meat);
	}

	#endregion
}
