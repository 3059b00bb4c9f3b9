/*
 * Models a skill as base data plus a per-level list parsed from a JSON "levels" array, where each
 * level may carry enchantments. The AtLevel getters look in level n's enchantments first and fall
 * back to the skill's own data. StrTooltipAtLevel assembles name, level, description and
 * enchantment text from these into rich text. Levels are numbered from 1, so level n is levels[n -
 * 1]. Out-of-range numbers give 0, null or an "<invalid level>" string, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class MSkill : MData {
	public class MLevel : MData {
		public MStatAdjustments enchantments;

		public MLevel(string id, JSONObject js) : base(Category.SKILL_LEVEL, id, js.ToDictionary()) {
			if (js.HasField("enchantments")) {
				JSONObject jsEnchantments = js.GetField("enchantments");
				if (jsEnchantments.IsObject) {
					// Enchantments stay null unless the field is a non-empty object, so callers
					// check for null.
					if (jsEnchantments.keys.Count > 0) {
						Dictionary<string,string> d = jsEnchantments.ToDictionary();
						enchantments = new MStatAdjustments("enchantments", d);
					}
				}
			}
		}

		public int GetDelta(string strKey) {
			if (enchantments == null) {
				return 0;
			}
			return enchantments.GetMadlibbedInt(strKey, 0, false);
		}

		public string StrEnchantments() {
			if (enchantments == null) {
				return null;
			}
			StringBuilder sb = new StringBuilder();
			enchantments.Format(sb, 1);
			if (sb.Length == 0) {
				return null;
			}
			return sb.ToString();
		}

		public string StrBlueText() {
			if (enchantments == null) {
				return null;
			}
			return enchantments.StrBlueText();
		}
	}

	public List <MLevel>	levels { get; private set; }

	public MSkill(string id, JSONObject js) : base(Category.SKILL, id, js.ToDictionary()) {
		levels = new List<MLevel>();
		if (js.HasField("levels")) {
			foreach (JSONObject k in js["levels"].list) {
				// Entries without a "level" field are skipped, which shifts later entries down.
				// List position, not the level string, decides the level number.
				if (k.HasField("level")) {
					string strLevel = k["level"].str;
					levels.Add(new MLevel(strLevel, k));
				}
			}
		}

		if (levels.Count > 0) {
			MLevel mLevel = levels[0];
			// A nopreview flag in the first level's enchantments is copied onto the skill, and
			// StrTooltipAtLevel checks it to hide enchantment previews.
			if ((mLevel != null) && (mLevel.enchantments != null) && mLevel.enchantments.GetBool("nopreview", false, false)) {
				SetBool("nopreview", true);
			}
		}
	}

	public string	classStat { get { return GetString("xptype", "", false); } }

	public int XpToUpgrade(int nLevel) {
		if ((nLevel > levels.Count) || (nLevel <= 0)) {
			return 0;
		}
		MLevel m = levels[nLevel - 1];
		int cost = m.GetInt("cost", int.MinValue, true);

		// The cost doubles for a skill outside the player's class. For example, a cost of 100 with
		// xptype muscle, for a player whose classStat is moxie, returns 200.
		if (classStat != MPlayer.instance.classStat) {
			cost += cost;
		}

		return cost;
	}

	public MLevel Level(int nLevel) {
		if ((nLevel > levels.Count) || (nLevel <= 0)) {
			return null;
		}
		return levels[nLevel - 1];
	}

	public bool GetBoolAtLevel(int nLevel, string strKey, bool fDefault, bool fWarnIfMissing = false) {
		MLevel m = Level(nLevel);
		// The level's value is read only when its enchantments contain the key, so a level that
		// does not set the key never masks the skill's own value.
		if ((m != null) && (m.enchantments != null) && (m.enchantments.HasKey(strKey))) {
			return m.enchantments.GetBool(strKey, fDefault, true);
		}
		return GetBool(strKey, fDefault, fWarnIfMissing);
	}

	public int GetIntAtLevel(int nLevel, string strKey, int nDefault, bool fWarnIfMissing) {
		MLevel m = Level(nLevel);
		if ((m != null) && (m.enchantments != null) && (m.enchantments.HasKey(strKey))) {
			return m.enchantments.GetInt(strKey, nDefault, true);
		}
		return GetInt(strKey, nDefault, fWarnIfMissing);
	}

	public string GetStringAtLevel(int nLevel, string strKey, string strDefault = null, bool fWarnIfMissing = false) {
		MLevel m = Level(nLevel);
		if ((m != null) && (m.enchantments != null)) {
			// Unlike the bool and int getters, a string is taken from the level whenever the
			// lookup there returns non-null.
			string s = m.enchantments.GetString(strKey, strDefault, false);
			if (s != null) {
				return s;
			}
		}
		return GetString(strKey, strDefault, fWarnIfMissing);
	}

	public int GetDelta(string strKey, int nLevel) {
		if ((nLevel > levels.Count) || (nLevel <= 0)) {
			return 0;
		}
		return levels[nLevel - 1].GetDelta(strKey);
	}

	public string StrEnchantments(int nLevel) {
		if ((nLevel > levels.Count) || (nLevel <= 0)) {
			// Out-of-range levels yield this marker text rather than null, so StrTooltipAtLevel
			// shows it.
			return "<invalid level: " + nLevel + ">";
		}
		return levels[nLevel - 1].StrEnchantments();
	}

	public string	StrBlueText(int nLevel) {
		if ((nLevel > levels.Count) || (nLevel <= 0)) {
			return "<invalid level: " + nLevel + ">";
		}
		return levels[nLevel - 1].StrBlueText();
	}

	private static string[] s_aStrStatIds = new string[] {"muscle", "mysticality", "moxie", "glamour", "grit", "gumption"};

	public bool isStat {
		get {
			for (int c = 0 ; c < s_aStrStatIds.Length ; ++c) {
				// The comparison ignores case, so "Muscle" and "MUSCLE" both count as stats.
				if (string.Equals(s_aStrStatIds[c], id, StringComparison.CurrentCultureIgnoreCase)) {
					return true;
				}
			}
			return false;
		}
	}

	public bool isCombat { get { return GetBool("combat", false, false); } }
	public bool isPerk { get { return GetBool("perk", false, false); } }

	public bool FIsNotOnCharacterSheet(int nLevel) {
		return GetBoolAtLevel(nLevel, "notoncharsheet", false, false);
	}

	public string StrIcon(int nLevel = 1) {
		return GetStringAtLevel(nLevel, "icon", null, false);
	}

	/// <summary>
	/// Sections are separated by a blank line, except "Level n", which follows the name after a
	/// single newline. The finished text passes through MCommand.MadlibString.
	/// </summary>
	public string StrTooltipAtLevel(int nLevel, bool fLevelBenefitShown = false) {
		StringBuilder sb = new StringBuilder();
		string name = GetStringAtLevel(nLevel, "name", null, false);
		if (!string.IsNullOrEmpty(name)) {
			sb.Append("<b>");
			sb.Append(name);
			sb.Append("</b>");
		}
		if (fLevelBenefitShown) {
			if (sb.Length > 0) {
				sb.Append('\n');
			}
			sb.Append("Level ");
			sb.Append(nLevel);
		}
		// The description always comes from the skill itself, not from the level.
		string description = GetString("description", null, false);
		if (!string.IsNullOrEmpty(description)) {
			if (sb.Length > 0) {
				sb.Append("\n\n");
			}
			sb.Append(description);
		}
		if (!GetBool("nopreview", false, false)) {
			string enchantments = StrEnchantments(nLevel);
			if (!string.IsNullOrEmpty(enchantments)) {
				if (sb.Length > 0) {
					sb.Append("\n\n");
				}
				sb.Append("<b><color=blue>");
				sb.Append(enchantments);
				sb.Append("</color></b>");
			}
		}

		string blueText = StrBlueText(nLevel);
		if (blueText != null) {
			if (sb.Length > 0) {
				sb.Append("\n\n");
			}
			sb.Append("<b><color=blue>");
			sb.Append(blueText);
			sb.Append("</color></b>");
		}

		return MCommand.MadlibString(sb.ToString());
	}

}
