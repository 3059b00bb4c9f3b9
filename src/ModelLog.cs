/*
 * Copies lines from MLog.Instance into a scrolling stack of Text areas, keeping each area under
 * maxCharactersPerArea by cloning textArea when one fills. Each frame it first clears everything
 * when the log's cleanupVersion changes, then appends any lines past m_cLineCur.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ModelLog : MonoBehaviour {
	public ScrollRect scrollRect;
	public Text textArea;
	public int maxCharactersPerArea = 2000;

	#region Unity

	void Update() {
		int draftVer = MLog.Instance.cleanupVersion;
		if (draftVer != m_nCleanupVersionLast) {
			m_nCleanupVersionLast = draftVer;
			foreach (Text text in m_aryText) {
				if (text == textArea) {
					text.text = "";
				} else {
					Destroy(text.gameObject);
				}
			}
			m_aryText.Clear();
			m_cLineCur = 0;
			m_textCur = null;
		}

		int lines = MLog.Instance.lines;
		// The snap to the bottom runs on the frame after new lines are appended, because the flag
		// is set inside the append loop below.
		if (m_fScrollDown) {
			m_fScrollDown = false;
			scrollRect.verticalNormalizedPosition = 0;
		}
		while (m_cLineCur < lines) {
			m_fScrollDown = true;
			if (m_textCur == null) {
				m_textCur = textArea;
				m_textCur.text = "";
				m_aryText.Add(textArea);
			}
			string str = MLog.Instance.GetLog(m_cLineCur, 1);
			m_cLineCur++;
			while (str.Length > 0) {
				// The minus one leaves room for the '\n' separator; with 2000 and 1990 characters
				// present, a 9-character line fits and makes exactly 2000.
				if (m_textCur.text.Length + str.Length <= maxCharactersPerArea - 1) {
					if (string.IsNullOrEmpty(m_textCur.text)) {
						m_textCur.text = str;
					} else {
						m_textCur.text += '\n' + str;
					}
					break;
				}
				m_textCur = Instantiate(textArea.gameObject).GetComponent<Text>();
				m_textCur.transform.SetParent(textArea.transform.parent, false);
				m_aryText.Add(m_textCur);
				if (str.Length <= maxCharactersPerArea) {
					m_textCur.text = str;
					break;
				}
				// Searches backward from index maxCharactersPerArea for a newline so the first
				// chunk is at most that long; failing that it breaks at the first later newline,
				// and with no newline the whole string goes into one area.
				int iBreak = str.LastIndexOf('\n', maxCharactersPerArea, maxCharactersPerArea - 1);
				if (iBreak < 0) {
					iBreak = str.IndexOf('\n', maxCharactersPerArea);
				}
				if (iBreak < 0) {
					m_textCur.text = str;
					break;
				}
				m_textCur.text = str.Substring(0, iBreak);
				str = str.Substring(iBreak + 1);
			}
		}
	}

	#endregion

	#region Privateish

	List<Text> m_aryText = new List<Text>();
	int m_cLineCur;
	Text m_textCur;
	int m_nCleanupVersionLast = -1;
	bool m_fScrollDown;
	#endregion
}
