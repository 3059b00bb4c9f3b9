/*
 * A combat skill record, stored as MData under COMBAT_SKILL.
 */
using System.Collections.Generic;

public class MCombatSkill : MData {
	public MCombatSkill(string id, Dictionary<string, string> data)
		: base(MData.Category.COMBAT_SKILL, id, data) {
	}
}
