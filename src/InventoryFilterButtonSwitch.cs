/*
 * Filter tab that shows a filter's icon and title and keeps a single highlighted tab across all
 * instances through a static selection. Select clears the previous tab first, and a click only
 * reports to onClick, so the listener decides whether to call Select.
 */
using UnityEngine;
using UnityEngine.UI;
public class InventoryFilterButtonSwitch : MonoBehaviour {
    private static InventoryFilterButtonSwitch s_selected;

    public Color highlightColor = Color.gray;
    public Color unhighlightColor = Color.clear;

    public static InventoryFilterButtonSwitch selected {
        get { return s_selected; }
        private set { s_selected = value; }
    }

    public static void DeselectAll() {
        if (selected != null) {
            selected.Deselect();
        }
    }

    /// <summary>
    /// Resets the colour even when another tab is selected, but clears the shared selection only if
    /// it points at this tab.
    /// </summary>
    public void Deselect() {
        if (selected == this) {
            selected = null;
        }
        if (highlightImage != null) {
            highlightImage.color = unhighlightColor;
        }
    }

    public void Select() {
        DeselectAll();
        selected = this;
        if (highlightImage != null) {
            highlightImage.color = highlightColor;
        }
    }

    public Image iconImage;
    public Text titleText;
    public Image highlightImage;

    Inventory.FilterDesc m_fd;
    public Inventory.FilterDesc filter {
        get { return m_fd; }
        set {
            m_fd = value;
            iconImage.sprite = m_fd.icon;
            titleText.text = m_fd.title;
        }
    }

    public int index { get; set; }
    Button m_btn;
    /// <summary>
    /// Reads and writes the Button found in Awake, so it cannot be used before Awake runs.
    /// </summary>
    public bool interactable {
        get { return m_btn.interactable; }
        set { m_btn.interactable = value; }
    }

    public System.Action<InventoryFilterButtonSwitch> onClick;

    void Awake() {
        m_btn = GetComponent<Button>();
        m_btn.onClick.AddListener(OnClick);
    }

    void OnClick() {
        if (onClick != null) {
            onClick(this);
        }
    }
}
