/*
 * Shows the name part of the last saved game's file name, parsing again only when that string
 * changes.
 */
using UnityEngine;
using UnityEngine.UI;

public class LastSavedGameNameText : MonoBehaviour {
	public Text nameText;

	string m_strSaveLast;

	void Awake() {
		UpdateName();
	}

	void Update() {
		UpdateName();
	}

	void UpdateName() {
		var strSave = SavedGame.StrLastSaved();
		if (strSave == m_strSaveLast) {
			return;
		}
		m_strSaveLast = strSave;

		// strip save- or save and _date.json
		var iSave = m_strSaveLast.IndexOf("save");
		if (iSave < 0) {
			return;
		}
		// Skips "save" and one separator: "save_mygame.json" gives index 5 and shows "mygame",
		// "save-foo-123" shows "foo".
		iSave += 5;
		if (iSave >= m_strSaveLast.Length) {
			return;
		}
		int iEnd;
		if (m_strSaveLast[iSave - 1] == '-') {
			iEnd = m_strSaveLast.LastIndexOf('-');
		} else if (m_strSaveLast[iSave - 1] == '_') {
			if (m_strSaveLast.EndsWith(".json")) {
				iEnd = m_strSaveLast.Length - 5;
			} else {
				iEnd = m_strSaveLast.Length;
			}
		} else {
			iEnd = m_strSaveLast.Length;
		}
		nameText.text = m_strSaveLast.Substring(iSave, iEnd - iSave);
	}
}
