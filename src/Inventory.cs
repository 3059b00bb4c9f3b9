using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Mouse inventory screen: MPlayer's items as InventoryItem rows under the chosen filter, one
/// InventoryGear per gear slot, the selected item's description with its use and equip/unequip
/// buttons, and the inventory stats paragraph. Double click uses or equips an item; dragging an
/// item onto its gear slot equips it, and dragging a gear slot off unequips it.
/// </summary>
public class Inventory : MonoBehaviour {
	[Serializable]
	public struct FilterDesc {
		public Sprite icon;
		public string title;
		/// <summary>
		/// Item categories this filter shows, comma-separated ("gear,consumable"); empty shows all.
		/// </summary>
		public string categories;
	}

	public enum Style {
		Names,
		NoNames,
	}

	public FilterDesc[] filters;
	public Style style;
	/// <summary>
	/// Caption of the use button for items without a "buttontext".
	/// </summary>
	public string useCaption = "Use";

	public InventoryItem itemPrefab;
	public Transform itemParent;
	public InventoryFilterButton filterPrefab;
	public Transform filterParent;
	public InventoryGear gearPrefab;
	public Transform gearParent;
	public Text statsText;
	public Text descriptionText;
	public InventoryUseItemButton useButton;
	public InventoryEquipUnequipButton equipButton;
	public Image dragIcon;
	public Button closeButton;

	public Action onClose;

	protected int m_iFilter;
	protected List<InventoryItem> m_aryRow = new List<InventoryItem>();
	protected MItem m_itemSelected;
	List<InventoryGear> m_aryGear = new List<InventoryGear>();
	List<InventoryFilterButton> m_aryFilter = new List<InventoryFilterButton>();
	bool m_fRefresh;

	protected virtual void Start() {
		if (closeButton != null) closeButton.onClick.AddListener(Close);
		if (useButton != null) useButton.onClick += (strScript) => UseItem(m_itemSelected);
		if (equipButton != null) equipButton.onClick += (fEquip) => SetEquipped(m_itemSelected, fEquip);
		if (dragIcon != null) dragIcon.gameObject.SetActive(false);

		BuildFilters();
		Refresh();
	}

	/// <summary>
	/// One InventoryGear per slot the player has; a script run from here (a used item) can add
	/// slots, so they are rebuilt with the rows.
	/// </summary>
	void BuildGear() {
		InventoryGear.DeselectAll();
		foreach (InventoryGear ig in m_aryGear) Destroy(ig.gameObject);
		m_aryGear.Clear();
		if (gearPrefab == null) return;
		foreach (string strSlot in MPlayer.instance.gear.Keys) {
			InventoryGear ig = Instantiate(gearPrefab);
			ig.transform.SetParent(gearParent, false);
			ig.name = strSlot;
			ig.slot = strSlot;
			ig.onClick = (g) => Select(g.item);
			ig.onDoubleClick = (g) => SetEquipped(g.item, false);
			ig.onDrag = (pos, g) => ShowDrag(pos, g.item);
			ig.onDrop = OnDropGear;
			m_aryGear.Add(ig);
		}
	}

	protected virtual void Update() {
		// A used item's script may still be running in the inventory popup; the lists catch up once
		// it closes.
		if (m_fRefresh && (InventoryPopup.instance == null || !InventoryPopup.instance.isTriggered)) {
			m_fRefresh = false;
			Refresh();
		}
	}

	protected virtual void BuildFilters() {
		if (filterPrefab == null || filters == null) return;
		for (int i = 0; i < filters.Length; i++) {
			InventoryFilterButton ifb = Instantiate(filterPrefab);
			ifb.transform.SetParent(filterParent, false);
			ifb.filter = filters[i];
			int iFilter = i;
			ifb.onClick = (b) => SetFilter(iFilter);
			m_aryFilter.Add(ifb);
		}
	}

