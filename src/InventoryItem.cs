/*
 * Inventory list entry that shows an item's name, icon, count, equipped marker and new-item
 * animation, with one entry selected at a time through a shared static. Every click selects the
 * entry, then fires onClick, or onDoubleClick when it comes within doubleClickInterval of the
 * previous click. Drags along dragAxis become item drags reported through onDrag and onDrop, while
 * drags across it go to an enclosing ScrollRect until the pointer moves far enough along the axis
 * to take over.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
public class InventoryItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler {
    [SerializeField]
    Image icon;

    [SerializeField]
    Text title;

    [SerializeField]
    Image highlightImage;

    [SerializeField]
    Color highlightColor = Color.gray;

    [SerializeField]
    Text quantityText;

    [SerializeField]
    Color unhighlightColor = Color.clear;

    [SerializeField]
    Link tooltipLink;

    [SerializeField]
    GameObject equippedIndicator;

    [SerializeField]
    string equippedText;

    [SerializeField]
    float doubleClickInterval = 0.5f;

    /// <summary>
    /// dragAxis is the local direction of an item drag. dragAngleCosThresh bounds the absolute dot
    /// product of the drag direction with it, and liveDragDistanceThresh is how far along it, in
    /// local units, a scroll may move before the item drag takes over.
    /// </summary>
    public Vector2 dragAxis = Vector2.right;
    public float dragAngleCosThresh = 0.17364818f;
    public float liveDragDistanceThresh = 20f;

    public static InventoryItem selected {
        get;
        private set;
    }

    MItem m_item;
    public MItem item {
        get { return m_item; }
        set {
            m_item = value;
            UpdateName();
        }
    }

    /// <summary>
    /// Equipped entries with a non-empty equippedText get it on a second title line. The tooltip
    /// link carries the name after a "literal:" prefix, and both are cleared when there is no item.
    /// </summary>
    void UpdateName() {
        if (m_item != null) {
            string name = MCommand.MadlibString(m_item.name);
            if (!string.IsNullOrEmpty(equippedText) && m_fEquipped) {
                title.text = name + "\n" + equippedText;
            } else {
                title.text = name;
            }
            if (tooltipLink != null) {
                tooltipLink.href = "literal:" + name;
            }
        } else {
            title.text = null;
            if (tooltipLink != null) {
                tooltipLink.href = null;
            }
        }
    }

    public Sprite sprite {
        get { return icon.sprite; }
        set { icon.sprite = value; }
    }


    int m_c;
    public int quantity {
        get { return m_c; }
        set {
            m_c = value;
            if (quantityText != null) {
                // A count of one hides the label; any other value, including zero, shows the
                // number.
                if (m_c == 1) {
                    quantityText.gameObject.SetActive(false);
                } else {
                    quantityText.gameObject.SetActive(true);
                    quantityText.text = m_c.ToString();
                }
            }
        }
    }

    bool m_fIsNew;
    public bool isNew {
        get {
            return m_fIsNew;
        }
        set {
            m_fIsNew = value;
            if (m_ator != null) {
                ExtensionMethods.SetBoolSafe(m_ator, "new", m_fIsNew, null);
            }
        }
    }

    public int invid { get; set; }

    public string text
    {
        get
        {
            return title.text;
        }
    }

    Inventory.Style m_style;
    public Inventory.Style style
    {
        get
        {
            return m_style;
        }
        set
        {
            m_style = value;
            // NoNames hides the title and shows the tooltip link, and any other style does the
            // reverse.
            title.gameObject.SetActive(m_style != Inventory.Style.NoNames);
            if (tooltipLink != null) {
                tooltipLink.gameObject.SetActive(m_style == Inventory.Style.NoNames);
            }
        }
    }

    bool m_fEquipped;
    public bool equipped
    {
        get
        {
            return m_fEquipped;
        }
        set
        {
            m_fEquipped = value;
            if (equippedIndicator != null)
            {
                equippedIndicator.SetActive(m_fEquipped);
            }
            // The title depends on this flag only when equippedText is set, so the rebuild is
            // skipped otherwise.
            if (!string.IsNullOrEmpty(equippedText))
            {
                UpdateName();
            }
        }
    }

    void Awake() {
        Deselect();
        m_tLastClick = ClockState.T(ClockState.Clock.Dialog) - doubleClickInterval - 1.0f;
        m_ator = GetComponent<Animator>();
        if (m_ator != null) {
            ExtensionMethods.SetBoolSafe(m_ator, "new", m_fIsNew, null);
        }
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    public static void DeselectAll() {
        if (selected != null) {
            selected.Deselect();
        }
    }

    public void Deselect() {
        if (selected == this)
        {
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

    public System.Action<InventoryItem> onDoubleClick;
    public System.Action<InventoryItem> onClick;
    public System.Action<Vector2, InventoryItem> onDrag;
    public System.Action<Vector2, InventoryItem> onDrop;

    double m_tLastClick;
    Animator m_ator;
    void OnClick() {
        double now = ClockState.T(ClockState.Clock.Dialog);

        Select();

        // E.g. with an interval of 0.5, clicks at 10.0 and 10.3 are 0.3 apart, a double click. The
        // time is then reset to 8.8, so a third click at 10.5 (1.7 later) is single.
        if (now - m_tLastClick <= doubleClickInterval) {
            m_tLastClick = now-doubleClickInterval-1.0f;
            HandleDoubleClick();
            return;
        }
        m_tLastClick = now;
        HandleClick();
    }

    void HandleDoubleClick() {
        if (onDoubleClick != null) {
            onDoubleClick(this);
        }
    }

    void HandleClick() {
        if (onClick != null) {
            onClick(this);
        }
    }

    bool m_fDragging;
    ScrollRect m_scroll;
    public void OnBeginDrag(PointerEventData ped) {
        // The drag's start direction is compared to dragAxis: moving along it gives an absolute
        // dot near 1 and starts an item drag, and moving across it gives near 0 and tries the
        // scroll view first.
        if (Mathf.Abs(Vector2.Dot((ped.position-ped.pressPosition).normalized, dragAxis)) < dragAngleCosThresh)
        {
            if (m_scroll == null)
            {
                m_scroll = GetComponentInParent<ScrollRect>();
            }
            if (m_scroll != null && m_scroll.viewport != null && m_scroll.content != null)
            {
                // A negative size means the content exceeds the viewport, e.g. a viewport 300 high
                // and content 500 high gives -200, so a vertical ScrollRect can scroll and gets
                // the drag; otherwise the item drag starts.
                Vector2 size = m_scroll.viewport.rect.size - m_scroll.content.rect.size;
                if ((m_scroll.horizontal && size.x < 0) || (m_scroll.vertical && size.y < 0))
                {
                    m_scroll.OnBeginDrag(ped);
                    return;
                }
            }
        }
        m_fDragging = true;
        if (onDrag != null) {
            onDrag(ped.position, this);
        }
    }

    public void OnDrag(PointerEventData ped) {
        if (m_fDragging)
        {
            if (onDrag != null)
            {
                onDrag(ped.position, this);
            }
        }
        else
        {
            // The offset from the press point is taken into local space and projected on dragAxis,
            // so a scroll that drifts more than liveDragDistanceThresh along the axis turns into
            // an item drag.
            Vector2 delta = ped.position-ped.pressPosition;
            if (Mathf.Abs(Vector2.Dot(transform.InverseTransformVector(delta), dragAxis)) > liveDragDistanceThresh)
            {
                if (m_scroll != null)
                {
                    // Ends the scroll the ScrollRect was given before the item drag takes over.
                    m_scroll.OnEndDrag(ped);
                }
                m_fDragging = true;
                if (onDrag != null)
                {
                    onDrag(ped.position, this);
                }
            }
            else if (m_scroll != null)
            {
                m_scroll.OnDrag(ped);
            }
        }
    }

    public void OnEndDrag(PointerEventData ped) {
        if (m_fDragging)
        {
            m_fDragging = false;
            if (onDrop != null)
            {
                onDrop(ped.position, this);
            }
        }
        else if (m_scroll != null)
        {
            // Ends the scroll view's drag when the item never took over, so the ScrollRect is not
            // left mid-drag.
            m_scroll.OnEndDrag(ped);
        }
    }
}
