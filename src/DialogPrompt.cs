using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Text entry prompt: a label, an InputField that starts out holding defaultOutput, and a submit
/// button. Return or the button reports the trimmed entry through onFilled, or defaultOutput when
/// the entry is empty. While it exists, only prompt keys are live (Controls.PushPrompt).
/// </summary>
public class DialogPrompt : MonoBehaviour {
	public delegate void PromptCallback(string value);

	public Text label;
	public InputField input;
	public Button submitButton;
	/// <summary>
	/// Looks picked by Configure: the one named after the style shows and the others hide; an
	/// unknown style shows the first.
	/// </summary>
	public GameObject[] styles;

	public event PromptCallback onFilled;

	string m_strDefault;
	bool m_fFilled;

	public string defaultOutput {
		get { return m_strDefault; }
		set {
			m_strDefault = value;
			input.text = value;
		}
	}

	public string text {
		get { return label.text; }
		set { label.text = value; }
	}

	public void Configure(string style) {
		if (styles == null || styles.Length == 0) return;
		bool fKnown = System.Array.Exists(styles, (gobj) => gobj.name == style);
		for (int i = 0; i < styles.Length; i++) {
			styles[i].SetActive(fKnown ? styles[i].name == style : i == 0);
		}
	}

	void Awake() {
		Controls.PushPrompt();
		if (submitButton != null) submitButton.onClick.AddListener(Submit);
	}

	void OnDestroy() {
		Controls.PopPrompt();
	}

	void Start() {
		// Selected too, so typing and the arrow keys go to the field.
		UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(input.gameObject);
		input.ActivateInputField();
	}

	void Update() {
		if (Controls.prompt.GetKeycodeDown(KeyCode.Return) || Controls.prompt.GetKeycodeDown(KeyCode.KeypadEnter)) {
			Submit();
		}
	}

	/// <summary>
	/// Reports once; the owner removes the prompt.
	/// </summary>
	public void Submit() {
		if (m_fFilled) return;
		m_fFilled = true;
		string str = input.text.Trim();
		if (str.Length == 0) str = m_strDefault;
		SoundPlayer.ButtonClick();
		if (onFilled != null) onFilled(str);
	}
}
