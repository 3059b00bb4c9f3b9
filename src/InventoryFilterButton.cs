/*
 * Displays one inventory filter's icon on a button and, when pressed, hands itself to onClick so
 * the listener can read its filter and act on it.
 */
using UnityEngine;
using UnityEngine.UI;
public class InventoryFilterButton : MonoBehaviour {
    public Image frameImage;
    public Image iconImage;

    Inventory.FilterDesc m_fd;
    public Inventory.FilterDesc filter {
        get { return m_fd; }
        set {
            m_fd = value;
            iconImage.sprite = m_fd.icon;
        }
    }

    public System.Action<InventoryFilterButton> onClick;

    void Awake() {
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    void OnClick() {
        if (onClick != null) {
            onClick(this);
        }
    }
}
