/*
 * Shows an item's equip state on a button: the equipped and cursed flags pick which of four marker
 * objects is visible, and a curse locks the button and its context controls. A click does not flip
 * the flag; it reports the requested opposite state through onClick, and the display changes only
 * when a caller sets isEquipped.
 */
using UnityEngine;
using UnityEngine.UI;
public class InventoryEquipUnequipButton : MonoBehaviour {
    public GameObject equippedObject;
    public GameObject unequippedObject;
    public GameObject cursedEquippedObject;
    public GameObject cursedUnequippedObject;
    public GameObject contextControls;

    bool m_fEquipped;
    bool m_fCursed;

    public bool isEquipped {
        get { return m_fEquipped; }
        set {
            m_fEquipped = value;
            UpdateObjects();
        }
    }

    public bool isCursed {
        get { return m_fCursed; }
        set {
            m_fCursed = value;
            UpdateObjects();
        }
    }

    /// <summary>
    /// At most one of the assigned markers is active, e.g. equipped and cursed shows only
    /// cursedEquippedObject. m_btn stays null until Awake, so calls made before that skip the
    /// button.
    /// </summary>
    void UpdateObjects() {
        if (m_btn != null)
            m_btn.interactable = !m_fCursed;
        if (contextControls != null) {
            ControlLegend cl = contextControls.GetComponent<ControlLegend>();
            if (cl != null)
                cl.enableSelf = !m_fCursed;
            else
                contextControls.SetActive(!m_fCursed);
        }
        if (equippedObject != null)
            equippedObject.SetActive(m_fEquipped && !m_fCursed);
        if (unequippedObject != null)
            unequippedObject.SetActive(!m_fEquipped && !m_fCursed);
        if (cursedEquippedObject != null)
            cursedEquippedObject.SetActive(m_fCursed && m_fEquipped);
        if (cursedUnequippedObject != null)
            cursedUnequippedObject.SetActive(m_fCursed && !m_fEquipped);
    }

    public System.Action<bool> onClick;

    Button m_btn;
    void Awake() {
        m_btn = GetComponent<Button>();
        m_btn.onClick.AddListener(OnClick);
    }

    public void OnClick() {
        if (onClick != null) {
            onClick(!isEquipped);
        }
    }
}
