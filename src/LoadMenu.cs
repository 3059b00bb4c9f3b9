/*
 * Lists save files as items, built from the save file list when the game instance exists or taken
 * from existing children otherwise. The player picks or deletes a save by pointer or by UI keys.
 * Update runs only while this screen's control group is active, the dialog clock isn't paused and
 * the state machine is in the load state. It moves a wrapping highlight, carries the context
 * controls onto the highlighted item, animates scrolling toward it and shows the scroll arrows.
 * Selecting an item records it as the last save and reports back through onButton.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LoadMenu : MonoBehaviour {
  public LoadMenuItem itemPrefab;
  public Transform contentParent;
  public GameObject scrollUpButton;
  public GameObject scrollDownButton;

  public Transform contextControls;

  public Action<string> onButton;

  public float autoScrollSpeed = 2f;

  private List<LoadMenuItem> m_aryItem;
  private LoadMenuItem m_itemSelected;
  private int m_iItemHighlight = -1;
  private ScrollRect m_scroll;
  private bool m_fScrollingToFocusedItem;
  private float m_uScrollingToFocusedItem;
  private UnityEngine.Vector2 m_vecScrollTarget = UnityEngine.Vector2.zero;
  private int m_ctrlgrp;

  void Awake() {
    m_ctrlgrp = ControlLegend.activeGroup;

    if (WestOfLoathing.instance != null) {
      string[] astrSaveid = SavedGame.AstrGetSaveFileList();
      // Orders ids by the text after their first five characters, comparing only as many
      // characters as the shorter id has left. Null ids, or ids under five characters, compare
      // equal to anything, and so do ids that differ only in their first five characters.
      Array.Sort(astrSaveid, delegate (string str0, string str1) {
        if (str0 == null || str1 == null) {
          return 0;
        }
        int cch0 = str0.Length;
        if (cch0 < 5) {
          return 0;
        }
        int cch1 = str1.Length;
        if (cch1 < 5) {
          return 0;
        }
        return string.Compare(str0, 5, str1, 5, Mathf.Min(cch0, cch1) - 5);
      });
      m_aryItem = new List<LoadMenuItem>();
      foreach (string strSaveid in astrSaveid) {
        LoadMenuItem item = GameObject.Instantiate<LoadMenuItem>(this.itemPrefab);
        m_aryItem.Add(item);
        // Clicking an item both selects it and closes the menu with back.
        item.selectButton.onClick.AddListener(delegate () {
          this.SetSelected(item);
          this.OnButton("back");
        });
        item.onDelete += this.DeleteSave;
        item.transform.SetParent(this.contentParent, false);
        item.selected = false;
        item.SetSave(strSaveid);
      }
    } else {
      m_aryItem = new List<LoadMenuItem>(this.GetComponentsInChildren<LoadMenuItem>());
    }

    m_scroll = this.contentParent.GetComponentInParent<ScrollRect>();
  }

  private void Update() {
    if (m_ctrlgrp != ControlLegend.activeGroup) {
      return;
    }

    if (ClockState.IsPaused(ClockState.Clock.Dialog)) {
      return;
    }

    if (WestOfLoathing.instance.state_machine.state.name != "load") {
      return;
    }

    // Resets an out of range highlight to the first item; with no items SetHighlight only hides
    // the context controls.
    if (m_iItemHighlight < 0 || m_iItemHighlight >= m_aryItem.Count) {
      this.SetHighlight(0);
    }

    if (this.contextControls != null) {

      // Up from the first item wraps to the last and down from the last wraps to the first; with
      // three items, up at index 0 gives 2.
      int iItemHighlightNew = m_iItemHighlight;
      if (Controls.ui.GetKeyDown(Key.UI_Up)) {
        if (iItemHighlightNew > 0) {
          iItemHighlightNew--;
        } else {
          iItemHighlightNew = m_aryItem.Count - 1;
        }
      }

      if (Controls.ui.GetKeyDown(Key.UI_Down)) {
        if (iItemHighlightNew < m_aryItem.Count - 1) {
          iItemHighlightNew++;
        } else {
          iItemHighlightNew = 0;
        }
      }

      this.SetHighlight(iItemHighlightNew);

      if (Controls.ui.GetKeyDown(Key.UI_Confirm)) {
        if (m_iItemHighlight >= 0 && m_iItemHighlight < m_aryItem.Count) {
          this.SetSelected(m_aryItem[m_iItemHighlight]);
          this.OnButton("back");
        }
      }

      if (Controls.ui.GetKeyDown(Key.UI_Sort)) {
        if (m_iItemHighlight >= 0 && m_iItemHighlight < m_aryItem.Count) {
          this.ConfirmDeleteSave();
        }
      }
    }

    // The fraction grows by dialog-clock delta times autoScrollSpeed. Each lerp starts from the
    // position already reached, so motion slows as it nears the target. At 1 or more it snaps to
    // the target and stops, so at speed 2 that takes 0.5 units of dialog-clock time.
    if (m_fScrollingToFocusedItem) {
      Vector2 vecNP = m_scroll.normalizedPosition;
      m_uScrollingToFocusedItem += ClockState.Dt(ClockState.Clock.Dialog) * this.autoScrollSpeed;
      Vector2 vecNPNew;
      if (m_uScrollingToFocusedItem < 1) {
        vecNPNew = UnityEngine.Vector2.Lerp(vecNP, m_vecScrollTarget, m_uScrollingToFocusedItem);
      } else {
        vecNPNew = m_vecScrollTarget;
        m_fScrollingToFocusedItem = false;
      }
      m_scroll.normalizedPosition = vecNPNew;
    }

    if (m_aryItem.Count > 0 && m_scroll != null) {
      // Overflow is how far content exceeds the viewport, and a normalized position scales it into
      // a scroll offset. While an animation runs the target is used, so the arrows match where the
      // scroll will end.
      UnityEngine.Vector2 vecContentOverflow = m_scroll.content.rect.size - m_scroll.viewport.rect.size;
      bool fScrollable = false;
      if (m_scroll.horizontal && vecContentOverflow.x > 0) { fScrollable = true; }
      if (m_scroll.vertical && vecContentOverflow.y > 0) { fScrollable = true; }
      if (fScrollable) {
        UnityEngine.Vector2 vecNP = m_fScrollingToFocusedItem ? m_vecScrollTarget : m_scroll.normalizedPosition;
        Vector2 vecScrollCurrent = Vector2.Scale(vecContentOverflow, vecNP);

        // An arrow shows only when more than 20 units remain in its direction, and vertical
        // position 1 is the top. With 300 overflow at offset 290, only the down arrow shows.
        const float dudScrollToSeeButton = 20;
        if (m_scroll.vertical) {
          scrollUpButton.SetActive(vecScrollCurrent.y < vecContentOverflow.y - dudScrollToSeeButton);
          scrollDownButton.SetActive(vecScrollCurrent.y > dudScrollToSeeButton);
        } else {
          scrollUpButton.SetActive(vecScrollCurrent.x < vecContentOverflow.x - dudScrollToSeeButton);
          scrollDownButton.SetActive(vecScrollCurrent.x > dudScrollToSeeButton);
        }
      } else {
        scrollUpButton.SetActive(false);
        scrollDownButton.SetActive(false);
      }
    }
  }

  /// <summary>
  /// An out of range index parks the context controls hidden under the menu, and repeating the
  /// current index does nothing. A new in range index moves them onto that item and starts
  /// scrolling to it.
  /// </summary>
  private void SetHighlight(int iItemNew) {
    if (iItemNew < 0 || iItemNew >= m_aryItem.Count) {
      m_iItemHighlight = iItemNew;
      if (this.contextControls != null) {
        this.contextControls.SetParent(this.transform, false);
        this.contextControls.gameObject.SetActive(false);
      }
    }
    if (iItemNew != m_iItemHighlight) {
      m_iItemHighlight = iItemNew;
      LoadMenuItem itemHighlight = m_aryItem[m_iItemHighlight];
      if (this.contextControls != null) {
        this.contextControls.SetParent(itemHighlight.transform, false);
        this.contextControls.gameObject.SetActive(true);
      }
      this.ScrollTo(itemHighlight);
    }
  }

  private void OnButton(string strName) {
    SoundPlayer.ButtonClick();
    if (this.onButton != null) {
      this.onButton(strName);
    }
  }

  public void Close() {
    this.OnButton("back");
  }

  /// <summary>
  /// Forces a layout pass so item rects are current, then selects, highlights and jumps to the item
  /// without animating. An unknown id changes nothing.
  /// </summary>
  public void TrySelectSaveFile(string strSaveid) {
    foreach (var item in m_aryItem) {
      if (item.saveFile == strSaveid) {
        Canvas.ForceUpdateCanvases();
        this.SetSelected(item);
        this.SetHighlight(m_aryItem.IndexOf(item));
        this.SnapToScrollTarget();
        break;
      }
    }
  }

  /// <summary>
  /// Null only deselects; a real item also becomes the last saved game and is scrolled into view.
  /// </summary>
  private void SetSelected(LoadMenuItem item) {
    if (m_itemSelected != null) {
      m_itemSelected.selected = false;
    }
    m_itemSelected = item;
    if (m_itemSelected != null) {
      m_itemSelected.selected = true;
      SavedGame.SetLastSaved(m_itemSelected.saveFile);
      this.ScrollTo(m_itemSelected);
    }
  }

  private void ScrollTo(LoadMenuItem item) {
    if (item == null) {
      return;
    }
    if (m_scroll == null) {
      return;
    }

    RectTransform itemRtrns = item.transform as RectTransform;
    RectTransform viewportRtrns = m_scroll.viewport.transform as RectTransform;

    // NOTE: have to take into account item pivot/size to get right placement
    // Problems occur when items have differnt pivots or heights
    Rect itemRect = itemRtrns.rect;
    Rect contentRect = m_scroll.content.rect;
    itemRect.center += (Vector2)itemRtrns.localPosition - contentRect.min;
    Vector2 vecViewportSize = viewportRtrns.rect.size;

    // The lower bound puts the item's top edge at the viewport's top, the upper bound its bottom
    // edge at the viewport's bottom. Clamping the current position into that range scrolls only as
    // far as needed.
    Vector2 vecContentOverflow = contentRect.size - vecViewportSize;
    Vector2 vecNPMinMax = itemRect.max - vecViewportSize;
    Vector2 vecNPMaxMin = itemRect.min;

    // Account for padding in content container
    var hovlg = contentParent.GetComponent<HorizontalOrVerticalLayoutGroup>();
    if (hovlg != null) {
      RectOffset rectPadding = hovlg.padding;
      vecNPMinMax.x += rectPadding.right;
      vecNPMinMax.y += rectPadding.bottom;
      vecNPMaxMin.x -= rectPadding.left;
      vecNPMaxMin.y -= rectPadding.top;
    }

    // Axes without overflow keep their old target. For example, overflow 400, viewport 200 and an
    // item spanning 100 to 150 with no padding give bounds -0.125 and 0.25, so a current 0.8
    // targets 0.25.
    if (vecContentOverflow.x > 0) {
      vecNPMinMax.x /= vecContentOverflow.x;
      vecNPMaxMin.x /= vecContentOverflow.x;
      m_vecScrollTarget.x = UnityEngine.Mathf.Clamp(m_scroll.horizontalNormalizedPosition, vecNPMinMax.x, vecNPMaxMin.x);
    }

    if (vecContentOverflow.y > 0) {
      vecNPMinMax.y /= vecContentOverflow.y;
      vecNPMaxMin.y /= vecContentOverflow.y;
      m_vecScrollTarget.y = UnityEngine.Mathf.Clamp(m_scroll.verticalNormalizedPosition, vecNPMinMax.y, vecNPMaxMin.y);
    }

    m_fScrollingToFocusedItem = true;
    m_uScrollingToFocusedItem = 0;
  }

  private void SnapToScrollTarget() {
    if (m_scroll == null) {
      return;
    }

    m_scroll.normalizedPosition = m_vecScrollTarget;
    m_fScrollingToFocusedItem = false;
  }

  private void ConfirmDeleteSave() {
    if (m_iItemHighlight >= 0 && m_iItemHighlight < m_aryItem.Count) {
      m_aryItem[m_iItemHighlight].OnDelete();
    }
  }

  /// <summary>
  /// The highlight is cleared first and restored after the list shrinks. A deleted selection passes
  /// to the item that took its index, or to the new last item. Otherwise the old highlight is
  /// clamped into range. The file is deleted and the object destroyed only after the list is
  /// updated.
  /// </summary>
  private void DeleteSave(LoadMenuItem item) {
    if (item == null) {
      return;
    }

    int iHighlight = m_iItemHighlight;
    this.SetHighlight(-1);

    int iItem = m_aryItem.IndexOf(item);
    m_aryItem.Remove(item);

    if (item == m_itemSelected) {
      if (m_aryItem.Count > 0) {
        iHighlight = Mathf.Clamp(iItem, 0, m_aryItem.Count - 1);
        this.SetSelected(m_aryItem[iHighlight]);
      } else {
        this.SetSelected(null);
      }
    } else {
      iHighlight = Mathf.Clamp(iHighlight, 0, m_aryItem.Count - 1);
    }
    this.SetHighlight(iHighlight);

    item.transform.SetParent(null);
    SavedGame.DeleteSaveFile(item.saveFile);
    GameObject.Destroy(item.gameObject);
  }

  public void ScrollUp() {
    this.Scroll(-1);
  }

  public void ScrollDown() {
    this.Scroll(1);
  }

  /// <summary>
  /// Moves by one item's size plus layout spacing per unit of u, measured from the first item, then
  /// normalizes and clamps to 0..1. ScrollUp passes -1, which raises the offset: with items 50
  /// tall, spacing 10 and overflow 600, position 0.5 becomes 0.6.
  /// </summary>
  private void Scroll(float u) {
    if (m_scroll == null || m_aryItem == null || m_aryItem.Count <= 1 || Mathf.Abs(u) < 0.0001f) {
      return;
    }
    Vector2 vecItem = (m_aryItem[0].transform as RectTransform).rect.size;
    var hovlg = this.contentParent.GetComponent<HorizontalOrVerticalLayoutGroup>();
    if (hovlg != null) {
      if (typeof(VerticalLayoutGroup).IsAssignableFrom(hovlg.GetType())) {
        vecItem.y += hovlg.spacing;
      } else {
        vecItem.x += hovlg.spacing;
      }
    }
    vecItem *= u;
    UnityEngine.Vector2 vecContentOverflow = m_scroll.content.rect.size - m_scroll.viewport.rect.size;
    Vector2 vecScrollCurrent = Vector2.Scale(vecContentOverflow, m_scroll.normalizedPosition);
    Vector2 vecScrollNew = vecScrollCurrent - vecItem;
    if (vecContentOverflow.x > 0) {
      vecScrollNew.x /= vecContentOverflow.x;
    } else {
      vecScrollNew.x = 0;
    }
    if (vecContentOverflow.y > 0) {
      vecScrollNew.y /= vecContentOverflow.y;
    } else {
      vecScrollNew.y = 0;
    }
    m_scroll.normalizedPosition = UnityEngine.Vector2.Max(UnityEngine.Vector2.zero, UnityEngine.Vector2.Min(UnityEngine.Vector2.one, vecScrollNew));
  }

  /// <summary>
  /// Text of the selected item, or null when none is selected.
  /// </summary>
  public string selected {
    get { return (m_itemSelected == null) ? null : m_itemSelected.text; }
  }
}
