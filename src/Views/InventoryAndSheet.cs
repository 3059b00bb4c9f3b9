/*
 * Builds the inventory screens, the character sheet and the skill dialog lines in code:
 * RegisterInventoryAndSheet hands Prefab a builder per resource path, and each builder fills its
 * component's fields with parts from Go and Text and with Resources.Load on paths registered in
 * this same method. Several fields are set through Set by a member name given as a plain string,
 * which the compiler does not check. InventoryScreen serves both the Inventory and the
 * InventorySwitch screen.
 */
using UnityEngine;
using UnityEngine.UI;

public static partial class Views {
	/// <summary>
	/// The inventory (mouse and gamepad layouts) and the character sheet with the rows they
	/// instantiate. Buttons are named for clicking: rows and gear slots take their item or slot
	/// name from Inventory, the selected item's buttons are "use" and "equip", and each skill line
	/// has an "upgrade" button.
	/// </summary>
	static void RegisterInventoryAndSheet() {
		Prefab( "views/inventory_item", InventoryItemRow );
		Prefab( "views/inventory_gear", InventoryGearSlot );
		Prefab( "views/inventory_filter", () => {
			var ifb = Go( "filter", null, typeof( Button ), typeof( InventoryFilterButton ) ).GetComponent<InventoryFilterButton>();
			ifb.frameImage = Go<Image>( "frame", ifb.transform );
			ifb.iconImage = Go<Image>( "icon", ifb.transform );
			return ifb.gameObject;
		} );
		// The switch filter button has a title text in place of a frame image.
		Prefab( "views/inventory_filter_switch", () => {
			var ifb = Go( "filter", null, typeof( Button ), typeof( InventoryFilterButtonSwitch ) ).GetComponent<InventoryFilterButtonSwitch>();
			ifb.iconImage = Go<Image>( "icon", ifb.transform );
			ifb.titleText = Text( "title", ifb.transform );
			return ifb.gameObject;
		} );
		Prefab( "prefabs/ui/inventory", () => InventoryScreen<Inventory>( "inventory" ).gameObject );
		Prefab( "prefabs/ui/inventory_switch", () => {
			// InventorySwitch satisfies the where clause on Inventory, so it gets the same parts
			// plus filterSwitchPrefab.
			var inv = InventoryScreen<InventorySwitch>( "inventory_switch" );
			inv.filterSwitchPrefab = Resources.Load<InventoryFilterButtonSwitch>( "views/inventory_filter_switch" );
			return inv.gameObject;
		} );
		Prefab( "views/skill_line", SkillLine );
		Prefab( "prefabs/ui/character_sheet", CharacterSheet );
		Prefab( "views/dialog/add_skill", () => IconAndSay( "add_skill", "You learn a skill: {0}", null ) );
		// The placeholders are numbered out of reading order: {1} appears last.
		Prefab( "views/dialog/progress_skill", () => IconAndSay( "progress_skill", "{0}", "{0}: {2} of {3} XP toward level {1}" ) );
		Prefab( "views/dialog/level_skill", () => {
			var ols = Go<OptionsLevelSkill>( "level_skill", null );
			ols.textFormat = "{0}";
			ols.alternateTextFormat = "{0} reaches level {1}!";
			ols.iconImage = Go<Image>( "icon", ols.transform );
			ols.insertText = Text( "text", ols.transform );
			// levelUpText is set by name through Set, while the other parts are plain field
			// assignments.
			Set( ols, "levelUpText", Text( "level_up", ols.transform ) );
			return ols.gameObject;
		} );
	}

	/// <summary>
	/// The lines every dialog shows for addskill and for the levels auto-level buys or works
	/// toward.
	/// </summary>
	static void SkillLineParts( Component dialog ) {
		// These paths match the ones RegisterInventoryAndSheet passes to Prefab; dialog is typed
		// only as Component, so whether it has these three members is not checked at compile time.
		Set( dialog, "addSkillPrefab", Resources.Load<OptionsIconAndSay>( "views/dialog/add_skill" ) );
		Set( dialog, "progressSkillPrefab", Resources.Load<OptionsIconAndSay>( "views/dialog/progress_skill" ) );
		Set( dialog, "levelSkillPrefab", Resources.Load<OptionsLevelSkill>( "views/dialog/level_skill" ) );
	}