	/// <summary>
	/// Marks the current filter; the frame shows on its button only.
	/// </summary>
	protected virtual void ShowFilters() {
		for (int i = 0; i < m_aryFilter.Count; i++) {
			if (m_aryFilter[i].frameImage != null) m_aryFilter[i].frameImage.enabled = (i == m_iFilter);
		}
	}

	protected void SetFilter(int iFilter) {
		SoundPlayer.ButtonSelect();
		m_iFilter = iFilter;
		Refresh();
	}

	protected bool FMatchesFilter(int iFilter, MItem item) {
		if (filters == null || iFilter >= filters.Length || string.IsNullOrEmpty(filters[iFilter].categories)) return true;
		foreach (string strCat in filters[iFilter].categories.Split(',')) {
			if (string.Equals(strCat.Trim(), item.cat, StringComparison.OrdinalIgnoreCase)) return true;
		}
		return false;
	}

	/// <summary>
	/// Rebuilds the rows for the current filter (sorted by name), the gear slots, the stats and the
	/// selection; a selected item that is gone is deselected.
	/// </summary>
	protected void Refresh() {
		MPlayer player = MPlayer.instance;
		InventoryItem.DeselectAll();
		foreach (InventoryItem row in m_aryRow) Destroy(row.gameObject);
		m_aryRow.Clear();

		List<MItem> aryItem = new List<MItem>();
		foreach (MItem item in player.items.Values) {
			if (FMatchesFilter(m_iFilter, item)) aryItem.Add(item);
		}
		aryItem.Sort((item0, item1) => MItem.NCmpAlphaSort(MCommand.MadlibString(item0.name), MCommand.MadlibString(item1.name)));
		foreach (MItem item in aryItem) {
			InventoryItem row = Instantiate(itemPrefab);
			row.transform.SetParent(itemParent, false);
			row.name = item.id;
			row.item = item;
			row.invid = item.invid;
			row.sprite = SprIcon(item);
			row.quantity = item.quantity;
			row.isNew = item.isNew;
			row.style = style;
			row.equipped = player.gear.ContainsValue(item.invid);
			row.onClick = (r) => { SoundPlayer.ButtonSelect(); Select(r.item); };
			row.onDoubleClick = (r) => Activate(r.item);
			row.onDrag = (pos, r) => ShowDrag(pos, r.item);
			row.onDrop = OnDropItem;
			m_aryRow.Add(row);
		}
		BuildGear();
		foreach (InventoryGear ig in m_aryGear) ig.item = player.ItemGetGear(ig.slot);
		if (statsText != null) statsText.text = player.StrInventoryStats();
		ShowFilters();
		Select(m_itemSelected != null && player.items.ContainsValue(m_itemSelected) ? m_itemSelected : null);
	}

	static Sprite SprIcon(MItem item) {
		string strIcon = item.GetString("icon", null, false);
		return strIcon == null ? null : SpriteLoader.SpriteForName(strIcon);
	}

	/// <summary>
	/// Shows the item's description and sets up the use button (items with a "script") and the
	/// equip/unequip button (gear whose slot the player has).
	/// </summary>
	protected void Select(MItem item) {
		MPlayer player = MPlayer.instance;
		m_itemSelected = item;
		foreach (InventoryItem row in m_aryRow) {
			if (row.item == item) row.Select();
		}
		if (descriptionText != null) descriptionText.text = item == null ? "" : item.StrFullDescription();

		string strScript = StrUseScript(item);
		if (useButton != null) {
			useButton.gameObject.SetActive(!string.IsNullOrEmpty(strScript));
			if (!string.IsNullOrEmpty(strScript)) {
				string strCaption = item.GetString("buttontext", null, false);
				useButton.caption = string.IsNullOrEmpty(strCaption) ? useCaption : MCommand.MadlibString(strCaption);
				useButton.script = strScript;
			}
		}
		if (equipButton != null) {
			bool fGear = FIsGear(item);
			equipButton.gameObject.SetActive(fGear);
			if (fGear) {
				equipButton.isEquipped = player.InvidGetGear(item.slot) == item.invid;
				equipButton.isCursed = player.FIsSlotCursed(item.slot);
			}
		}
	}

