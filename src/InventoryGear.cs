/*
 * Equipment slot cell that shows a slot label and either an item's icon and short name or an empty
 * placeholder. Clicks go through a selection shared by every cell and a dialog-clock timer that
 * tells single from double clicks. Drags report pointer positions through onDrag and onDrop so the
 * owner can place the item.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
public class InventoryGear : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
    [SerializeField]
    float doubleClickInterval = 0.5f;

    [SerializeField]
    Text slotName;
    /// <summary>
    /// Also labels the placeholder's child text, e.g. slot "head" shows "no head".
    /// </summary>
    public string slot {
        get { return slotName.text; }
        set {
            slotName.text = value;
            Text t = emptyName.GetComponentInChildren<Text>();
            if (t != null) {
                t.text = "no " + value;
            }
        }
    }

    [SerializeField]
    Image icon;

    [SerializeField]
    Text itemName;

    [SerializeField]
    Image emptyIcon;
    /// <summary>
    /// The main icon follows the new default only while the slot is empty, so a shown item's sprite
    /// is kept.
    /// </summary>
    public Sprite defaultIcon {
        get { return emptyIcon.sprite; }
        set {
            emptyIcon.sprite = value;
            if (m_item == null) {
                icon.sprite = value;
            }
        }
    }

    [SerializeField]
    GameObject emptyName;

    [SerializeField]
    GameObject highlight;

    public System.Action<InventoryGear> onClick;
    public System.Action<InventoryGear> onDoubleClick;
    public System.Action<Vector2, InventoryGear> onDrag;
    public System.Action<Vector2, InventoryGear> onDrop;

    private static InventoryGear s_igSelected;

    MItem m_item;
    public MItem item {
        get { return m_item; }
        set {
            m_item = value;
            // Null shows the placeholder and copies its sprite into the hidden icon.
            if (m_item == null) {
                icon.gameObject.SetActive(false);
                itemName.gameObject.SetActive(false);
                emptyIcon.gameObject.SetActive(true);
                icon.sprite = emptyIcon.sprite;
                emptyName.SetActive(true);
                return;
            }
            emptyIcon.gameObject.SetActive(false);
            emptyName.SetActive(false);
            icon.gameObject.SetActive(true);
            itemName.gameObject.SetActive(true);
            icon.sprite = SpriteForItem(m_item);
            icon.color = UnityEngine.Color.white;

            // The "shortname" string is used when set, otherwise the item's full name, and either
            // goes through MCommand.MadlibString before display.
            string name = m_item.GetString("shortname", null, false);
            if (string.IsNullOrEmpty(name)) {
                name = m_item.name;
            }
            itemName.text = MCommand.MadlibString(name);
        }
    }

    public bool isNew {
        get {
            return m_fIsNew;
        }
        set {
            m_fIsNew = value;
            if (m_ator != null) {
                m_ator.SetBool("new", m_fIsNew);
            }
        }
    }

    public int invid { get; set; }

    /// <summary>
    /// Falls back to the empty-slot sprite when there is no item or it has no "icon" string.
    /// </summary>
    private Sprite SpriteForItem(MItem item) {
        if (item == null)
            return emptyIcon.sprite;

        string icon = item.GetString("icon", null, false);
        if (icon == null)
            return emptyIcon.sprite;

        return SpriteLoader.SpriteForName(icon);
    }

    void Awake() {
        Deselect();
        // Starting the last-click time more than an interval in the past keeps the first click
        // from counting as a double click.
        m_tLastClick = ClockState.T(ClockState.Clock.Dialog) - doubleClickInterval - 1.0f;
        m_ator = GetComponent<Animator>();
        if (m_ator != null) {
            m_ator.SetBool("new", m_fIsNew);
        }
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    public static void DeselectAll() {
        if (s_igSelected != null) {
            s_igSelected.Deselect();
        }
    }

    public void Deselect() {
        if (s_igSelected == this) {
            s_igSelected = null;
        }
        if (highlight != null) {
            highlight.SetActive(false);
        }
    }

    public void Select() {
        DeselectAll();
        s_igSelected = this;
        if (highlight != null) {
            highlight.SetActive(true);
        }
    }

    double m_tLastClick;
    Animator m_ator;
    private bool m_fIsNew;
    /// <summary>
    /// A click on an unselected cell selects it and counts as a single click. On the selected cell,
    /// a click more than doubleClickInterval after the last one is another single click and a
    /// closer one is a double click, e.g. with 0.5, clicks at 2.0 and 2.3 on a selected cell give a
    /// click then a double click.
    /// </summary>
    private void OnClick() {
        double now = ClockState.T(ClockState.Clock.Dialog);

        if (s_igSelected != this) {
            SoundPlayer.ButtonSelect();
            Select();
            m_tLastClick = now;
            if (onClick != null) {
                onClick(this);
            }
            return;
        }
        if (now - m_tLastClick > doubleClickInterval) {
            m_tLastClick = now;
            if (onClick != null) {
                onClick(this);
            }
            return;
        }

        // Pushing the last click far back means a third quick click starts a new pair instead of
        // firing a second double click.
        m_tLastClick = now-doubleClickInterval-1.0f;
        if (onDoubleClick != null) {
            onDoubleClick(this);
        }
    }

    bool m_fDragging;
    public void OnBeginDrag(PointerEventData ped) {
        m_fDragging = true;
        if (onDrag != null) {
            onDrag(ped.position, this);
        }
    }

    /// <summary>
    /// m_fDragging makes drag and end events with no matching begin do nothing.
    /// </summary>
    public void OnDrag(PointerEventData ped) {
        if (!m_fDragging)
            return;
        if (onDrag != null) {
            onDrag(ped.position, this);
        }
    }

    public void OnEndDrag(PointerEventData ped) {
        if (!m_fDragging)
            return;

        m_fDragging = false;
        if (onDrop != null) {
            onDrop(ped.position, this);
        }
    }
}
