using UnityEngine;

/// <summary>
/// Puts the TextMesh on this object under FontSwitcher, as WolText does for UI text: it registers
/// in Awake, leaves in OnDestroy, and takes the chosen font with its size offset.
/// </summary>
[RequireComponent(typeof(TextMesh))]
public class WolTextMesh : MonoBehaviour {
	TextMesh m_textmesh;

	/// <summary>
	/// The authored size, so size offsets never accumulate across SetFont calls.
	/// </summary>
	int m_sizeBase;

	void Awake() {
		m_textmesh = GetComponent<TextMesh>();
		m_sizeBase = m_textmesh.fontSize;
		FontSwitcher.AddTextMesh(this);
	}

	void OnDestroy() {
		FontSwitcher.RemoveTextMesh(this);
	}

	public void SetFont(Font font, int sizeOffset) {
		m_textmesh.font = font;
		m_textmesh.fontSize = m_sizeBase + sizeOffset;
	}
}
