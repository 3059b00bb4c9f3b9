/*
 * Keeps one shop entry's labels, icon and highlight in step with its values, and tracks a single
 * selection shared by every entry. Each entry adds itself to a static list in Awake and removes
 * itself in OnDestroy, and Navigate searches that list by screen position. SetSelected is the one
 * place the selection changes: it moves the highlight from the old entry to the new one and then
 * raises onItemSelected. OnClick, Select, DeselectAll and Navigate all go through it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class NpcStoreItem : MonoBehaviour
{
    public delegate void HandleItemSelected(NpcStoreItem item);

    public Text titleText;

    public Text priceText;

    public Text quantityText;

    public GameObject quantityBox;

    public Image iconImage;

    public Image highlightImage;

    private MItem m_item;

    private int m_meat;

    /// <summary>
    /// Starts at int.MinValue so that the first assignment of any other value passes the change
    /// check in quantity and refreshes the display.
    /// </summary>
    private int m_nQty = int.MinValue;

    /// <summary>
    /// The single selection shared by all entries. OnDestroy also clears it, without raising
    /// onItemSelected.
    /// </summary>
    private static NpcStoreItem s_nsiSelected = null;

    /// <summary>
    /// Every entry whose Awake has run and whose OnDestroy has not. Navigate reads it.
    /// </summary>
    private static List<NpcStoreItem> s_aryNsi = new List<NpcStoreItem>();

    public MItem item
    {
        get
        {
            return this.m_item;
        }
        set
        {
            this.m_item = value;
        }
    }

    public string title
    {
        get
        {
            return this.titleText.text;
        }
        set
        {
            this.titleText.text = value;
        }
    }

    public int meat
    {
        get
        {
            return this.m_meat;
        }
        set
        {
            this.m_meat = value;
            this.priceText.text = this.m_meat.ToString();
        }
    }

    public int quantity
    {
        get
        {
            return this.m_nQty;
        }
        set
        {
            // The display is only touched when the value changes. A negative value shows "*". A
            // value of 0 or 1 hides the box and leaves its old text. A value of 2 or more shows
            // the number, for example 5 shows "5".
            if (this.m_nQty != value)
            {
                this.m_nQty = value;
                if (this.m_nQty < 0)
                {
                    this.quantityText.text = "*";
                    this.quantityBox.SetActive(true);
                }
                else if (this.m_nQty < 2)
                {
                    this.quantityBox.SetActive(false);
                }
                else
                {
                    this.quantityText.text = this.m_nQty.ToString();
                    this.quantityBox.SetActive(true);
                }
            }
        }
    }

    public Sprite icon
    {
        get
        {
            return this.iconImage.sprite;
        }
        set
        {
            this.iconImage.sprite = value;
        }
    }

    public bool isStoreItem { get; set; }

    public bool isEquipped { get; set; }

    public bool isSelected
    {
        get
        {
            return NpcStoreItem.selected == this;
        }
    }

    public static NpcStoreItem selected
    {
        get
        {
            return NpcStoreItem.s_nsiSelected;
        }
    }

    /// <summary>
    /// Raised by SetSelected only when the selection really changes. It receives the new entry, or
    /// null after DeselectAll.
    /// </summary>
    public static event HandleItemSelected onItemSelected;

    public static void DeselectAll()
    {
        NpcStoreItem.SetSelected(null);
    }

    public static void SetSelected(NpcStoreItem nsi)
    {
        // Selecting the entry that is already selected returns at once, with no highlight change
        // and no event.
        if (!(nsi == NpcStoreItem.s_nsiSelected))
        {
            if (NpcStoreItem.s_nsiSelected != null)
            {
                NpcStoreItem.s_nsiSelected.SetHighlightAlpha(0f);
            }
            NpcStoreItem.s_nsiSelected = nsi;
            if (nsi != null)
            {
                nsi.SetHighlightAlpha(1f);
            }
            if (NpcStoreItem.onItemSelected != null)
            {
                NpcStoreItem.onItemSelected(nsi);
            }
        }
    }

    /// <summary>
    /// Picks the entry to move to from world positions. Only entries at least 1 unit ahead along
    /// the direction count, and among them the one closest to the line of travel wins. If none is
    /// ahead, vertical moves wrap to the farthest entry behind in the same column. Entries with a
    /// null item are never chosen, and nothing happens when there is no selection.
    /// </summary>
    public static void Navigate(NavDirection nav)
    {
        if (!(NpcStoreItem.selected == null))
        {
            Vector2 normal = nav.ToNormal();
            Vector2 origin = NpcStoreItem.selected.transform.position;
            NpcStoreItem best = null;
            float bestDistance = 0f;
            float bestOffset = 0f;
            bool vertical = nav == NavDirection.Up || nav == NavDirection.Down;
            NpcStoreItem wrapItem = null;
            float wrapDistance = 0f;
            foreach (NpcStoreItem current in NpcStoreItem.s_aryNsi)
            {
                if (!(current == NpcStoreItem.selected) && !(current.item == null))
                {
                    Vector2 delta = (Vector2)current.transform.position - origin;
                    float distance = Vector2.Dot(normal, delta);
                    // Distance from the line of travel through the selected entry, perpendicular
                    // to the direction.
                    float magnitude = (delta - distance * normal).magnitude;
                    if (distance >= 1f)
                    {
                        // On vertical moves, entries more than 200 units off the line are skipped;
                        // horizontal moves have no such limit.
                        if (!vertical || !(magnitude > 200f))
                        {
                            // An offset smaller by more than 1 wins. Offsets within 1 of each
                            // other go to the nearer or equally near entry. For example, with a
                            // best of offset 50 and distance 100, a candidate at offset 50.5 and
                            // distance 80 replaces it, but one at offset 52 does not.
                            if (best == null || (!(magnitude > bestOffset + 1f) && (!(magnitude > bestOffset - 1f) || !(distance > bestDistance))))
                            {
                                bestDistance = distance;
                                bestOffset = magnitude;
                                best = current;
                            }
                        }
                    }
                    else if (vertical && magnitude < 1f)
                    {
                        // Only entries almost exactly on the line (offset under 1) and strictly
                        // behind can become the wrap target, and the farthest one behind wins.
                        // Moving up from the top of a column therefore lands on its bottom.
                        float backDistance = -distance;
                        if (backDistance > wrapDistance)
                        {
                            wrapDistance = backDistance;
                            wrapItem = current;
                        }
                    }
                }
            }
            // A forward candidate always beats the wrap target. If there is neither, the selection
            // stays as it is.
            if (best != null)
            {
                NpcStoreItem.SetSelected(best);
            }
            else if (wrapItem != null)
            {
                NpcStoreItem.SetSelected(wrapItem);
            }
        }
    }

    private void Awake()
    {
        // A new entry always starts unhighlighted, whatever alpha its prefab was given.
        this.SetHighlightAlpha(0f);
        NpcStoreItem.s_aryNsi.Add(this);
    }

    private void OnDestroy()
    {
        if (NpcStoreItem.s_nsiSelected == this)
        {
            NpcStoreItem.s_nsiSelected = null;
        }
        NpcStoreItem.s_aryNsi.Remove(this);
    }

    private void SetHighlightAlpha(float g)
    {
        // SetSelected passes 0 for the entry losing the selection and 1 for the entry gaining it.
        this.highlightImage.color = this.highlightImage.color.WithAlpha(g);
    }

    /// <summary>
    /// OnClick and Select behave the same; both make this entry the shared selection through
    /// SetSelected.
    /// </summary>
    public void OnClick()
    {
        NpcStoreItem.SetSelected(this);
    }

    public void Select()
    {
        NpcStoreItem.SetSelected(this);
    }
}