	/// <summary>
	/// An item's "script" runs on use, except a combat item's: that one is for fights only.
	/// </summary>
	static string StrUseScript(MItem item) {
		if (item == null || item.slot == "combatitem") return null;
		return item.GetString("script", null, false);
	}

	static bool FIsGear(MItem item) {
		return item != null && !string.IsNullOrEmpty(item.slot) && MPlayer.instance.gear.ContainsKey(item.slot);
	}

	/// <summary>
	/// The double-click (or confirm) action: gear toggles equipped, anything with a script is used.
	/// </summary>
	protected void Activate(MItem item) {
		if (item == null) return;
		if (FIsGear(item)) {
			SetEquipped(item, MPlayer.instance.InvidGetGear(item.slot) != item.invid);
		} else {
			UseItem(item);
		}
	}

	/// <summary>
	/// A cursed slot keeps what it holds: nothing is equipped into it or taken out of it.
	/// </summary>
	protected void SetEquipped(MItem item, bool fEquip) {
		if (!FIsGear(item)) return;
		MPlayer player = MPlayer.instance;
		if (player.FIsSlotCursed(item.slot)) return;
		if (fEquip) {
			player.EquipItem(item.slot, item.invid);
		} else if (player.InvidGetGear(item.slot) == item.invid) {
			player.UnequipItem(item.slot);
		}
		SoundPlayer.ButtonClick();
		Refresh();
	}

	/// <summary>
	/// Runs the item's "script" with the item as namespace "item", as acquiring does, and as the
	/// context data that the consume op removes; an "invpopup" entry state shows it in the
	/// inventory popup. Consumables are used up first, as in combat.
	/// </summary>
	protected void UseItem(MItem item) {
		if (item == null) return;
		string strScript = StrUseScript(item);
		if (string.IsNullOrEmpty(strScript)) return;
		if (string.Equals(item.cat, "consumable", StringComparison.CurrentCultureIgnoreCase)) {
			MPlayer.instance.RemoveItem(item.invid, 1);
		}
		ScriptContext ctx = new ScriptContext(strScript, MPlayer.instance, Waa.instance != null ? Waa.instance.waa : null, item, false);
		ctx.evalContext.AddNamespace("item", item);
		ctx.Run();
		m_fRefresh = true;
	}

	void ShowDrag(Vector2 pos, MItem item) {
		if (dragIcon == null || item == null) return;
		dragIcon.gameObject.SetActive(true);
		dragIcon.sprite = SprIcon(item);
		dragIcon.transform.position = pos;
	}

	InventoryGear GearAt(Vector2 pos) {
		foreach (InventoryGear ig in m_aryGear) {
			RectTransform rt = ig.transform as RectTransform;
			if (rt != null && rt.rect.Contains(rt.InverseTransformPoint(pos))) return ig;
		}
		return null;
	}

	void OnDropItem(Vector2 pos, InventoryItem row) {
		if (dragIcon != null) dragIcon.gameObject.SetActive(false);
		InventoryGear ig = GearAt(pos);
		if (ig != null && row.item != null && ig.slot == row.item.slot) SetEquipped(row.item, true);
	}

	void OnDropGear(Vector2 pos, InventoryGear ig) {
		if (dragIcon != null) dragIcon.gameObject.SetActive(false);
		if (ig.item != null && GearAt(pos) != ig) SetEquipped(ig.item, false);
	}

	/// <summary>
	/// The close button: the owner pops the state, which then calls OnClose.
	/// </summary>
	public void Close() {
		if (onClose != null) onClose();
	}

	/// <summary>
	/// Called as the screen goes away: the items have been seen, so none stays new.
	/// </summary>
	public void OnClose() {
		InventoryItem.DeselectAll();
		InventoryGear.DeselectAll();
		MPlayer.instance.hasNewItems = false;
	}
}
