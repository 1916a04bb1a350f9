/*
 * A combat skill category record with no behavior of its own.
 */
using System.Collections.Generic;
using UnityEngine;


public class MCombatSkill : MData {
	public MCombatSkill(string id, Dictionary<string, string> data) : base(MData.Category.COMBAT_SKILL, id, data) {}

}
