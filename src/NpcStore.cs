/*
 * Runs a buy/sell shop screen that lists the player's sellable items and the current store's stock
 * as pooled NpcStoreItem widgets. PopulateLists only records a rebuild request; LateUpdate then
 * rebuilds sorted ItemRec lists from MPlayer.instance.items and Store.current.items and creates
 * missing widgets a few per frame while the loading objects are shown. Update handles keyboard
 * navigation, confirm and sort cycling, but only while this menu's control group is active and
 * loading has finished. Selection arrives through the static NpcStoreItem.onItemSelected event and
 * drives the description, transact button and count label. Buying or selling changes inventories
 * and meat, then requests a rebuild that reselects the affected entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class NpcStore : MonoBehaviour {
	#region Structs Definitions

	// Order here matches Toggle order in store prefab.
	public enum SortOrder {
		Name,
		Meat,
		New,

		Max
	}

	public delegate void OnClose();
	public string noItemSelectedText = "Click an item in your inventory or the store.";
	public string sellText = "SELL FOR";
	public string buyText = "BUY FOR";
	public string sellTitle = "SELL";
	public string buyTitle = "BUY";

	/// <summary>
	/// The Single format is used only when the count is exactly 1; otherwise the Multiple format is
	/// used.
	/// </summary>
	public string countLabelFormatSingle = "You have {0} of these.";
	public string countLabelFormatMultiple = "You have {0} of these.";

	#endregion

	#region Presets

	public NpcStoreItem itemPrefab;
	public Transform playerItemParent;
	public Transform storeItemParent;
	public Text selectedItemDescription;
	public Button transactButton;
	public Text transactButtonText;
	public Text transactButtonMeatText;
	public Text transactTitleText;
	public Text yourMeatText;
	public GameObject equippedLabel;
	public Text countLabel;
	/// <summary>
	/// Keys under which the chosen sort orders persist in the player's permaflags; a missing key
	/// reads as 0, which is Name.
	/// </summary>
	const string KEY_STORE_PLAYER_SORT_ORDER = "__store_player_sort_order__";
	const string KEY_STORE_STOCK_SORT_ORDER = "__store_stock_sort_order__";
	public ToggleGroup playerSortGroup;
	public ToggleGroup storeSortGroup;
	public ControlLegend playerSortControlLegend;
	public ControlLegend storeSortControlLegend;
	public Transform selectedItemControlLegend;
	public GameObject[] loadingObjects;
	public GameObject[] loadedObjects;
	/// <summary>
	/// m_cItemLoadEachFrame grows by one per loading frame until it reaches this cap.
	/// </summary>
	public int maxItemLoadEachFrame = 1; // for safety, keep this at 1.

	#endregion

	public event OnClose onClose;

	#region Unity Methods

	/// <summary>
	/// Subscribing to a static event means OnDestroy must remove the handler, or the event would
	/// keep calling this destroyed component.
	/// </summary>
	void Awake() {
		NpcStoreItem.onItemSelected += HandleSelectItem;
	}

	void OnDestroy() {
		NpcStoreItem.onItemSelected -= HandleSelectItem;
	}

	void Start() {
		// Update compares against this group and ignores input whenever another ControlLegend
		// group is active.
		m_ctrlgrp = ControlLegend.activeGroup;

		// A percentage taken off store prices by MeatDiscount.
		m_storeDiscount = MPlayer.instance.GetInt("storepricereduction", 0, false);

		m_sortPlayerCur = (SortOrder)MPlayer.instance.permaflags.GetInt(KEY_STORE_PLAYER_SORT_ORDER, 0, false);
		m_sortStoreCur = (SortOrder)MPlayer.instance.permaflags.GetInt(KEY_STORE_STOCK_SORT_ORDER, 0, false);

		foreach (Toggle toggle in playerSortGroup.GetComponentsInChildren<Toggle>()) {
			SortOrder order = (SortOrder)Enum.Parse(typeof(SortOrder), toggle.name, true);
			// isOn is set before the listener is attached, so restoring the saved order does not
			// trigger a re-sort or a sound.
			toggle.isOn = (order == m_sortPlayerCur);
			// order is declared inside the loop, so each listener captures its own toggle's value.
			toggle.onValueChanged.AddListener((f) => {
				if (f) HandleSortPlayer(order);
			});
		}
		foreach (Toggle toggle in storeSortGroup.GetComponentsInChildren<Toggle>()) {
			SortOrder order = (SortOrder)Enum.Parse(typeof(SortOrder), toggle.name, true);
			toggle.isOn = (order == m_sortStoreCur);
			toggle.onValueChanged.AddListener((f) => {
				if (f) HandleSortStore(order);
			});
		}
		// Clears any selection left from elsewhere, queues the first build and shows the
		// empty-selection panel.
		NpcStoreItem.DeselectAll();

		PopulateLists();
		HandleSelectItem(null);
		UpdateMeat();
    }

	void UpdateMeat() {
		if (yourMeatText != null) {
			yourMeatText.text = MPlayer.instance.meat.ToString();
		}
	}

	int MeatDiscount(int meatBase) {
		// Rounds the discount up: a base of 30 at 15% gives (450 + 99) / 100 = 5, so the price is
		// 25.
		int discount = (meatBase * m_storeDiscount + 99) / 100;
		if (discount > meatBase) {
			// Not sure how this should work, so erring on the side of Player is ALWAYS better
			return 0;
		}
		return meatBase - discount;
	}

	#endregion

	#region Management

	NpcStoreItem Nsi(MItem item, bool fIsStore) {
		NpcStoreItem nsi;
		// Reuses the most recently pooled widget when one exists, otherwise instantiates a new
		// one.
		if (m_aryNsiCache.Count > 0) {
			nsi = m_aryNsiCache[m_aryNsiCache.Count - 1];
			m_aryNsiCache.RemoveAt(m_aryNsiCache.Count - 1);
			nsi.gameObject.SetActive(true);
		} else {
			nsi = Instantiate(itemPrefab);

		}
		nsi.isStoreItem = fIsStore;
		nsi.title = MCommand.MadlibString(item.name);
		// Store widgets show the discounted buy price; player widgets show the plain sell value.
		nsi.meat = fIsStore ? MeatDiscount(item.buyValue) : item.sellValue;
		nsi.icon = SprIconForItem(item);
		nsi.item = item;
		nsi.quantity = item.quantity;
		if (fIsStore) {
			nsi.transform.SetParent(storeItemParent, false);
		} else {
			nsi.transform.SetParent(playerItemParent, false);
		}

		return nsi;
	}

	/// <summary>
	/// Returns a widget to the pool: deselects if needed, hides it, clears its item and equipped
	/// flag, and parks it under this object so it no longer counts as a list child.
	/// </summary>
	void FreeItem(NpcStoreItem nsi) {
		if (nsi.isSelected) NpcStoreItem.DeselectAll();
		nsi.gameObject.SetActive(false);
		nsi.item = null;
		nsi.isEquipped = false;
		nsi.transform.SetParent(transform, false);
		m_aryNsiCache.Add(nsi);
	}

	/// This queues up the NpcStoreItems to be rebuilt soon, which may happen over several
	/// frames to avoid stalls.
	void PopulateLists(int invidSelect = 0, int iNsiSelect = -1, bool fSelectInStore = false) {
		// invidSelect chooses an entry by inventory id; iNsiSelect is a fallback index into the
		// sorted list; fSelectInStore says which list both refer to. With the defaults, LateUpdate
		// ends with nothing selected.
		m_fRecheckItems = true;
		m_invidSelect = invidSelect;
		m_iNsiSelect = iNsiSelect;
		m_fSelectInStore = fSelectInStore;
	}

	/// List items stored at the time PopulateLists is called, and the NpcStoreItems assigned to them (if any)
	struct ItemRec {
		/// <summary>
		/// ItemRec is a struct, so a copy read from a list or dictionary must be written back to
		/// both after nsi is set, as LateUpdate does.
		/// </summary>
		public MItem item;
		public NpcStoreItem nsi;
		public int meat;
		public string title;			// optimization factor, to avoid re-MadlibString'ing NpcStoreItem.title over and over
		/// <summary>
		/// Drives the New sort and breaks ties in the other two.
		/// </summary>
		public int timestamp;
	};

	/// <summary>
	/// Pool of hidden widgets that Nsi draws from and FreeItem refills.
	/// </summary>
	List<NpcStoreItem> m_aryNsiCache = new List<NpcStoreItem>();
	/// <summary>
	/// Keyed by inventory id and kept across rebuilds, so an item already listed keeps its widget
	/// and cached values.
	/// </summary>
	Dictionary<int, ItemRec> m_mpInvidIrPlayer = new Dictionary<int, ItemRec>();
	Dictionary<int, ItemRec> m_mpInvidIrStore = new Dictionary<int, ItemRec>();
	/// <summary>
	/// Rebuilt in sorted order on every rebuild; widget sibling order follows this order.
	/// </summary>
	List<ItemRec> m_aryIrPlayer = new List<ItemRec>();
	List<ItemRec> m_aryIrStore = new List<ItemRec>();
	SortOrder m_sortPlayerCur;
	SortOrder m_sortStoreCur;
	/// <summary>
	/// Rebuild request set by PopulateLists and cleared at the end of LateUpdate.
	/// </summary>
	bool m_fRecheckItems;
	int m_invidSelect;
	int m_iNsiSelect;
	bool m_fSelectInStore;
	int m_storeDiscount;

	/// <summary>
	/// True while widgets still need creating or reordering; Update ignores input during that time.
	/// </summary>
	bool m_fLoadingItems;
	int m_cItemLoadEachFrame;

	int m_ctrlgrp;
	/// <summary>
	/// Raised only around programmatic selection so HandleSelectItem skips the select sound.
	/// </summary>
	bool m_fAutoSelect;

	void Update() {
		if (m_fLoadingItems || m_ctrlgrp != ControlLegend.activeGroup) return;
		// Input is also ignored while the Dialog clock is paused.
		if (ClockState.IsPaused(ClockState.Clock.Dialog)) return;

		if (Controls.ui.GetKeyDown(Key.Menus_CloseMenu)) {
			Close();
			return;
		}
		// When nothing is selected, the first store item is tried before the first player item.
		if (NpcStoreItem.selected == null) {
			// Keyboard navigation, first load
			FTrySelectDefaultItem();
		}
		if (Controls.ui.GetKeyDown(Key.UI_Up)) {
			NpcStoreItem.Navigate(NavDirection.Up);
		}
		if (Controls.ui.GetKeyDown(Key.UI_Down)) {
			NpcStoreItem.Navigate(NavDirection.Down);
		}
		if (Controls.ui.GetKeyDown(Key.UI_Right)) {
			NpcStoreItem.Navigate(NavDirection.Right);
		}
		if (Controls.ui.GetKeyDown(Key.UI_Left)) {
			NpcStoreItem.Navigate(NavDirection.Left);
		}
		if (Controls.ui.GetKeyDown(Key.UI_Confirm)) {
			HandleBuySell();
		}
		// Cycles the selected item's list to the toggle after the one that is on, in child order,
		// wrapping to the first.
		if (Controls.ui.GetKeyDown(Key.UI_Sort)) {
			NpcStoreItem item = NpcStoreItem.selected;
			if (item != null) {
				// Toggle sort order for this list.
				bool fStore = item.isStoreItem;
				ToggleGroup toggleGroup = (fStore ? storeSortGroup : playerSortGroup);
				if (toggleGroup != null) {
					Toggle first = null;
					Toggle nextPick = null;
					bool foundSelected = false;
					foreach (Toggle toggle in toggleGroup.GetComponentsInChildren<Toggle>()) {
						if (foundSelected) {
							nextPick = toggle;
							break;
						}
						if (first == null) first = toggle;
						if (toggle.isOn) foundSelected = true;
					}
					if (nextPick == null) {
						nextPick = first;
					}
					// Turning the toggle on fires its listener, which re-sorts the records at
					// once, so the default selection below picks the new first item.
					if (nextPick != null && !nextPick.isOn) {
						nextPick.isOn = true; // change order
						FTrySelectDefaultItem(fStore); // automatically select first item in list, because confusing otherwise
					}
				}
			}
		}
	}

	bool FTrySelectDefaultItem() {
		if (FTrySelectDefaultItem(true)) return true;
		if (FTrySelectDefaultItem(false)) return true;
		return false;
	}

	bool FTrySelectDefaultItem(bool fStore) {
		List<ItemRec> aryIr = (fStore ? m_aryIrStore : m_aryIrPlayer);
		// Fails on an empty list or when the first record's widget has not been created yet.
		if (aryIr == null || aryIr.Count == 0) return false;
		NpcStoreItem nsi = aryIr[0].nsi;
		if (nsi == null) return false;
		NpcStoreItem.SetSelected(nsi);
		return true;
	}

	void LateUpdate() {
		MPlayer mplayer = MPlayer.instance;
		Store store = Store.current;

		// Removals are collected first because the dictionary cannot be changed while its Keys are
		// enumerated; any widgets they held return to the pool.
		if (m_fRecheckItems) {
			// Make sure there are no nulled entries of ArItemsPlayer
			{
				List<int> aryInvidRemove = null;
				foreach (int invid in m_mpInvidIrPlayer.Keys) {
					if (!mplayer.items.ContainsKey(invid)) {
						if (aryInvidRemove == null) aryInvidRemove = new List<int>();
						aryInvidRemove.Add(invid);
					}
				}
				if (aryInvidRemove != null && aryInvidRemove.Count > 0) {
					foreach (int invid in aryInvidRemove) {
						ItemRec ir = m_mpInvidIrPlayer[invid];
						if (ir.nsi != null) FreeItem(ir.nsi);
						m_mpInvidIrPlayer.Remove(invid);
					}
					aryInvidRemove.Clear();
				}
			}
			// Tell all items in player inventory to fetch info from inventory
			m_aryIrPlayer.Clear();
			foreach (KeyValuePair<int, MItem> kvp in mplayer.items) {
				int meat = kvp.Value.sellValue;
				// Items with no positive sell value are left out of the player list.
				if (meat <= 0) continue;
				ItemRec ir;
				// An existing record is reused as stored, so its meat, title and timestamp keep
				// the values from when it was first added.
				if (!m_mpInvidIrPlayer.TryGetValue(kvp.Key, out ir)) {
					ir.item = kvp.Value;
					ir.meat = meat;
					ir.title = MCommand.MadlibString(ir.item.name);
					ir.timestamp = ir.item.timestamp;
					ir.nsi = null;
					m_mpInvidIrPlayer[kvp.Key] = ir;
				}
				m_aryIrPlayer.Add(ir);
			}
			SortPlayerItems();


			// Make sure there are no nulled entries of ArItemsStore
			{
				List<int> aryInvidRemove = null;
				foreach (int invid in m_mpInvidIrStore.Keys) {
					if (!store.items.ContainsKey(invid)) {
						if (aryInvidRemove == null) aryInvidRemove = new List<int>();
						aryInvidRemove.Add(invid);
					}
				}
				if (aryInvidRemove != null && aryInvidRemove.Count > 0) {
					foreach (int invid in aryInvidRemove) {
						ItemRec ir = m_mpInvidIrStore[invid];
						if (ir.nsi != null) FreeItem(ir.nsi);
						m_mpInvidIrStore.Remove(invid);
					}
					aryInvidRemove.Clear();
				}
			}
			// Tell all items in store inventory to fetch info from inventory
			m_aryIrStore.Clear();
			foreach (KeyValuePair<int, MItem> kvp in store.items) {
				ItemRec ir;
				if (!m_mpInvidIrStore.TryGetValue(kvp.Key, out ir)) {
					ir.item = kvp.Value;
					// The record keeps the undiscounted buyValue for sorting, while the widget
					// shows the discounted price.
					ir.meat = kvp.Value.buyValue;
					ir.title = MCommand.MadlibString(ir.item.name);
					ir.timestamp = ir.item.timestamp;
					ir.nsi = null;
					m_mpInvidIrStore[kvp.Key] = ir;
				}
				m_aryIrStore.Add(ir);
			}
			SortStoreItems();

			// Loading always starts after a rebuild, even when every widget exists, because
			// sibling order must be refreshed.
			m_fLoadingItems = true;
		}

		NpcStoreItem nsiSelection = null;
		bool fFinishedThisFrame = false;
		if (m_fLoadingItems) {
			int numThisFrame = 0;
			bool fAdvance = false;
			if (m_cItemLoadEachFrame < maxItemLoadEachFrame) {
				m_cItemLoadEachFrame++;
			}
			// Caps new widgets per frame at one more than the number already shown in both lists,
			// and at the ramped count; with the default cap of 1, one widget appears per frame.
			int maxThisFrame = Mathf.Min(m_cItemLoadEachFrame, 1 + storeItemParent.childCount + playerItemParent.childCount);
			// The store list is filled before the player list, and one budget covers both.
			for (int i = 0; i < m_aryIrStore.Count; i++) {
				ItemRec ir = m_aryIrStore[i];
				if (ir.nsi == null) {
					if (numThisFrame >= maxThisFrame) {
						fAdvance = true;
						break;
					}
					numThisFrame++;
					ir.nsi = Nsi(ir.item, true);
					m_aryIrStore[i] = ir;
					m_mpInvidIrStore[ir.item.invid] = ir;
				}
				// Existing widgets get their quantity refreshed and are moved to their sorted
				// position.
				ir.nsi.quantity = ir.item.quantity;
				ir.nsi.transform.SetSiblingIndex(i);
				// Matching by inventory id happens only on the frame a rebuild was requested.
				if (m_fRecheckItems && m_fSelectInStore && ir.item.invid == m_invidSelect) {
					nsiSelection = ir.nsi;
				}
			}
			for (int i = 0; i < m_aryIrPlayer.Count; i++) {
				ItemRec ir = m_aryIrPlayer[i];
				if (ir.nsi == null) {
					if (numThisFrame >= maxThisFrame) {
						fAdvance = true;
						break;
					}
					numThisFrame++;
					ir.nsi = Nsi(ir.item, false);
					// Equipped means the item's inventory id appears among the player's gear
					// values.
					ir.nsi.isEquipped = mplayer.gear.ContainsValue(ir.item.invid);
					m_aryIrPlayer[i] = ir;
					m_mpInvidIrPlayer[ir.item.invid] = ir;
				}
				ir.nsi.quantity = ir.item.quantity;
				ir.nsi.transform.SetSiblingIndex(i);
				if (m_fRecheckItems && !m_fSelectInStore && ir.item.invid == m_invidSelect) {
					nsiSelection = ir.nsi;
				}
			}
			if (!fAdvance) {
				m_fLoadingItems = false;
				// The scroll-into-view step runs only when loading ends on a later frame than the
				// rebuild request, such as after a sort change.
				if (!m_fRecheckItems) fFinishedThisFrame = true;
			}
		}
		foreach (GameObject go in loadingObjects) {
			go.SetActive(m_fLoadingItems);
		}
		foreach (GameObject go in loadedObjects) {
			go.SetActive(!m_fLoadingItems);
		}
		if (fFinishedThisFrame) {
			// Once item spawning is complete, ensure Selected item is visible in scrollarea
			Canvas.ForceUpdateCanvases();
			EnsureVisibleInScrollArea(NpcStoreItem.selected);
		}

		if (m_fRecheckItems) {
			// Falls back to a list index clamped to the new length: selling the last of an item at
			// index 5 of 6 leaves 5 entries, so index 4 is chosen.
			if (nsiSelection == null && m_iNsiSelect >= 0) {
				if (m_fSelectInStore) {
					// If the chosen record's widget has not been created yet, nsiSelection stays
					// null and everything is deselected.
					m_iNsiSelect = Mathf.Min(m_aryIrStore.Count - 1, m_iNsiSelect);
				} else {
					m_iNsiSelect = Mathf.Min(m_aryIrPlayer.Count - 1, m_iNsiSelect);
				}
				if (m_iNsiSelect >= 0) {
					if (m_fSelectInStore) {
						nsiSelection = m_aryIrStore[m_iNsiSelect].nsi;
					} else {
						nsiSelection = m_aryIrPlayer[m_iNsiSelect].nsi;
					}
				}
			}
			m_iNsiSelect = -1;
			m_invidSelect = 0;
			// m_fAutoSelect is true only for this call, so the selection made here plays no select
			// sound.
			m_fAutoSelect = true;
			if (nsiSelection != null) {
				nsiSelection.Select();
				UpdateSelectedItemCountLabel(nsiSelection);
			} else {
				NpcStoreItem.DeselectAll();
			}
			m_fAutoSelect = false;
		}
		m_fRecheckItems = false;
	}

	void SortPlayerItems() {
		SortItems(m_aryIrPlayer, playerItemParent, m_sortPlayerCur);
	}
	void SortStoreItems() {
		SortItems(m_aryIrStore, storeItemParent, m_sortStoreCur);
	}
	void SortItems(List<ItemRec> aryIr, Transform xfmParent, SortOrder sort) {
		// Sorting reorders only the record list; LateUpdate later puts the widgets in this order
		// with SetSiblingIndex. In Name, a larger timestamp comes first; in Meat, higher meat
		// comes first and ties of meat and name put the smaller timestamp first.
		switch (sort) {
		case SortOrder.Name:
			// Name order, then newest first
			aryIr.Sort((ir0, ir1) => {
				int nResult = MItem.NCmpAlphaSort(ir0.title, ir1.title);
				if (nResult != 0) return nResult;
				return ir1.timestamp - ir0.timestamp;
			});
			break;

		case SortOrder.Meat:
			// Meat value order, then name, then created order
			aryIr.Sort((ir0, ir1) => {
				int nResult = ir1.meat - ir0.meat;
				if (nResult != 0) return nResult;
				nResult = MItem.NCmpAlphaSort(ir0.title, ir1.title);
				if (nResult != 0) return nResult;
				return ir0.timestamp - ir1.timestamp;
			});
			break;

		case SortOrder.New:
			// Created order, backwards
			aryIr.Sort((ir0, ir1) => {
				return ir1.timestamp - ir0.timestamp;
			});
			break;
		}
	}

	Sprite SprIconForItem(MItem item) {
		if (item == null) return null;
		// The icon comes from the item's "icon" string and is null when that string is absent.
		string spriteName = item.GetString("icon");
		if (spriteName != null) {
			return SpriteLoader.SpriteForName(spriteName);
		}
		return null;
	}

	void HandleSelectItem(NpcStoreItem nsi) {
		// With no item, the panel hides the button, shows the placeholder, disables both sort
		// legends and parks the control legend under the player list.
		if (nsi == null || nsi.item == null) {
			transactButton.gameObject.SetActive(false);
			selectedItemDescription.text = noItemSelectedText;
			if (equippedLabel != null) equippedLabel.SetActive(false);
			if (playerSortControlLegend != null) playerSortControlLegend.enableSelf = false;
			if (storeSortControlLegend != null) storeSortControlLegend.enableSelf = false;
			if (selectedItemControlLegend != null) {
				selectedItemControlLegend.gameObject.SetActive(false);
				selectedItemControlLegend.SetParent(playerItemParent, false);
			}
		} else {
			if (!m_fAutoSelect) SoundPlayer.ButtonSelect();

			if (nsi.isStoreItem) {
				selectedItemDescription.text = nsi.item.StrFullDescriptionStore();
			} else {
				selectedItemDescription.text = nsi.item.StrFullDescriptionStoreNoSellValue();
			}
			// Resets the description's scroll to the top for each new selection.
			ScrollRect scrollRect = selectedItemDescription.GetComponentInParent<ScrollRect>();
			if (scrollRect != null) {
				scrollRect.normalizedPosition = Vector2.up;
			}

			string strButton = nsi.isStoreItem ? buyText : sellText;
			transactButtonText.text = strButton;
			transactButtonMeatText.text = nsi.meat.ToString();
			string strTitle = nsi.isStoreItem ? buyTitle : sellTitle;
			transactTitleText.text = strTitle;
			transactButton.gameObject.SetActive(true);
			// Only purchases are blocked by price; selling stays enabled.
			if (nsi.isStoreItem && nsi.meat > MPlayer.instance.meat) {
				transactButton.interactable = false;
			} else {
				transactButton.interactable = true;
			}
			if (equippedLabel != null) equippedLabel.SetActive(nsi.isEquipped);
			// Only the sort legend of the list holding the selection is enabled.
			if (playerSortControlLegend != null) playerSortControlLegend.enableSelf = !nsi.isStoreItem;
			if (storeSortControlLegend != null) storeSortControlLegend.enableSelf = nsi.isStoreItem;
			if (selectedItemControlLegend != null) {
				// Moves the shared control legend onto the selected widget.
				selectedItemControlLegend.SetParent(nsi.transform, false);
				selectedItemControlLegend.gameObject.SetActive(true);
			}
			EnsureVisibleInScrollArea(nsi);
		}
		UpdateSelectedItemCountLabel(nsi);
	}

	/// Changes ScrollRect's scroll positions to make NpcStoreItem visible
	void EnsureVisibleInScrollArea(NpcStoreItem nsi) {
		// Scrolls the least amount needed to bring the widget into view, and does nothing on an
		// axis where the content is no larger than the viewport.
		if (nsi == null) return;
		ScrollRect scroll = nsi.GetComponentInParent<ScrollRect>();
		if (scroll == null || scroll.viewport == null || scroll.content == null) return;

		// This is to avoid visibilities changing from affecting widths
		Vector2 vLockedSizeViewport = scroll.viewport.rect.size;
		Rect rectContentNow = scroll.content.rect;
		// Overflow is how far the content can scroll on each axis, content size minus viewport
		// size.
		Vector2 vOverflowEachDirection = rectContentNow.size - vLockedSizeViewport;

		// transform.localPosition is not our rect's top left corner; rectTransform.rect is relative to its localPosition
		RectTransform rectTransformNsi = nsi.transform as RectTransform;
		Rect rectTargetNow = rectTransformNsi.rect;
		rectTargetNow.center += (Vector2)rectTransformNsi.localPosition - rectContentNow.min;

		// Normalized positions at which the viewport's min edge meets the target's min edge and
		// its max edge meets the target's max edge; clamping between them moves only as needed.
		// With 600 overflow, a 400 viewport and a target spanning 100 to 200, the bounds are -0.33
		// and 0.17, so a position of 0.5 becomes 0.17 and the target sits on the bottom edge.
		Vector2 anchorMinTarget = rectTargetNow.min;
		Vector2 anchorMaxTarget = rectTargetNow.max - vLockedSizeViewport;
		if (vOverflowEachDirection.x > 0) {
			anchorMaxTarget.x /= vOverflowEachDirection.x;
			anchorMinTarget.x /= vOverflowEachDirection.x;
			scroll.horizontalNormalizedPosition = Mathf.Clamp(
					scroll.horizontalNormalizedPosition,
					anchorMaxTarget.x,
					anchorMinTarget.x);
		}
		if (vOverflowEachDirection.y > 0) {
			anchorMaxTarget.y /= vOverflowEachDirection.y;
			anchorMinTarget.y /= vOverflowEachDirection.y;
			scroll.verticalNormalizedPosition = Mathf.Clamp(
					scroll.verticalNormalizedPosition,
					anchorMaxTarget.y,
					anchorMinTarget.y);
		}
	}

	/// <summary>
	/// The label appears only for a store item of which the player already owns at least one,
	/// counted by item id.
	/// </summary>
	void UpdateSelectedItemCountLabel(NpcStoreItem nsi) {
		if (countLabel == null) return;
		if (nsi == null || nsi.item == null || !nsi.isStoreItem) {
			countLabel.gameObject.SetActive(false);
			return;
		}
		int cItem = MPlayer.instance.CItem(nsi.item.id);
		if (cItem < 1) {
			countLabel.gameObject.SetActive(false);
			return;
		}
		countLabel.gameObject.SetActive(true);
		if (cItem == 1) {
			countLabel.text = string.Format(countLabelFormatSingle, cItem);
		} else {
			countLabel.text = string.Format(countLabelFormatMultiple, cItem);
		}
	}

	// This is wired to the "Buy/Sell" button in npcStore.prefab
	public void HandleBuySell() {
		// On a stackable buy whose stack is not exactly 1, the same inventory id stays in the
		// store, so it is reselected by id; otherwise a buy clears the selection.
		NpcStoreItem nsi = NpcStoreItem.selected;
		if (nsi == null) return;
		int invid = nsi.item.invid;
		int iNsi = -1;
		bool fStore = nsi.isStoreItem;
		bool fReselect = ((nsi.item.quantity < 0 || nsi.item.quantity > 1) && nsi.item.isStackable);
		if (fStore) {
			// The meat is taken only if the player can afford it; otherwise a dialog is shown and
			// nothing changes.
			if (!MPlayer.instance.FTrySubtractMeat(nsi.meat)) {
				WestOfLoathing.instance.state_machine.Push(new ConfirmState("Not enough Meat", "You don't have enough Meat to buy that.", "Dang", null, null));
				return;
			}
			SoundPlayer.instance.PlayUISound(UISound.STOREBUYITEM);
			Store.current.RemoveItem(nsi.item.invid, 1);
			MPlayer.instance.AddItem(nsi.item.Clone(), 1);
		} else {
			// A sale always reselects, and the widget's sibling index equals its list index, so it
			// serves as the fallback position.
			Transform transformNsi = nsi.transform;
			iNsi = transformNsi.GetSiblingIndex();
			fReselect = true;
			// An equipped item is sold only after confirmation, and PostBuySell runs inside the
			// callback because this method returns first.
			if (nsi.isEquipped) {
				ConfirmState confirm = new ConfirmState("Really sell this?",
						"This item is currently equipped. Are you sure you want to sell it?",
						"Yes", "No", (f) => {
							if (f) {
								SellItem(nsi);
								PostBuySell(invid, iNsi, fStore, fReselect);
							}
						});
				WestOfLoathing.instance.state_machine.Push(confirm);
				return;
			} else {
				SellItem(nsi);
			}
		}
		PostBuySell(invid, iNsi, fStore, fReselect);
	}

	/// <summary>
	/// Queues a rebuild, either reselecting the affected entry or clearing the selection, and
	/// refreshes the meat label.
	/// </summary>
	void PostBuySell(int invid, int iNsi, bool fStore, bool fReselect) {
		if (fReselect) {
			PopulateLists(invid, iNsi, fStore);
		} else {
			PopulateLists();
		}
		UpdateMeat();
	}

	/// <summary>
	/// Sells one unit at the widget's price and puts a clone of the item into the store's stock.
	/// </summary>
	void SellItem(NpcStoreItem nsi) {
		SoundPlayer.instance.PlayUISound(UISound.STORESELLITEM);
		MPlayer.instance.RemoveItem(nsi.item.invid, 1);
		MPlayer.instance.AddMeat(nsi.meat);
		Store.current.AddItem(nsi.item.Clone(), 1);
	}
	#endregion

	/// <summary>
	/// Lets the store clean up its stock before listeners of onClose run.
	/// </summary>
	public void Close() {
		Store store = Store.current;
		if (store != null) {
			store.CleanUpStock();
		}

		if (onClose != null) onClose();
	}

	#region Sorting

	/// <summary>
	/// Saves the choice, re-sorts the existing records at once and starts a loading pass so
	/// LateUpdate reorders the widgets without a full rebuild.
	/// </summary>
	void HandleSortPlayer(SortOrder order) {
		SoundPlayer.ButtonSelect();
		m_sortPlayerCur = order;
		MPlayer.instance.permaflags.SetInt(KEY_STORE_PLAYER_SORT_ORDER, (int)order);
		m_fLoadingItems = true;
		SortPlayerItems();
	}

	/// <summary>
	/// Same as HandleSortPlayer, applied to the store list and its saved key.
	/// </summary>
	void HandleSortStore(SortOrder order) {
		SoundPlayer.ButtonSelect();
		m_sortStoreCur = order;
		MPlayer.instance.permaflags.SetInt(KEY_STORE_STOCK_SORT_ORDER, (int)order);
		m_fLoadingItems = true;
		SortStoreItems();
	}
	#endregion

}
