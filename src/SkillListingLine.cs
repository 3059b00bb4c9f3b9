using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One character-sheet line: the player (Yourself), an active effect with its stack count, or a
/// skill with its level. A skill line with a clickable title can be highlighted and shows the
/// upgrade arrow, which buys the next level with XP while upgrades are enabled (not auto-level).
/// The tooltip link carries the full description.
/// </summary>
public class SkillListingLine : MonoBehaviour {
	public Text titleText;
	public Text levelText;
	public Image icon;
	public Button titleButton;
	public Button upgradeButton;
	public Text upgradeCostText;
	public GameObject highlight;
	public Link tooltipLink;

	/// <summary>
	/// Shared by every line; SkillListing turns it off while the player auto-levels.
	/// </summary>
	public static bool upgradesEnabled = true;

	public Action<SkillListingLine> onClickHighlight;
	public Action<SkillListingLine> onUpgrade;

	SkillListing.SkillType m_skilltype;
	MEffect m_effect;
	MSkill m_skill;
	int m_n;
	bool m_fClickable;
	bool m_fHighlighted;

	public bool isHighlighted {
		get { return m_fHighlighted; }
		set {
			m_fHighlighted = value;
			if (highlight != null) highlight.SetActive(value);
		}
	}

	void Awake() {
		if (titleButton != null) titleButton.onClick.AddListener(OnClickTitle);
		if (upgradeButton != null) upgradeButton.onClick.AddListener(OnClickUpgrade);
		isHighlighted = false;
	}

	public void Init(SkillListing.SkillType skilltype) {
		m_skilltype = skilltype;
		UpdateInfo();
	}

	public void Init(SkillListing.SkillType skilltype, MEffect effect, int count) {
		m_skilltype = skilltype;
		m_effect = effect;
		m_n = count;
		UpdateInfo();
	}

	public void Init(SkillListing.SkillType skilltype, MSkill skill, int level, bool clickableTitle) {
		m_skilltype = skilltype;
		m_skill = skill;
		m_n = level;
		m_fClickable = clickableTitle;
		UpdateInfo();
	}

	/// <summary>
	/// Rereads the player, so levels, XP and affordability are current.
	/// </summary>
	public void UpdateInfo() {
		MPlayer player = MPlayer.instance;
		string strTitle, strLevel = "", strTooltip = null, strIcon = null;
		bool fUpgrade = false;
		int cost = 0;
		if (m_skill != null) {
			m_n = player.NSkillLevel(m_skill.id);
			strTitle = m_skill.GetStringAtLevel(m_n, "name") ?? m_skill.name;
			strLevel = m_n.ToString();
			strTooltip = m_skill.StrTooltipAtLevel(m_n, true);
			strIcon = m_skill.StrIcon(m_n);
			// The next level's cost; a missing cost (negative) means no upgrade.
			cost = m_skill.XpToUpgrade(m_n + 1);
			fUpgrade = m_fClickable && upgradesEnabled && m_n < m_skill.levels.Count && cost >= 0;
		} else if (m_effect != null) {
			strTitle = m_effect.name;
			if (m_n > 1) strLevel = m_n.ToString();
			strTooltip = m_effect.StrFullDescription(m_n);
			strIcon = m_effect.GetString("icon", null, false);
		} else {
			strTitle = player.name;
			strLevel = player.level.ToString();
		}
		titleText.text = MCommand.MadlibString(strTitle);
		if (levelText != null) levelText.text = strLevel;
		if (icon != null) {
			icon.gameObject.SetActive(strIcon != null);
			if (strIcon != null) icon.sprite = SpriteLoader.SpriteForName(strIcon);
		}
		if (tooltipLink != null) tooltipLink.href = strTooltip == null ? null : "literal:" + strTooltip;
		if (titleButton != null) titleButton.interactable = m_fClickable;
		if (upgradeButton != null) {
			upgradeButton.gameObject.SetActive(fUpgrade);
			upgradeButton.interactable = player.xp >= cost;
		}
		if (upgradeCostText != null) upgradeCostText.text = fUpgrade ? cost.ToString() : "";
	}

	void OnClickTitle() {
		if (!m_fClickable) return;
		SoundPlayer.ButtonSelect();
		if (onClickHighlight != null) onClickHighlight(this);
	}

	void OnClickUpgrade() {
		if (m_skill == null || !upgradesEnabled) return;
		if (!MPlayer.instance.FTryRemoveXP(m_skill.XpToUpgrade(m_n + 1))) return;
		MPlayer.instance.AddSkill(m_skill.id, m_n + 1);
		SoundPlayer.ButtonClick();
		UpdateInfo();
		if (onUpgrade != null) onUpgrade(this);
	}
}
