/*
 * Map marker whose click is forwarded to onClick. Its newLabel blinks while isNew, stays on while
 * the icon is only unvisited, and is hidden otherwise. Setting either flag refreshes the label at
 * once, and Update keeps the blink going from the dialog clock.
 */
using UnityEngine;
using UnityEngine.UI;

public class MapIcon : MonoBehaviour {
    public Text label;
	public Image icon;
	public GameObject newLabel;

    public float newOnTime = 0.5f;
    public float newOffTime = 0.25f;
    public float focusedScale = 1.2f;

    public delegate void del_onClick(MapIcon micon);
	public del_onClick onClick;

	/// <summary>
	/// Dialog clock time at Awake; the blink phase is measured from it.
	/// </summary>
	double m_tStart;
    bool m_fIsNew;
    bool m_fIsUnvisited;

    public void OnButton() {
        if (onClick != null) {
            onClick(this);
        }
    }

    // Sprite prefab
    public Sprite sprite {
        get {
            return this.icon.sprite;
        }
        set {
            this.icon.sprite = value;
        }
    }

    // Label prefab
    public string text {
        get {
            return this.label.text;
        }
        set {
            this.label.text = value;
        }
    }

    // Identifier of anything
    public string id { get; set; }

    // WAA this icon takes you to
    public string waaid { get; set; }

    // Region this icon is in
    public string region { get; set; }

    // World space position
    public Vector2 posWorld { get; set; }

    // Can you drag this thing
    public bool isMovable { get; set; }

    // Is this the first time this map icon has been shown
    public bool isNew {
        set {
            m_fIsNew = value;
            UpdateLabel();
        }
        get {
            return m_fIsNew;
        }
    }

	public bool isUnvisited {
		set {
			m_fIsUnvisited = value;
			UpdateLabel();
		}
		get {
			return m_fIsUnvisited;
		}
	}

    void Awake() {
        m_tStart = ClockState.T(ClockState.Clock.Dialog);
    }

    void Update() {
        UpdateLabel();
    }

	/// <summary>
	/// With the defaults the cycle is 0.75 s. At 1.0 s after Awake the fraction is 0.333, under 0.5
	/// / 0.75 = 0.667, so the label shows; at 1.2 s it is 0.6 and still on; at 1.3 s it is 0.733
	/// and hidden.
	/// </summary>
	void UpdateLabel() {
		if (isNew) {
			var tCycle = this.newOnTime + this.newOffTime;
			var fCurrent = (float)(ClockState.T(ClockState.Clock.Dialog) - m_tStart) / tCycle;
			fCurrent = fCurrent - Mathf.Floor(fCurrent);
			bool fShowLabel = fCurrent < this.newOnTime / tCycle;
			this.newLabel.SetActive(fShowLabel);
		} else if (isUnvisited) {
			this.newLabel.SetActive(true);
		} else {
			this.newLabel.SetActive(false);
		}
	}
}
