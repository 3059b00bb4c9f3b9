using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A row of optionCount Dials, each cycling through the same options (wrapping at both ends), like
/// a combination lock. A default is matched against the option text. Left and right pick a dial,
/// up and down turn it, and confirm or the submit button fires onSubmit. Prompt keys are live while
/// it exists (Controls.PushPrompt), since the dialog beneath holds the UI keys.
/// </summary>
public class Dials : MonoBehaviour {
	public Dial dialPrefab;
	public Transform dialParent;
	public Text label;
	public Button submitButton;

	public Action onSubmit;

	public int optionCount;
	public string[] defaults;
	public string[] options;

	Dial[] m_aDial = new Dial[0];
	int m_iDialCur;
	bool m_fSubmitted;

	public string text {
		get { return label.text; }
		set { label.text = value; }
	}

	public string[] currentValues {
		get { return Array.ConvertAll(m_aDial, (dial) => options[dial.value]); }
	}

	public int[] currentIndexes {
		get { return Array.ConvertAll(m_aDial, (dial) => dial.value); }
	}

	public void Init() {
		m_aDial = new Dial[optionCount];
		for (int i = 0; i < optionCount; i++) {
			Dial dial = Instantiate(dialPrefab);
			dial.transform.SetParent(dialParent, false);
			dial.onValueChange = OnDialValueChange;
			int iDefault = (defaults != null && i < defaults.Length) ? Array.IndexOf(options, defaults[i]) : -1;
			dial.SetIndex(Mathf.Max(iDefault, 0));
			m_aDial[i] = dial;
		}
	}

	void OnDialValueChange(int current, int delta, out int next, out string text) {
		int c = options.Length;
		next = c == 0 ? 0 : ((current + delta) % c + c) % c;
		text = c == 0 ? "" : options[next];
	}

	void Awake() {
		Controls.PushPrompt();
		if (submitButton != null) submitButton.onClick.AddListener(Submit);
	}

	void OnDestroy() {
		Controls.PopPrompt();
	}

	void Update() {
		if (m_aDial.Length == 0) return;
		if (Controls.prompt.GetKeyDown(Key.UI_Left)) m_iDialCur = Mathf.Max(m_iDialCur - 1, 0);
		if (Controls.prompt.GetKeyDown(Key.UI_Right)) m_iDialCur = Mathf.Min(m_iDialCur + 1, m_aDial.Length - 1);
		if (Controls.prompt.GetKeyDown(Key.UI_Up)) m_aDial[m_iDialCur].ChangeValue(1);
		if (Controls.prompt.GetKeyDown(Key.UI_Down)) m_aDial[m_iDialCur].ChangeValue(-1);
		if (Controls.prompt.GetKeyDown(Key.UI_Confirm)) Submit();
	}

	/// <summary>
	/// Fires once; the owner removes the dials.
	/// </summary>
	public void Submit() {
		if (m_fSubmitted) return;
		m_fSubmitted = true;
		SoundPlayer.ButtonClick();
		if (onSubmit != null) onSubmit();
	}
}
