using System.Collections.Generic;

/// <summary>
/// Gamepad layout of the inventory: the triggers step through the filters that have items, up and
/// down move the selection, and confirm uses or equips the selected item as a double click would.
/// </summary>
public class InventorySwitch : Inventory {
	public InventoryFilterButtonSwitch filterSwitchPrefab;

	List<InventoryFilterButtonSwitch> m_aryFilterSw = new List<InventoryFilterButtonSwitch>();

	protected override void BuildFilters() {
		if (filterSwitchPrefab == null || filters == null) return;
		for (int i = 0; i < filters.Length; i++) {
			InventoryFilterButtonSwitch ifb = Instantiate(filterSwitchPrefab);
			ifb.transform.SetParent(filterParent, false);
			ifb.index = i;
			ifb.filter = filters[i];
			ifb.onClick = (b) => SetFilter(b.index);
			m_aryFilterSw.Add(ifb);
		}
	}

	/// <summary>
	/// A filter with no items is greyed out, unless it is the current one.
	/// </summary>
	protected override void ShowFilters() {
		foreach (InventoryFilterButtonSwitch ifb in m_aryFilterSw) {
			ifb.interactable = ifb.index == m_iFilter || CItemFilter(ifb.index) > 0;
			if (ifb.index == m_iFilter) ifb.Select();
		}
	}

	int CItemFilter(int iFilter) {
		int c = 0;
		foreach (MItem item in MPlayer.instance.items.Values) {
			if (FMatchesFilter(iFilter, item)) c++;
		}
		return c;
	}

	protected override void Update() {
		base.Update();
		// Keyboard navigation, first load: the top row is picked when nothing is selected.
		if (m_itemSelected == null && m_aryRow.Count > 0) Select(m_aryRow[0].item);

		if (Controls.ui.GetKeyDown(Key.UI_LeftTrigger)) StepFilter(-1);
		if (Controls.ui.GetKeyDown(Key.UI_RightTrigger)) StepFilter(1);
		if (Controls.ui.GetKeyDown(Key.UI_Up)) StepSelection(-1);
		if (Controls.ui.GetKeyDown(Key.UI_Down)) StepSelection(1);
		if (Controls.ui.GetKeyDown(Key.UI_Confirm)) Activate(m_itemSelected);
	}

	/// <summary>
	/// Moves to the next filter in that direction that has items, wrapping around.
	/// </summary>
	void StepFilter(int d) {
		if (filters == null || filters.Length == 0) return;
		for (int i = 1; i < filters.Length; i++) {
			int iFilter = ((m_iFilter + d * i) % filters.Length + filters.Length) % filters.Length;
			if (CItemFilter(iFilter) > 0) {
				m_itemSelected = null;
				SetFilter(iFilter);
				return;
			}
		}
	}

	void StepSelection(int d) {
		if (m_aryRow.Count == 0) return;
		int i = m_aryRow.FindIndex((row) => row.item == m_itemSelected);
		i = UnityEngine.Mathf.Clamp(i + d, 0, m_aryRow.Count - 1);
		SoundPlayer.ButtonSelect();
		Select(m_aryRow[i].item);
	}
}
