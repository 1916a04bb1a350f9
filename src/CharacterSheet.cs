using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The character sheet: the player's stats paragraph and XP, an icon per skill with its level and
/// tooltip, an upgrade button for each skill with a next level (paid in XP), and the active
/// effects.
/// </summary>
public class CharacterSheet : MonoBehaviour
{
	public Action onClose;

	public Text statsText;
	public Text xpText;
	public Transform skillParent;
	public Transform effectParent;
	public EffectTrayButton iconPrefab;
	public InventoryUseItemButton upgradeButtonPrefab;
	public Button closeButton;

	List<GameObject> m_aryGobj = new List<GameObject>();

	void Awake()
	{
		closeButton.onClick.AddListener(() => { if (onClose != null) onClose(); });
		Refresh();
	}

	void Refresh()
	{
		foreach (GameObject gobj in m_aryGobj) {
			Destroy(gobj);
		}
		m_aryGobj.Clear();

		MPlayer player = MPlayer.instance;
		statsText.text = player.StrCharSheetStats();
		xpText.text = player.xp.ToString();
		foreach (KeyValuePair<string, int> kvp in player.skills) {
			MSkill skill = ModelManager.GetSkill(kvp.Key);
			if (skill == null || skill.FIsNotOnCharacterSheet(kvp.Value)) {
				continue;
			}
			AddIcon(skillParent, kvp.Key, skill.StrIcon(kvp.Value), kvp.Value, skill.StrTooltipAtLevel(kvp.Value, true));
			// Skills are bought here unless they level up by themselves.
			if (!player.autoLevel && kvp.Value < skill.levels.Count) {
				InventoryUseItemButton btn = Instantiate(upgradeButtonPrefab, skillParent);
				btn.name = "upgrade_" + kvp.Key;
				btn.caption = "Upgrade " + MCommand.MadlibString(skill.name) + " (" + skill.XpToUpgrade(kvp.Value + 1) + " XP)";
				btn.script = kvp.Key;
				btn.onClick = Upgrade;
				m_aryGobj.Add(btn.gameObject);
			}
		}
		foreach (KeyValuePair<string, int> kvp in player.effects) {
			MEffect effect = ModelManager.GetEffect(kvp.Key);
			if (effect != null) {
				AddIcon(effectParent, kvp.Key, effect.GetString("icon", null, false), kvp.Value, effect.StrFullDescription(kvp.Value));
			}
		}
	}

	void AddIcon(Transform parent, string strName, string strIcon, int n, string strTooltip)
	{
		EffectTrayButton etb = Instantiate(iconPrefab, parent);
		etb.name = strName;
		if (!string.IsNullOrEmpty(strIcon)) {
			etb.icon = SpriteLoader.SpriteForName(strIcon);
		}
		etb.count = n;
		etb.tooltipText = strTooltip;
		m_aryGobj.Add(etb.gameObject);
	}

	/// <summary>
	/// Buys the skill's next level with XP, as the automatic levelling does; nothing happens when
	/// the XP is short.
	/// </summary>
	void Upgrade(string strSkill)
	{
		MPlayer player = MPlayer.instance;
		MSkill skill = ModelManager.GetSkill(strSkill);
		int nLevel = player.NSkillLevel(strSkill) + 1;
		if (skill == null || nLevel > skill.levels.Count || !player.FTryRemoveXP(skill.XpToUpgrade(nLevel))) {
			return;
		}
		player.AddSkill(strSkill, nLevel);
		SoundPlayer.instance.PlayUISound(UISound.UPGRADESKILL);
		Refresh();
	}
}
