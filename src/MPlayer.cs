/*
 * Keeps the single player's saved state: the flat flag store inherited from MData, plus daily
 * flags, permanent flags, inventory items keyed by invid, gear slots, effect stacks, skill levels,
 * registered property names and per-player store stock. GetString looks a key up in the player's
 * own data, then in property defaults, then in daily flags and then in permanent flags, and
 * numeric results are shifted by skill, effect and equipped-gear adjustments. Items enter through
 * AddItem, which assigns invids, runs acquire scripts and may fill a gear slot. RemoveItem clears
 * any gear slot that pointed at a removed entry. SerializeInternal and DeserializeInternal move
 * all of this to and from JSON, and loading also resets the global next-invid and next-timestamp
 * counters.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Text;

public class MPlayer : MData
{

	/// <summary>
	/// Replaced with an empty store by Clear and emptied by RemoveDailyFlags; GetString consults it
	/// only after the player's own data and property defaults.
	/// </summary>
	public MData dailyflags;
	/// <summary>
	/// Created in the constructor and never touched by Clear, so device-level settings kept here
	/// survive Clear; every place that rebuilds it also turns removeZeroes off.
	/// </summary>
	public MData permaflags;
	public Dictionary<int, MItem> items; // note: these keys are the invids
	/// <summary>
	/// A value of 0 marks an empty slot; EquipItem and UnequipItem only change slots that already
	/// exist as keys, which come from loading or from SetString on "gear.&lt;slot&gt;".
	/// </summary>
	public Dictionary<string, int> gear; // key: the slot; value: the invid
	/// <summary>
	/// The value is a stack count: AddEffect adds one per call, and FTryGetFlagAdjustments
	/// multiplies the effect's delta by it.
	/// </summary>
	public Dictionary<string, int> effects; // active effects
	public Dictionary<string, int> skills;	// key: id of skill; value: level of that skill
	/// <summary>
	/// Holds undotted keys added by AddProperty or loaded from a save; GetString answers "0", or
	/// the caller's default, for these when no value is stored.
	/// </summary>
	public HashSet<string> propertyNames;
	public Dictionary<string, Store> stores; // live store data for player

	static MPlayer s_player;

	/// <summary>
	/// GetString hands keys with this prefix straight to the base lookup, skipping fallbacks and
	/// adjustments.
	/// </summary>
	const string KEY_MARKUSED_PREFIX = "_used_";
	const string CHARSHEET_STATS_SCRIPT = "ui_playerstats";
	const string INVENTORY_STATS_SCRIPT = "ui_playerstats_inv";
	public const string KEY_DAILYFLAGS = "dailyflags";
	public const string KEY_PERMAFLAGS = "permaflags";
	public const string KEY_DIALOGSTATE = "dialog_state";
	public const string KEY_LOCATION = "location";
	public const string KEY_AUTO_LEVEL = "auto_level";
	public const string KEY_XP = "xp";
	public const string KEY_CLASS_STAT = "class_stat";
	public const string KEY_NEW_MAP_LOCATIONS = "new_map_locations";
	public const string KEY_UNVISITED_MAP_LOCATIONS = "unvisited_map_locations";
	public const string KEY_PREFIX_MAP_LOCATION = "map_";
	public const string KEY_PARDNER_INDEX = "pardner";
	public const string KEY_PARDNER_LEVEL = "pardnerlevel";
	public const string KEY_PARDNER_POSITION = "pardnercombatposition";
	public const string KEY_HORSE_INDEX = "horse";
	public const string KEY_POSITION_X = "x";
	public const string KEY_POSITION_Z = "z";
	public const string KEY_FACING = "facing";
	public const string KEY_AUTO_LEVEL_SKILL = "_autolevelskill_";
	public const string KEY_AUTO_LEVEL_LAST_XP = "_autolevellastxp_";
	public const string KEY_KEYMAPPING = "keyboard_mapping";
	public const string KEY_ALLOW_GAMEPAD = "disallow_gamepad";
	public const string KEY_DIALOG_SPEED = "__dialog_speed__";
	public const string KEY_COMBAT_SPEED = "__combat_speed__";
	public const string KEY_HORSE_SPEED = "__horse_speed__";
	public const string KEY_SFX_LEVEL = "sfxlevel";
	public const string KEY_MUSIC_LEVEL = "musiclevel";
	public const string KEY_COMBAT_AUDIO_DISABLED = "combataudiodisabled";
	public const string KEY_NIGHTMODE_ENABLED = "nightmodeenabled";
	public const string KEY_NIGHTMODE_LEVEL = "nightmodelevel";
	const string KEY_NERD_MODE = "nerdmode";
	public const string KEY_DISABLE_LIGHT_FLASHING = "disablelightflashing";
	const string KEY_FINISHED_TUTORIAL = "finishedtutorial";
	const string KEY_SHOW_COMBAT_GRID = "showcombatgrid";
	const string KEY_DONT_SAVE_INVENTORY_OPTIONS = "dontsaveinventoryoptions";
	public const string KEY_BEST_FONT_MODE = "bestfontmode";
	public const string KEY_RUMBLE_ENABLED = "rumble";
	const string KEY_MEAT_BONUS = "meatbonus";
	const string KEY_MOVABLE_MAP_ICON_PREFIX = "_movable_map_icon_";
	const string KEY_CURSED_SLOT_PREFIX = "cursed_";
	const string KEY_TIME_PLAYED = "timeplayed";
	const string KEY_SECONDS_PLAYED = "secondsplayed";
	const string KEY_COLLECT_HAT_PREFIX = "collect_hat_";
	const string KEY_COLLECTED_MEAT = "collected_meat";

	/// <summary>
	/// Set by AddItem when an entry is created, and rebuilt on load from the items' isNew flags.
	/// </summary>
	bool m_fHasNewItems;


	/// <summary>
	/// Created and cleared on first access; later reads return the same object.
	/// </summary>
	public static MPlayer instance
	{
		get
		{
			if (s_player == null)
			{
				s_player = new MPlayer();
				s_player.Clear();
			}
			return s_player;
		}
	}

	public int xp
	{
		get
		{
			return GetInt(KEY_XP, 0, false);
		}
	}

	public string classStat
	{
		get
		{
			return GetString(KEY_CLASS_STAT, "", false);
		}
	}

	public int level
	{
		get
		{
			return GetInt("level", 0, false);
		}
	}

	public int meat
	{
		get
		{
			return GetInt("meat", 0, false);
		}
	}

	public int meatbonus
	{
		get
		{
			return GetInt(KEY_MEAT_BONUS, 0, false);
		}
	}

	public Gender gender
	{
		get
		{
			return (Gender)GetInt("gender", 0, false);
		}
	}


	/// <summary>
	/// The stored index is 1-based into the "pardners" bucket: index 2 returns lines[1], while 0, a
	/// negative index or one past the line count returns null.
	/// </summary>
	public string pardnerId
	{
		get
		{
			int n = GetInt(KEY_PARDNER_INDEX, 0, false);
			if (n < 1)
				return null;

			var bucket = ModelManager.GetBucket("pardners");
			if (bucket == null)
				return null;

			if (n > bucket.lines.Count)
				return null;

			return bucket.lines[n - 1];
		}
	}


	public int pardnerIndex
	{
		get
		{
			return GetInt(KEY_PARDNER_INDEX, 0, false);
		}
	}


	public int pardnerLevel
	{
		get
		{
			return GetInt(KEY_PARDNER_LEVEL, 0, false);
		}
	}


	public int pardnerPosition
	{
		get
		{
			return GetInt(KEY_PARDNER_POSITION, 1, false);
		}
	}


	/// <summary>
	/// Ignores horseIndex and scans the "horses" bucket in order, returning the first id whose own
	/// flag reads true, so with several set the earliest bucket line wins.
	/// </summary>
	public string horseId
	{
		get
		{
			MBucket bucket = ModelManager.GetBucket("horses");
			if (bucket == null)
				return null;

			for (int i = 0; i < bucket.lines.Count; i++)
			{
				string idHorseT = bucket.lines[i];
				if (GetBool(idHorseT, false, false))
					return idHorseT;
			}
			return null;
		}
	}

	public int horseIndex
	{
		get
		{
			return GetInt(KEY_HORSE_INDEX, 0, false);
		}
	}



	public int x
	{
		get
		{
			return GetInt(KEY_POSITION_X, 0, false);
		}
		set
		{
			SetInt(KEY_POSITION_X, value);
		}
	}

	public int z
	{
		get
		{
			return GetInt(KEY_POSITION_Z, 0, false);
		}
		set
		{
			SetInt(KEY_POSITION_Z, value);
		}
	}


	public bool facingRight
	{
		get
		{
			// Defaults to 1, so a player with no stored facing is treated as facing right.
			var n = GetInt(KEY_FACING, 1, false);
			return (n != 0);
		}
		set
		{
			int n = value ? 1 : 0;
			SetInt(KEY_FACING, n);
		}
	}
	
	
	/// <summary>
	/// Coordinates are kept as an opaque string under the prefix plus the id; null when none was
	/// stored.
	/// </summary>
	public string StrMovableMapIconCoords(string strWaaid)
	{
		var strKey = KEY_MOVABLE_MAP_ICON_PREFIX + strWaaid;
		return GetString(strKey, null, false);
	}
	

	public void SetMovableMapIconCoords(string strWaaid, string strCoords)
	{
		var strKey = KEY_MOVABLE_MAP_ICON_PREFIX + strWaaid;
		SetString(strKey, strCoords);
	}


	/// <summary>
	/// Settings from here through disablelightflashing live in permaflags, so they are not part of
	/// Serialize output and are saved through SerializePermaflags.
	/// </summary>
	public string keymapping
	{
		get
		{
			return permaflags.GetString(KEY_KEYMAPPING, null, false);
		}
		set
		{
			permaflags.SetString(KEY_KEYMAPPING, value);
		}
	}


	public bool allowGamepad
	{
		get
		{
			// Defaults to true when nothing is stored.
			return permaflags.GetBool(KEY_ALLOW_GAMEPAD, true, false);
		}
		set
		{
			permaflags.SetBool(KEY_ALLOW_GAMEPAD, value);
		}
	}


	public float dialogSpeed
	{
		get
		{
			return permaflags.GetFloat(KEY_DIALOG_SPEED, 1, false);
		}
		set
		{
			permaflags.SetFloat(KEY_DIALOG_SPEED, value);
		}
	}


	public float combatSpeed
	{
		get
		{
			return permaflags.GetFloat(KEY_COMBAT_SPEED, 1, false);
		}
		set
		{
			permaflags.SetFloat(KEY_COMBAT_SPEED, value);
		}
	}


	public float horseSpeed
	{
		get
		{
			return permaflags.GetFloat(KEY_HORSE_SPEED, 1, false);
		}
		set
		{
			permaflags.SetFloat(KEY_HORSE_SPEED, value);
		}
	}


	/// <summary>
	/// Unlike the permaflags settings, this and the next few options are stored in the player's own
	/// data and so travel with the save.
	/// </summary>
	public bool nerdMode
	{
		get
		{
			return GetBool(KEY_NERD_MODE, false, false);
		}
		set
		{
			SetBool(KEY_NERD_MODE, value);
		}
	}


	public bool showCombatGrid
	{
		get
		{
			return GetBool(KEY_SHOW_COMBAT_GRID, false, false);
		}
		set
		{
			SetBool(KEY_SHOW_COMBAT_GRID, value);
		}
	}


	/// <summary>
	/// Stored inverted: the flag records "don't save", so a missing key means true and setting true
	/// writes false.
	/// </summary>
	public bool saveInventoryOptions
	{
		get
		{
			return !GetBool(KEY_DONT_SAVE_INVENTORY_OPTIONS, false, false);
		}

		set
		{
			SetBool(KEY_DONT_SAVE_INVENTORY_OPTIONS, !value);
		}
	}


	public bool bestFontMode
	{
		get
		{
			return GetBool(KEY_BEST_FONT_MODE, false, false);
		}
		set
		{
			SetBool(KEY_BEST_FONT_MODE, value);
		}
	}


	public bool rumble
	{
		get
		{
			return permaflags.GetBool(KEY_RUMBLE_ENABLED, true, false);
		}
		set
		{
			permaflags.SetBool(KEY_RUMBLE_ENABLED, value);
		}
	}

	
	public int sfxLevel
	{
		get
		{
			// Volume levels default to 100 when unset.
			return permaflags.GetInt(KEY_SFX_LEVEL, 100, false);
		}
		set
		{
			permaflags.SetInt(KEY_SFX_LEVEL, value);
		}
	}


	public int musicLevel
	{
		get
		{
			return permaflags.GetInt(KEY_MUSIC_LEVEL, 100, false);
		}
		set
		{
			permaflags.SetInt(KEY_MUSIC_LEVEL, value);
		}
	}


	public bool combatAudioDisabled
	{
		get
		{
			return permaflags.GetBool(KEY_COMBAT_AUDIO_DISABLED, false, false);
		}
		set
		{
			permaflags.SetBool(KEY_COMBAT_AUDIO_DISABLED, value);
		}
	}

	public bool nightmodeEnabled
	{
		get
		{
			return permaflags.GetBool(KEY_NIGHTMODE_ENABLED, false, false);
		}
		set
		{
			permaflags.SetBool(KEY_NIGHTMODE_ENABLED, value);
		}
	}

	public float nightmodeLevel
	{
		get
		{
			return permaflags.GetFloat(KEY_NIGHTMODE_LEVEL, 0.50f, false);
		}
		set
		{
			permaflags.SetFloat(KEY_NIGHTMODE_LEVEL, value);
		}
	}

	public bool disablelightflashing
	{
		get
		{
			return permaflags.GetBool(KEY_DISABLE_LIGHT_FLASHING, false, false);
		}
		set
		{
			permaflags.SetBool(KEY_DISABLE_LIGHT_FLASHING, value);
		}
	}


	public bool finishedTutorial
	{
		get
		{
			return GetBool(KEY_FINISHED_TUTORIAL, false, false);
		}
	}


	public bool autoLevel
	{
		get
		{
			return GetBool(KEY_AUTO_LEVEL, false, false);
		}
		set
		{
			SetBool(KEY_AUTO_LEVEL, value);
		}
	}


	public bool FHasOption(string strOption)
	{
		string strKey = "option_" + strOption;
		return GetBool(strKey, false, false);
	}


	/// <summary>
	/// An "option_new_" flag set to true means the option is still unseen; a missing or false flag
	/// counts as seen.
	/// </summary>
	public bool FHasSeenOption(string strOption)
	{
		string strKey = "option_new_" + strOption;
		return (!GetBool(strKey, false, false));
	}


	public void SetHasSeenOption(string strOption)
	{
		string strKey = "option_new_" + strOption;
		SetBool(strKey, false);
	}


	/// <summary>
	/// Hours are not wrapped: 3725 gives 5 seconds, 62 % 60 = 2 minutes and 1 hour, i.e.
	/// "01:02:05", and 360000 gives "100:00:00".
	/// </summary>
	string FormatTime(int n)
	{
		int nSecond = n % 60;
		int nMinute = (n / 60) % 60;
		int nHour = n / 3600;
		return string.Format("{0:d2}:{1:d2}:{2:d2}", nHour, nMinute, nSecond);
	}


	public int secondsPlayed
	{
		get
		{
			return GetInt(KEY_SECONDS_PLAYED, 0, false);
		}
	}


	/// <summary>
	/// Keeps the raw seconds and the formatted string in step; Clear calls this with 0 so a fresh
	/// player stores "00:00:00".
	/// </summary>
	public void AccumulateTimePlayed(int dN)
	{
		int nSeconds = secondsPlayed;
		nSeconds += dN;
		SetInt(KEY_SECONDS_PLAYED, nSeconds);
		UpdateTimePlayed(nSeconds);
	}


	void UpdateTimePlayed(int n)
	{
		SetString(KEY_TIME_PLAYED, FormatTime(n));
	}


	public string timePlayed
	{
		get
		{
			string str = GetString(KEY_TIME_PLAYED, null, false);
			if (!string.IsNullOrEmpty(str))
				return str;

			return FormatTime(0);
		}
	}


	/// <summary>
	/// A save holding a "house_diff" key can only be loaded when the "house" DLC is present; any
	/// other save loads.
	/// </summary>
	public bool FCanLoad()
	{
		if (!DLC.FHasDlc("house"))
		{
			if (HasKey("house_diff"))
				return false;
		}
		return true;
	}


	/// <summary>
	/// This is the only place permaflags is created apart from loading, which is why Clear leaves
	/// it alone.
	/// </summary>
	public MPlayer() : base(Category.PLAYER, "PLAYER")
	{
		permaflags = new MData(Category.FLAGS, KEY_PERMAFLAGS);
		permaflags.removeZeroes = false;
	}



	/// <summary>
	/// Resets the base data and every per-save collection, then writes the zeroed time-played
	/// string back into the fresh data.
	/// </summary>
	public override void Clear()
	{
		base.Clear();

		dailyflags = new MData(Category.FLAGS, KEY_DAILYFLAGS);
		items = new Dictionary<int, MItem>();
		gear = new Dictionary<string, int>();
		effects = new Dictionary<string, int>();
		skills = new Dictionary<string, int>();
		stores = new Dictionary<string, Store>();
		propertyNames = new HashSet<string>();
		AccumulateTimePlayed(0);
	}


	/// <summary>
	/// Yields only keys of the player's own data, not daily or permanent flags; SerializeInternal
	/// writes exactly these as "flags".
	/// </summary>
	public IEnumerable<string> flags
	{
		get
		{
			foreach (string strKey in data.Keys)
			{
				yield return strKey;
			}
			yield break;
		}
	}


	public void SetLocation(string waaid)
	{
		SetString(KEY_LOCATION, waaid);
	}


	public string location
	{
		get
		{
			return GetString(KEY_LOCATION, null, false);
		}
	}


	public bool FIsSlotCursed(string strSlot)
	{
		return GetBool(KEY_CURSED_SLOT_PREFIX + strSlot, false, false);
	}


	public void AddEffect(string str)
	{
		int n;
		// TryGetValue leaves n at 0 for an unknown effect, so the first add stores 1 and a second
		// add stores 2; RemoveEffect drops all stacks at once.
		effects.TryGetValue(str, out n);
		effects[str] = n + 1;
	}


	public void RemoveEffect(string str)
	{
		effects.Remove(str);
	}


	public void RemoveAllEffects()
	{
		effects.Clear();
	}


	public bool hasNewMapLocations
	{
		get
		{
			return HasKey(KEY_NEW_MAP_LOCATIONS);
		}
	}


	public void ClearNewMapLocations()
	{
		RemoveKey(KEY_NEW_MAP_LOCATIONS);
	}


	/// <summary>
	/// Returns false when the map flag is already set; otherwise stores it as 1, which GetBool
	/// reads back as true, and appends the name to both the new and the unvisited lists.
	/// </summary>
	public bool FTryMapUnlock(string strName)
	{
		string strKey = KEY_PREFIX_MAP_LOCATION + strName;
		if (GetBool(strKey, false, false))
		{
			// already unlocked
			return false;
		}

		SetInt(strKey, 1);

		AddToArray(KEY_NEW_MAP_LOCATIONS, strName);
		AddToArray(KEY_UNVISITED_MAP_LOCATIONS, strName);

		return true;
	}


	public void SetMapLocationVisited(string strName)
	{
		List<string> a = GetArray(KEY_UNVISITED_MAP_LOCATIONS);
		// The array is written back only when the name was actually present.
		if (a.Remove(strName))
			SetArray(KEY_UNVISITED_MAP_LOCATIONS, a);
	}


	public void EquipItem(string strSlot, int invid)
	{
		if (!gear.ContainsKey(strSlot))
		{
			return;
		}
		gear[strSlot] = invid;
	}


	public void UnequipItem(string strSlot)
	{
		if (!gear.ContainsKey(strSlot))
		{
			return;
		}
		gear[strSlot] = 0;
	}


	public bool hasNewItems
	{
		get
		{
			return m_fHasNewItems;
		}
		// Setting true only raises the flag; setting false also clears isNew on every item, and
		// repeating the current value does nothing.
		set
		{
			if (m_fHasNewItems == value)
				return;

			m_fHasNewItems = value;
			if (!m_fHasNewItems)
			{
				foreach (MItem item in items.Values)
					item.isNew = false;
			}
		}
	}


	/// <summary>
	/// TFN.False never equips; TFN.True equips over whatever the slot holds; TFN.Nil equips only
	/// when the slot exists with value 0. Non-gear items, items without a slot and cursed slots are
	/// skipped, and EquipItem itself skips slots that are not keys in gear.
	/// </summary>
	private void HandleEquipPreference(MItem item, int invid, TFN tfnEquip)
	{
		if (tfnEquip == TFN.False)
			return;

		if (item.cat != "gear")
			return;

		string strSlot = item.slot;
		if (string.IsNullOrEmpty(strSlot))
			return;

		// cursed items never are automatically equipped, or swapped
		if (FIsSlotCursed(strSlot))
			return;

		if (tfnEquip == TFN.Nil)
		{
			// don't automatically set the equipment, unless the slot is unfilled
			int nInvidCur;
			if (gear.TryGetValue(strSlot, out nInvidCur))
			{
				if (nInvidCur != 0)
				{
					return;
				}
			}
		}

		EquipItem(strSlot, invid);
	}


	/// <summary>
	/// The three keys are tried in order and the first non-empty script wins; it runs against this
	/// player and the current Waa if one exists, with the item exposed as "item".
	/// </summary>
	void OnAcquire(MItem item)
	{
		string strScript = item.GetString("onacquire", null, false);
		if (string.IsNullOrEmpty(strScript))
		{
			strScript = item.GetString("onaquire", null, false);
			if (string.IsNullOrEmpty(strScript))
			{
				strScript = item.GetString("onacquiwe", null, false);
			}
		}

		if (!string.IsNullOrEmpty(strScript))
		{
			ScriptContext ctx = new ScriptContext(strScript, this, Waa.instance != null ? Waa.instance.waa : null,
					null, false);
			ctx.evalContext.AddNamespace("item", item);
			ctx.Run();
		}
	}


	/// <summary>
	/// For a stackable item already held, any entry with the same id gets its quantity raised and
	/// timestamp renewed and that invid is returned, with no acquire script and no equip step.
	/// Otherwise a stackable item becomes one clone holding all cItem, while a non-stackable one
	/// becomes cItem clones of quantity 1, each with its own invid; adding 3 non-stackable items
	/// runs OnAcquire three times and returns the third invid.
	/// </summary>
	public int AddItem(MItem item, int cItem, TFN tfnEquip = TFN.Nil)
	{
		if (cItem < 1)
		{
			return 0;
		}

		// Every path through this loop body returns, so it runs once.
		for (; ; )
		{
			if (item == null)
			{
				return 0;
			}

			// Temporary hack to unlock hats
			if (item.cat == "gear" && item.slot == "hat") {
				// Runs before the stack check, so the hat flag is set even when an existing stack
				// absorbs the item.
				permaflags.SetBool(KEY_COLLECT_HAT_PREFIX + item.id, true);
			}

			if (item.isStackable)
			{
				string idItem = item.id;
				foreach (MItem itemExisting in items.Values)
				{
					if (itemExisting.id != idItem)
						continue;

					itemExisting.quantity += cItem;
					itemExisting.timestamp = MItem.timestampNew;

					return itemExisting.invid;
				}
			}


			// new item being added

			m_fHasNewItems = true;

			int invid;
			invid = 0;
			while (cItem > 0)
			{
				bool fClone = item.isStackable;
				invid = item.invid;
				int cMyItem = fClone ? cItem : 1;
				cItem -= cMyItem;

				MItem itemNew = item.Clone();
				itemNew.timestamp = MItem.timestampNew;

				// A stackable source that already carries an invid keeps it, replacing any entry
				// under that key; all other clones get a fresh invid.
				if (!fClone || invid == 0)
				{
					// we're taking the passed item and converting it to an inventory item
					invid = MItem.invidNew;
					itemNew.invid = invid;
				}

				itemNew.quantity = cMyItem;
				itemNew.isNew = true;
				items[invid] = itemNew;

				OnAcquire(itemNew);

				HandleEquipPreference(itemNew, invid, tfnEquip);

			}

			return invid;
		}
	}


	public int AddItem(string strId, int cItem, TFN tfnEquip)
	{
		// Returns 0, adding nothing, when the id has no item model.
		MItem item = ModelManager.GetItem(strId);
		if (item == null)
		{
			return 0;
		}

		return AddItem(item, cItem, tfnEquip);
	}


	/// <summary>
	/// With quantity 3 and cItem 5 the entry is removed; with quantity 5 and cItem 2 it stays with
	/// 3. On removal only the first gear slot found holding this invid is set back to 0.
	/// </summary>
	public void RemoveItem(int invid, int cItem = 1)
	{
		if (!items.TryGetValue(invid, out MItem itemRemoved))
		{
			return;
		}


		// Entries with a negative quantity are left unchanged.
		if (itemRemoved.quantity < 0)
		{
			return;
		}



		if (itemRemoved.quantity <= cItem)
		{
			items.Remove(invid);

			// search through gear slots
			string strSlotFound = null;
			foreach (var kvp in gear)
			{
				if (kvp.Value == invid)
				{
					strSlotFound = kvp.Key;
					break;
				}
			}
			if (strSlotFound != null)
			{
				gear[strSlotFound] = 0;
			}
		}
		else
		{
			itemRemoved.quantity -= cItem;
		}
	}


	/// <summary>
	/// When the matching entry is stackable, or only one is asked for, the first match loses cItem
	/// through the invid overload; otherwise up to cItem separate matching entries are collected
	/// and each loses one, so three unstackable copies with cItem 2 lose the first two found.
	/// </summary>
	public void RemoveItem(string strId, int cItem = 1)
	{
		if (cItem < 1)
			return;

		int invidStackable = 0;
		List<int> cInvid = null;

		foreach (MItem itemT in items.Values)
		{
			if (itemT.id != strId)
				continue;

			if (itemT.isStackable || (cItem == 1))
			{
				invidStackable = itemT.invid;
				break;
			}
			
			if (cInvid == null)
				cInvid = new List<int>();
			cInvid.Add(itemT.invid);
			if (cInvid.Count >= cItem)
				break;
		}

		if (invidStackable != 0)
			RemoveItem(invidStackable, cItem);

		if (cInvid != null)
		{
			for (int i = 0; i < cInvid.Count; i++)
				RemoveItem(cInvid[i]);
		}
	}


	/// <summary>
	/// Sums the raw "qty" value of every entry with this id; an entry without that key adds 0.
	/// </summary>
	public int CItem(string strId)
	{
		int n = 0;
		foreach (MData idb in items.Values)
		{
			if (idb.id != strId)
				continue;

			int nT = idb.GetInt("qty", 0, false);
			n += nT;
		}

		return n;
	}


	public void AddXP(int dXp)
	{
		// No bounds are applied, so a negative dXp can drive xp below zero.
		SetInt(KEY_XP, xp + dXp);

	}

	public bool FTryRemoveXP(int dXp)
	{
		int n = xp;
		// With 10 xp, removing 15 returns false and leaves xp at 10.
		if (n < dXp)
			return false;

		SetInt(KEY_XP, n - dXp);
		return true;
	}


	public void AddMeat(int meat)
	{
		// Never count negative stuff, after a merchant sale for example (meat value is negative to pay out player)
		if (meat > 0)
		{
			permaflags.AddToInt(KEY_COLLECTED_MEAT, meat);	
		}

		// The running total is clamped at zero: 30 meat plus -50 stores 0, while collected_meat
		// only ever grows.
		int n = GetInt("meat", 0, false) + meat;
		if (n < 0)
			n = 0;

		SetInt("meat", n);
	}

	public bool FTrySubtractMeat(int meatSubtract)
	{
		int n = meat;
		// With 20 meat, subtracting 25 fails and changes nothing.
		if (n < meatSubtract)
			return false;

		SetInt("meat", n - meatSubtract);
		return true;
	}

	public void MarkUsed(string id)
	{
		SetInt(KEY_MARKUSED_PREFIX + id, 1);
	}

	public bool IsUsed(string id)
	{
		return (GetInt(KEY_MARKUSED_PREFIX + id, 0, false) > 0);
	}

	/// <summary>
	/// Removes every used-marker key for the given location; other flags are kept.
	/// </summary>
	public void MarkAllUnused(string strWaaid)
	{
		// Matching is by prefix, so every key whose id starts with strWaaid is cleared; keys are
		// collected first because the dictionary cannot be changed while it is being enumerated.
		string waa = KEY_MARKUSED_PREFIX + strWaaid;
		List<string> toRemove = new List<string>();
		foreach (string strKey in data.Keys)
		{
			// Only keys carrying the used-marker prefix for this location are removed.
			if (strKey.StartsWith(waa))
				toRemove.Add(strKey);
		}
		foreach (string key in toRemove)
		{
			data.Remove(key);
		}
	}


	/// <summary>
	/// Dotted keys are stored but never registered, so they get no "0" default in GetString.
	/// </summary>
	public void AddProperty(string strKey, string strValue)
	{
		SetString(strKey, strValue);
		if (strKey.IndexOf('.') < 0)
		{
			// this is a top-level property name; add it to the property names list
			propertyNames.Add(strKey);
		}
	}

	public void AddProperty(string strKey, int nValue)
	{
		SetInt(strKey, nValue);
		if (strKey.IndexOf('.') < 0)
		{
			// this is a top-level property name; add it to the property names list
			propertyNames.Add(strKey);
		}
	}


	public override void SetString(string strKey, string strValue)
	{
		// A key such as "gear.hat" with value "12" sets gear slot hat (after TrimMore) to invid 12
		// and never reaches the flat data; the value has to parse as an int.
		string[] astrKeyParts = strKey.Split('.');

		// horrible hack to handle gear
		if ((astrKeyParts.Length > 1) && (astrKeyParts[0] == "gear"))
		{
			gear[TrimMore(astrKeyParts[1])] = int.Parse(strValue);
		}
		else
		{
			base.SetString(strKey, strValue);
		}
	}


	/// <summary>
	/// Reused context for adjustment scripts; the depth counter lets only the outermost call push
	/// and pop it, since skill deltas can read flags and re-enter through GetString.
	/// </summary>
	MEvalContext m_ectxFlagAdjustments;
	int m_nGetFlagAdjustmentsDepth;
	/// <summary>
	/// Sums three sources and reports whether any gave a nonzero part: each known skill's delta at
	/// its level, each known effect's delta times its stack count, and each equipped item's
	/// enchantment value for the key. A skill giving 2 and an effect giving 1 with 3 stacks yield 5
	/// and true.
	/// </summary>
	bool FTryGetFlagAdjustments(string strKey, out int dNOut)
	{
		if (m_ectxFlagAdjustments == null)
			m_ectxFlagAdjustments = new MEvalContext(this);

		dNOut = 0;
		int n = 0;
		bool f = false;

		if (m_nGetFlagAdjustmentsDepth <= 0)
			MEvalContext.Push(m_ectxFlagAdjustments);
		m_nGetFlagAdjustmentsDepth++;
		try
		{
			// calc all enchantments on our active skills
			foreach (var kvp in skills)
			{
				MSkill skill = ModelManager.GetSkill(kvp.Key);
				if (skill == null)
					continue;
				int nT = skill.GetDelta(strKey, kvp.Value);
				if (nT != 0)
				{
					f = true;
					n += nT;
				}
			}

			// calc all enchantments on active status effects
			foreach (var kvp in effects)
			{
				MEffect effect = ModelManager.GetEffect(kvp.Key);
				if (effect == null)
					continue;
				int nT = effect.GetDelta(strKey) * kvp.Value;
				if (nT != 0)
				{
					f = true;
					n += nT;
				}
			}

			// calc all enchantments on equipped gear
			foreach (var kvp in gear)
			{
				if (kvp.Value < 1)
					continue;
				if (!items.TryGetValue(kvp.Value, out MItem item))
					continue;
				if (item == null || item.enchantments == null)
					continue;
				int nT = item.enchantments.GetMadlibbedInt(strKey, 0, false);

				if (nT != 0)
				{
					f = true;
					n += nT;
				}
			}
		}
		finally
		{
			m_nGetFlagAdjustmentsDepth--;
			if (m_nGetFlagAdjustmentsDepth <= 0)
			{
				m_nGetFlagAdjustmentsDepth = 0;
				// Pops only if this context is still the current one, so a context pushed by
				// someone else is left in place.
				if (MEvalContext.instance == m_ectxFlagAdjustments)
					MEvalContext.Pop();
			}
		}

		dNOut = n;
		return f;
	}


	/// <summary>
	/// "gear.hat.damage" gives slot "hat" and, when an item is equipped there, returns that item
	/// with key "damage"; otherwise, including a key with no second dot, it returns this player
	/// with the key unchanged. Index 5 is the length of "gear.".
	/// </summary>
	public override MData ResolveSubData(string strKey, out string strKeyOut)
	{
		if (strKey.StartsWith("gear."))
		{
			int i = strKey.IndexOf('.', 5);
			if (i >= 5)
			{
				string strSlot = strKey.Substring(5, i - 5);
				int id;
				if (gear.TryGetValue(strSlot, out id) && (id != 0))
				{
					if (items.TryGetValue(id, out MItem itemT) && itemT != null)
					{
						strKeyOut = strKey.Substring(i + 1);
						return itemT;
					}
				}
			}
		}

		strKeyOut = strKey;
		return this;
	}


	/// <summary>
	/// A stored value of any kind stops the fallback chain; only a missing key moves on to property
	/// defaults, daily flags, permanent flags and finally strDef.
	/// </summary>
	public override string GetString(string strKey, string strDef = null, bool fWarnIfMissing = true)
	{
		if (strKey.StartsWith(KEY_MARKUSED_PREFIX))
			return base.GetString(strKey, strDef, fWarnIfMissing);

		string str = null;

		// support legacy properties directly in the player class data
		str = base.GetString(strKey, null, false);

		if (str == null)
		{
			if (propertyNames.Contains(strKey))
			{
				if (strDef == null)
				{
					str = "0";
				}
				else
				{
					str = strDef;
				}
			}
		}

		if (str == null)
		{
			str = dailyflags.GetString(strKey, null, false);
		}

		if (str == null)
		{
			str = permaflags.GetString(strKey, null, false);
		}

		bool fNotFound = (str == null);
		if (fNotFound)
		{
			str = strDef;
		}


		// Hacky code to change key values based on status effects and skills

		int n = 0;
		// Adjustments apply when nothing was found or the value parses as an int: a stored "4"
		// with +2 becomes "6", and a missing key with +3 becomes "3" whatever strDef was. A
		// non-numeric value is returned unchanged.
		if (fNotFound || (int.TryParse(str, out n)))
		{
			int dNAdjustments;
			if (FTryGetFlagAdjustments(strKey, out dNAdjustments))
			{
				fNotFound = false;
				n += dNAdjustments;
				str = n.ToString();
			}
		}

		return str;
	}


	public void RemoveDailyFlags()
	{
		dailyflags.Clear();
	}


	public void AddSkill(string strSkill, int nLevel = 1)
	{
		// Overwrites any previous level rather than adding to it.
		skills[strSkill] = nLevel;
	}


	public int NSkillLevel(string strSkill)
	{
		int nLevel;
		if (!skills.TryGetValue(strSkill, out nLevel))
			return 0;

		return nLevel;
	}


	public void RemoveSkill(string strSkill)
	{
		skills.Remove(strSkill);
	}


	public int InvidGetGear(string strSlot)
	{
		int invid;
		if (!gear.TryGetValue(strSlot, out invid))
		{
			return 0;
		}
		return invid;
	}


	public MItem ItemGetGear(string strSlot)
	{
		int invid = InvidGetGear(strSlot);
		if (invid == 0)
			return null;

		if (!items.TryGetValue(invid, out MItem item))
			return null;

		return item;
	}



	public bool FHasGear(string strSlot)
	{
		int invid;
		if (!gear.TryGetValue(strSlot, out invid))
			return false;

		return (invid != 0);
	}


	static StringBuilder m_strbOut;
	/// <summary>
	/// Runs a script whose SAY commands are joined with newlines into a static builder, which is
	/// replaced on each call and read after the script context is disposed. The optional namespace
	/// is added only when both its name and data are given.
	/// </summary>
	public static string StrParagraph(string strScript, MData dataContext, string strExtraContext = null, MData dataExtraContext = null)
	{
		m_strbOut = new StringBuilder();

		using (ScriptContext scx = new ScriptContext(strScript, dataContext, null, null, false))
		{
			if (strExtraContext != null && dataExtraContext != null)
			{
				scx.evalContext.AddNamespace(strExtraContext, dataExtraContext);
			}

			scx.handleCommand = HandleCommandPlayerStats;
			scx.dontIncrementScriptsRunCount = true;
			scx.Run();
		}

		string strOut = m_strbOut.ToString();
		m_strbOut = null;

		return strOut;
	}


	public string StrCharSheetStats()
	{
		return StrParagraph(CHARSHEET_STATS_SCRIPT, this);
	}


	public string StrInventoryStats()
	{
		return StrParagraph(INVENTORY_STATS_SCRIPT, this);
	}


	/// <summary>
	/// Any command other than SAY is logged as an error; true is returned for every command.
	/// </summary>
	static bool HandleCommandPlayerStats(MEvalContext ectx, MCommand cmd)
	{
		MCommand.Op cmdop = cmd.op;
		switch (cmdop)
		{
			case MCommand.Op.SAY:
				string str = cmd.StrArgSay(" ");
				if (m_strbOut.Length > 0)
					m_strbOut.Append('\n');

				m_strbOut.Append(str);
				break;

			default:
				ectx.LogError("Unhandled script command [" + cmd + "]!");

				break;
		}

		return true;
	}


	public JSONObject Serialize()
	{
		return SerializeInternal(false);
	}

	public JSONObject SerializeStripped()
	{
		return SerializeInternal(true);
	}



	/// <summary>
	/// Builds one object with flags, daily flags, items, gear, effects, skills, stores and property
	/// names; permaflags are not included. In stripped mode each item temporarily loses invid,
	/// last_editor and a qty of 1, and is serialized against its model when one exists; invid is
	/// then put back.
	/// </summary>
	JSONObject SerializeInternal(bool fStripWaste)
	{
		var objRoot = new JSONObject(JSONObject.Type.OBJECT);

		foreach (string pK in flags)
		{
			// Uses the base lookup so raw stored values are written, without fallbacks or
			// adjustments.
			objRoot.AddField(pK, base.GetString(pK, "", true));
		}

		JSONObject objDailyFlags = new JSONObject(JSONObject.Type.OBJECT);
		foreach (string v in dailyflags.GetDataKeys())
			objDailyFlags.AddField(v, dailyflags.GetString(v, "", true));
		
		JSONObject objItems = new JSONObject(JSONObject.Type.OBJECT);
		foreach (KeyValuePair<int, MItem> kvp in items)
		{
			JSONObject x;
			var itemT = kvp.Value;
			if (itemT == null)
				continue;
			if (fStripWaste)
			{
				itemT.RemoveKey("last_editor");
				string strInvid = itemT.GetAndRemoveString("invid");

				if (itemT.quantity == 1)
					itemT.RemoveKey("qty");

				// for the icon, just use the filename only
				string strIcon = itemT.GetString("icon", null, false);
				if (!string.IsNullOrEmpty(strIcon))
				{
					// "ui/icons/hat.png" becomes "hat"; this shortened icon remains on the live
					// item after saving.
					int n = strIcon.LastIndexOf('/');
					if (n >= 0)
						strIcon = strIcon.Substring(n+1);
					if (strIcon.EndsWith(".png"))
						strIcon = strIcon.Substring(0, strIcon.Length - 4);
					itemT.SetString("icon", strIcon);
				}

				var itemModel = ModelManager.GetItem(itemT.id);
				if (itemModel == null)
				{
					x = itemT.Serialize();
				}
				else
				{
					x = itemT.SerializeStripped(itemModel);
				}

				itemT.SetString("invid", strInvid);
				// This is harmless and we want the modified flag to get unset
				if (itemT.quantity == 1)
					itemT.quantity = 1;
			}
			else
			{
				x = kvp.Value.Serialize();
			}

			objItems.AddField((kvp.Key).ToString(), x);
		}

		var objGear = new JSONObject(JSONObject.Type.OBJECT);
		foreach (var kvp in gear)
			objGear.AddField(kvp.Key, kvp.Value);

		var objEffects = new JSONObject(JSONObject.Type.OBJECT);
		foreach (var kvp in effects)
			objEffects.AddField(kvp.Key, kvp.Value);

		var objSkills = new JSONObject(JSONObject.Type.OBJECT);
		foreach (KeyValuePair<string, int> kvp in skills)
			objSkills.AddField(kvp.Key, kvp.Value);

		var objStores = new JSONObject(JSONObject.Type.OBJECT);
		foreach (var store in stores.Values)
		{
			var objStoreItems = new JSONObject(JSONObject.Type.OBJECT);
			foreach (KeyValuePair<int, MItem> kvp in store.items)
			{
				JSONObject x;
				if (fStripWaste)
				{
					var strInvid = kvp.Value.GetAndRemoveString("invid");
					kvp.Value.RemoveKey("last_editor");

					if (kvp.Value.quantity == 1)
						kvp.Value.RemoveKey("qty");

					var itemModel = ModelManager.GetItem(kvp.Value.id);
					if (itemModel == null)
					{
						x = kvp.Value.Serialize();
					}
					else
					{
						x = kvp.Value.SerializeStripped(itemModel);
					}

					kvp.Value.SetString("invid", strInvid);
					// This is harmless and we want the modified flag to get unset
					if (kvp.Value.quantity == 1)
						kvp.Value.quantity = 1;
				}
				else
				{
					x = kvp.Value.Serialize();
				}

				objStoreItems.AddField((kvp.Key).ToString(), x);
			}

			var objStore = new JSONObject(JSONObject.Type.OBJECT);
			objStore.AddField("id", store.id);
			objStore.AddField("items", objStoreItems);
			objStores.AddField(store.id, objStore);
		}

		JSONObject objProperties = new JSONObject(JSONObject.Type.ARRAY);
		foreach (string strProperty in propertyNames)
			objProperties.Add(strProperty);

		var objPlayer = new JSONObject(JSONObject.Type.OBJECT);
		objPlayer.AddField("flags", objRoot);
		objPlayer.AddField(KEY_DAILYFLAGS, objDailyFlags);
		objPlayer.AddField("items", objItems);
		objPlayer.AddField("gear", objGear);
		objPlayer.AddField("effects", objEffects);
		objPlayer.AddField("skills", objSkills);
		objPlayer.AddField("stores", objStores);
		objPlayer.AddField("properties", objProperties);
		return objPlayer;
	}



	public void Deserialize(JSONObject js)
	{
		DeserializeInternal(js, false);
	}


	public void DeserializeStripped(JSONObject js)
	{
		DeserializeInternal(js, true);
	}


	void DeserializeInternal(JSONObject js, bool fStripped)
	{
		// Top-level string fields are written here first; the flat data is then replaced by the
		// "flags" object, and the loop below writes the same fields again and registers them as
		// property names.
		foreach (string strKey in js.keys)
		{
			var jsT = js.GetField(strKey);
			if (jsT != null)
				if (jsT.str != null)
					SetString(strKey, UnescapeQuote(jsT.str));
		}

		var objFlags = js.GetField("flags");
		this.data = objFlags.ToDictionary();

		foreach (string strKey in js.keys)
		{
			JSONObject ss = js.GetField(strKey);
			if (ss.type == JSONObject.Type.STRING)
			{
				propertyNames.Add(strKey);
				SetString(strKey, UnescapeQuote(ss.str));
			}
		}

		var objProperties = js.GetField("properties");
		if (objProperties != null && objProperties.IsArray)
		{
			foreach (var jsProperty in objProperties.list)
			{
				if (jsProperty.IsString)
				{
					propertyNames.Add(jsProperty.str);
				}
			}
		}

		JSONObject objDailyFlags = js.GetField(KEY_DAILYFLAGS);
		dailyflags = new MData(Category.FLAGS, KEY_DAILYFLAGS, objDailyFlags.ToDictionary());
		
		// Permanent flags are replaced only when the save carries them; otherwise the current ones
		// stay.
		if (js.HasField(KEY_PERMAFLAGS))
		{
			JSONObject objPermaFlags = js.GetField(KEY_PERMAFLAGS);
			permaflags = new MData(Category.FLAGS, KEY_PERMAFLAGS, objPermaFlags.ToDictionary());
			permaflags.removeZeroes = false;
		}

		JSONObject objItems = js.GetField("items");
		items = new Dictionary<int, MItem>();
		// Both counters end one above the highest value seen: items with invids 3 and 7 make the
		// next invid 8. Store items also raise invidNew but not timestampNew.
		int invidNew = 1;
		int timestampNew = 1;
		m_fHasNewItems = false;
		foreach (string strKey in objItems.keys)
		{
			JSONObject itemT = objItems.GetField(strKey);

			MItem item;
			if (fStripped)
				item = MItem.DeserializeStripped(itemT);
			else
				item = MItem.Deserialize(itemT);

			if (item == null)
				continue;

			int invid = int.Parse(strKey);
			item.invid = invid;
			items.Add(invid, item);

			if (!m_fHasNewItems)
				m_fHasNewItems = item.isNew;

			if (invid >= invidNew)
				invidNew = invid + 1;

			int timestamp = item.timestamp;
			// A timestamp of -1 is replaced by the invid, which keeps ordering by acquisition.
			if (timestamp == -1)
			{
				timestamp = invid;
				item.timestamp = invid;
			}
			if (timestamp >= timestampNew)
				timestampNew = timestamp + 1;

			if (item.quantity == 1)
				item.quantity = 1;
		}

		JSONObject objGear = js.GetField("gear");
		gear = new Dictionary<string, int>();
		foreach (string strKey in objGear.keys)
		{
			JSONObject invidT = objGear.GetField(strKey);

			int invid = (int)invidT.n;
			gear.Add(strKey, invid);
		}

		JSONObject objEffects = js.GetField("effects");
		effects = new Dictionary<string, int>();
		foreach (string strKey in objEffects.keys)
		{
			JSONObject strengthT = objEffects.GetField(strKey);
			int n = (int)strengthT.n;
			effects.Add(strKey, n);
		}

		JSONObject objSkills = js.GetField("skills");
		skills = new Dictionary<string, int>();
		foreach (string strKey in objSkills.keys)
		{
			JSONObject strengthT = objSkills.GetField(strKey);
			int n = (int)strengthT.n;
			skills.Add(strKey, n);
		}

		JSONObject objStores = js.GetField("stores");
		stores = new Dictionary<string, Store>();
		if (objStores != null)
		{
			foreach (string idStore in objStores.keys)
			{
				JSONObject jsStore = objStores[idStore];
				Store s = new Store(idStore);

				JSONObject objStoreItems = jsStore.GetField("items");
				if (objStoreItems != null)
				{
					foreach (string invid in objStoreItems.keys)
					{
						JSONObject jsItem = objStoreItems[invid];
						MItem item;
						if (fStripped)
							item = MItem.DeserializeStripped(jsItem);
						else
							item = MItem.Deserialize(jsItem);
						if (item == null)
							continue;
						int nInvid = int.Parse(invid);
						item.invid = nInvid;
						// Just a little cleanup because it gets flagged modified for no reason
						if (item.quantity == 1)
							item.quantity = 1;
						s.AddItemLoading(item);

						if (nInvid >= invidNew)
							invidNew = nInvid + 1;
					}
				}
				stores[idStore] = s;
			}
		}

		// in case we're continuing a saved game, start the timer again
		UpdateTimePlayed(this.secondsPlayed);

		// Moving the global counters past every loaded invid and timestamp keeps new items from
		// reusing them.
		MItem.SetNextInvid(invidNew);
		MItem.SetNextTimestamp(timestampNew);
	}


	public void LogItems()
	{
	}


	/// <summary>
	/// Moves a key from permaflags into the player's data, keeping a value the player already has,
	/// and drops it from permaflags in either case.
	/// </summary>
	private void PortFlagFromPermaflags(string strKey)
	{
		if (permaflags.HasKey(strKey))
		{
			if (!HasKey(strKey))
				SetString(strKey, permaflags.GetString(strKey, "", true));
			permaflags.RemoveKey(strKey);
		}
	}


	public JSONObject SerializePermaflags()
	{
		JSONObject objPermaFlags = new JSONObject(JSONObject.Type.OBJECT);
		foreach (string strKey in permaflags.GetDataKeys())
			objPermaFlags.AddField(strKey, permaflags.GetString(strKey, "", true));
		return objPermaFlags;
	}


	/// <summary>
	/// Replaces permaflags wholesale rather than merging, and turns removeZeroes off again.
	/// </summary>
	public void DeserializePermaflags(JSONObject jsPermaFlags)
	{
		permaflags = new MData(Category.FLAGS, KEY_PERMAFLAGS, jsPermaFlags.ToDictionary());
		permaflags.removeZeroes = false;
	}


}