	/// <summary>
	/// Filters by item category: everything, gear, the rest.
	/// </summary>
	static T InventoryScreen<T>( string strName ) where T : Inventory {
		var inv = Go( strName, null, typeof( RectTransform ), typeof( T ) ).GetComponent<T>();
		// Three filters, each categories value a comma-separated list such as consumable,misc.
		inv.filters = new[] {
			new Inventory.FilterDesc { title = "All", categories = "" },
			new Inventory.FilterDesc { title = "Gear", categories = "gear" },
			new Inventory.FilterDesc { title = "Stuff", categories = "consumable,misc" },
		};
		inv.itemPrefab = Resources.Load<InventoryItem>( "views/inventory_item" );
		inv.itemParent = Go( "items", inv.transform ).transform;
		inv.filterPrefab = Resources.Load<InventoryFilterButton>( "views/inventory_filter" );
		inv.filterParent = Go( "filters", inv.transform ).transform;
		inv.gearPrefab = Resources.Load<InventoryGear>( "views/inventory_gear" );
		inv.gearParent = Go( "gear", inv.transform ).transform;
		inv.statsText = Text( "stats", inv.transform );
		inv.descriptionText = Text( "description", inv.transform );
		inv.useButton = Go( "use", inv.transform, typeof( Button ), typeof( InventoryUseItemButton ) ).GetComponent<InventoryUseItemButton>();
		// The use button's captionText is set by name, like the row fields below.
		Set( inv.useButton, "captionText", Text( "caption", inv.useButton.transform ) );
		inv.equipButton = Go( "equip", inv.transform, typeof( Button ), typeof( InventoryEquipUnequipButton ) ).GetComponent<InventoryEquipUnequipButton>();
		// The Unequip caption goes into equippedObject and the Equip caption into
		// unequippedObject.
		inv.equipButton.equippedObject = Text( "unequip", inv.equipButton.transform, "Unequip" ).gameObject;
		inv.equipButton.unequippedObject = Text( "equip", inv.equipButton.transform, "Equip" ).gameObject;
		return inv;
	}

	static GameObject InventoryItemRow() {
		var row = Go( "item", null, typeof( RectTransform ), typeof( Button ), typeof( InventoryItem ) ).GetComponent<InventoryItem>();
		Set( row, "icon", Go<Image>( "icon", row.transform ) );
		Set( row, "title", Text( "title", row.transform ) );
		Set( row, "quantityText", Text( "quantity", row.transform ) );
		// equippedText gets a literal string, not a Text part.
		Set( row, "equippedText", "(equipped)" );
		return row.gameObject;
	}

	/// <summary>
	/// A slot shows its name and either the item or "no &lt;slot&gt;".
	/// </summary>
	static GameObject InventoryGearSlot() {
		var ig = Go( "gear_slot", null, typeof( RectTransform ), typeof( Button ), typeof( InventoryGear ) ).GetComponent<InventoryGear>();
		Set( ig, "slotName", Text( "slot", ig.transform ) );
		Set( ig, "icon", Go<Image>( "icon", ig.transform ) );
		Set( ig, "itemName", Text( "item", ig.transform ) );
		Set( ig, "emptyIcon", Go<Image>( "empty_icon", ig.transform ) );
		// emptyName takes the empty text's GameObject rather than the Text itself.
		Set( ig, "emptyName", Text( "empty", ig.transform ).gameObject );
		return ig.gameObject;
	}

	static GameObject SkillLine() {
		var sll = Go( "line", null, typeof( RectTransform ), typeof( SkillListingLine ) ).GetComponent<SkillListingLine>();
		sll.titleText = Text( "title", sll.transform );
		sll.levelText = Text( "level", sll.transform );
		sll.tooltipLink = Go<Link>( "tooltip", sll.transform );
		sll.upgradeButton = Go<Button>( "upgrade", sll.transform );
		// The cost text sits under the upgrade button.
		sll.upgradeCostText = Text( "cost", sll.upgradeButton.transform );
		return sll.gameObject;
	}

	/// <summary>
	/// One listing per kind of line, in the sheet's order, and the stats paragraph.
	/// </summary>
	static GameObject CharacterSheet() {
		var gobj = Go( "character_sheet", null, typeof( RectTransform ) );
		// One loaded line prefab, from the path registered as views/skill_line, is shared by every
		// listing.
		var line = Resources.Load<SkillListingLine>( "views/skill_line" );
		// Enum.GetValues yields values sorted by numeric value, not by declaration order; each
		// listing is named from the value's name lowercased, so a value Abc becomes abc_list.
		foreach( SkillListing.SkillType type in System.Enum.GetValues( typeof( SkillListing.SkillType ) ) ) {
			var listing = Go<SkillListing>( type.ToString().ToLowerInvariant() + "_list", gobj.transform );
			listing.skillType = type;
			listing.linePrefab = line;
		}
		// The stats text is held by no field; only its name under the sheet identifies it.
		Text( "stats", gobj.transform );
		return gobj;
	}
}
