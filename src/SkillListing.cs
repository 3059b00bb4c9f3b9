/*
 * Fills a list with character-sheet lines for one SkillType and tracks a single highlighted line.
 * In Awake it builds one line for the player, one per active effect, or one per skill whose
 * classification matches skillType. It subscribes to each line's highlight and upgrade callbacks.
 * The selection is static and shared by every listing, so highlighting a line anywhere
 * unhighlights the previous one.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SkillListing : MonoBehaviour
{
    public enum SkillType
    {
        Yourself,

        Stats,
        CombatSkills,
        Miscellaneous,
        Perks,
        Effects,
    }

    public SkillType skillType;

    public SkillListingLine linePrefab;

    public System.Action<SkillListingLine> onSelectionChange;
    public System.Action onStatChange;

    /// <summary>
    /// Shared by all listings, so at most one line is highlighted across them.
    /// </summary>
    private static SkillListingLine s_sllSelected;

    private void OnHighlightLine(SkillListingLine sll)
    {
        // Clicking the highlighted line again toggles it off, and onSelectionChange then receives
        // null.
        var sllNew = (sll == s_sllSelected) ? null : sll;

        if (s_sllSelected != null)
        {
            s_sllSelected.isHighlighted = false;
        }
        s_sllSelected = sllNew;
        if (s_sllSelected != null)
        {
            s_sllSelected.isHighlighted = true;
        }

        if (onSelectionChange != null)
        {
            onSelectionChange(s_sllSelected);
        }
    }

    private void OnUpgradeLine(SkillListingLine sll)
    {
        if (onStatChange != null)
        {
            onStatChange();
        }
    }

    /// <summary>
    /// Clears the highlight without invoking onSelectionChange.
    /// </summary>
    public static void DeselectAll()
    {
        if (s_sllSelected != null)
        {
            s_sllSelected.isHighlighted = false;
            s_sllSelected = null;
        }
    }

    public static SkillListingLine selected { get { return s_sllSelected; } }

    public void UpdateAllInfo()
    {
        // GetComponentsInChildren skips inactive objects by default, so hidden lines aren't
        // refreshed.
        foreach (var sll in GetComponentsInChildren<SkillListingLine>())
        {
            sll.UpdateInfo();
        }
    }

    private void Awake()
    {
        // A static flag on SkillListingLine: upgrade controls are enabled only when the player
        // doesn't auto-level.
        SkillListingLine.upgradesEnabled = !MPlayer.instance.autoLevel;

        switch (skillType)
        {
            case SkillType.Yourself:
                LoadYourself();
                break;
            case SkillType.Effects:
                LoadEffects();
                break;
            default:
                LoadSkills();
                break;
        }
    }

    private void LoadYourself()
    {
        var sll = Instantiate(linePrefab);
        sll.transform.SetParent(transform, false);
        sll.Init(skillType);
        sll.onClickHighlight += OnHighlightLine;
        sll.onUpgrade += OnUpgradeLine;
    }

    private void LoadEffects()
    {
        MPlayer player = MPlayer.instance;
        if (player == null)
        {
            return;
        }

        // Effects that ModelManager doesn't know get no line.
        foreach (var kvp in player.effects)
        {
            var effect = ModelManager.GetEffect(kvp.Key);
            if (effect != null)
            {
                var sll = Instantiate(linePrefab);
                sll.transform.SetParent(transform, false);
                sll.Init(skillType, effect, kvp.Value);
                sll.onClickHighlight += OnHighlightLine;
                sll.onUpgrade += OnUpgradeLine;
            }
        }
    }

    private void LoadSkills()
    {
        MPlayer player = MPlayer.instance;
        if (player == null)
        {
            return;
        }

        foreach (var kvp in player.skills)
        {
            var skill = ModelManager.GetSkill(kvp.Key);
            if (skill != null)
            {
                // Skips skills that are hidden from the character sheet at their current value.
                if (skill.FIsNotOnCharacterSheet(kvp.Value))
                {
                    continue;
                }

                SkillType skillTypeSkill;
                // Checks run in the order stat, combat, perk. A skill flagged as more than one
                // goes only to the first matching group, so it appears in just one listing.
                if (skill.isStat)
                {
                    skillTypeSkill = SkillType.Stats;
                }
                else if (skill.isCombat)
                {
                    skillTypeSkill = SkillType.CombatSkills;
                }
                else if (skill.isPerk)
                {
                    skillTypeSkill = SkillType.Perks;
                }
                else
                {
                    skillTypeSkill = SkillType.Miscellaneous;
                }

                if (skillTypeSkill == skillType)
                {
                    var sll = Instantiate(linePrefab);
                    sll.transform.SetParent(transform, false);
                    // This is the only thing the controls the upgrades arrow
                    var clickableTitle = (skillTypeSkill == SkillType.CombatSkills || skillTypeSkill == SkillType.Miscellaneous);
                    // Only combat and miscellaneous lines get a clickable title.
                    sll.Init(skillTypeSkill, skill, kvp.Value, clickableTitle);
                    sll.onClickHighlight += OnHighlightLine;
                    sll.onUpgrade += OnUpgradeLine;
                }
            }
        }
    }
}
