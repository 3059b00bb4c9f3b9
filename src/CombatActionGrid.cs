/*
 * Action grids hold combat action buttons under an actionParent and register in a static list, so
 * arrow-key navigation can move the shared selection between buttons of every grid by on-screen
 * position. AddAction builds buttons from the prefab, and AutoSortCombatSkills reorders them using
 * the player's preferred first and last skill lists. Clear and the child-count helpers work
 * directly on actionParent's children, which are the buttons.
 */
using UnityEngine;
using UnityEngine.Events;


public enum NavDirection {
    None,
    Up,
    Left,
    Down,
    Right
}


public static class NavDirectionMethods {
    public static Vector2 ToNormal(this NavDirection nav) {
        switch (nav) {
            case NavDirection.Up:       return Vector2.up;
            case NavDirection.Left:     return Vector2.left;
            case NavDirection.Down:     return Vector2.down;
            case NavDirection.Right:    return Vector2.right;
            default:                    return Vector2.zero;
        }
    }
}


public class CombatActionGrid : MonoBehaviour {

    public Transform actionParent;
    public CombatActionButton actionButtonPrefab;

    static System.Collections.Generic.List<CombatActionGrid> s_aryCag = new System.Collections.Generic.List<CombatActionGrid>();

    void Awake() {
        s_aryCag.Add(this);
    }

    void OnDestroy() {
        s_aryCag.Remove(this);
    }

    /// <summary>
    /// With no selection, navigation starts from the first button of the first grid that has any,
    /// without selecting that button itself. With a selection, the button's parent must be some
    /// grid's actionParent or nothing happens. Candidates come from all grids, in world positions.
    /// </summary>
    public static void TryNavigate(NavDirection nav) {
        if (s_aryCag.Count == 0 || NavDirection.None == nav) {
            return;
        }
        CombatActionButton cabSelected = CombatActionButton.selected;
        CombatActionGrid cagSelected = null;
        if (cabSelected == null) {
            for (int i = 0; i < s_aryCag.Count; i++) {
                cagSelected = s_aryCag[i];
                cabSelected = cagSelected.firstButton;
                if (cabSelected != null) {
                    break;
                }
            }
            if (cabSelected == null) {
                return;
            }
        } else {
            for (int i = 0; i < s_aryCag.Count; i++) {
                CombatActionGrid cag = s_aryCag[i];
                if (cabSelected.transform.parent == cag.actionParent) {
                    cagSelected = cag;
                    break;
                }
            }
        }
        if (cagSelected == null) {
            return;
        }

        float minDotMe = float.MaxValue;
        float minMagnitudePerp = float.MaxValue;

        CombatActionButton cabNext = null;
        Vector2 vNavNormal = nav.ToNormal();
        Vector2 vPositionMe = cabSelected.transform.position;
        foreach (CombatActionGrid cag in s_aryCag) {
            int cChildren = cag.actionParent.childCount;
            for (int i = 0; i < cChildren; i++) {
                Transform t = cag.actionParent.GetChild(i);
                if (t == cabSelected.transform) {
                    continue;
                }
                Vector2 vTo = (Vector2)t.position - vPositionMe;
                float flDot = Vector2.Dot(vNavNormal, vTo);
                // Skips buttons behind or exactly beside the current one.
                if (flDot < 0.0001f) {
                    continue;
                }
                // The sideways offset from the line through the current button in the nav
                // direction.
                float flMagnitudePerp = (vTo - vNavNormal * flDot).magnitude;

                const float _threshold = 1f;
                // Smaller sideways offset wins by more than 1 unit; within 1 unit the nearer one
                // along the direction wins. Example, moving Right from (0,0): A at (100,0) has dot
                // 100, perp 0, and B at (50,0.5) has dot 50, perp 0.5. In either order B ends up
                // chosen.
                if (flMagnitudePerp < minMagnitudePerp - _threshold || (flMagnitudePerp < minMagnitudePerp + _threshold && flDot < minDotMe)) {
                    minDotMe = flDot;
                    minMagnitudePerp = flMagnitudePerp;
                    cabNext = t.GetComponent<CombatActionButton>();
                }
            }
        }
        if (cabNext != null) {
            CombatActionButton.SetSelected(cabNext);
            return;
        }
    }

    /// <summary>
    /// Passing fEnabled false sets forceDisabled, which UpdateState then turns into the grey
    /// overlay. An unknown sprite keeps the prefab's icon. SetParent with false keeps the prefab's
    /// local layout.
    /// </summary>
    public CombatActionButton AddAction(
        UnityAction<CombatActionButton> actionSelect, UnityAction actionDo,
        string strSprite, bool fEnabled
    ) {
        CombatActionButton cab = GameObject.Instantiate<CombatActionButton>(actionButtonPrefab);
        cab.actionSelect = actionSelect;
        cab.actionDo = actionDo;
        cab.forceDisabled = !fEnabled;

        Sprite sprite = SpriteLoader.SpriteForName(strSprite);
        if (sprite != null) {
            cab.icon.sprite = sprite;
        }
        cab.transform.SetParent(actionParent, false);
        return cab;
    }

    /// <summary>
    /// Null when the grid is empty.
    /// </summary>
    public CombatActionButton firstButton {get {
        if (actionParent.childCount == 0) {
            return null;
        }
        return actionParent.GetChild(0).GetComponent<CombatActionButton>();
    }}

    public const string KEY_FIRST_COMBAT_SKILLS = "firstcombatskills";
    public const string KEY_LAST_COMBAT_SKILLS = "lastcombatskills";
    public const string DEFAULT_FIRST_COMBAT_SKILLS = "attack_melee,attack_ranged";
    public const string DEFAULT_LAST_COMBAT_SKILLS = "giveup";
    public const string BASIC_MELEE = "attack_melee";
    public const string BASIC_RANGED = "attack_ranged";

    /// <summary>
    /// Both preference strings fall back to defaults and pass through MCommand.MadlibString before
    /// being split on commas, with no trimming, so an entry with a space would not match an
    /// action_id. An action in both lists is only placed first. With duplicate action_ids the later
    /// child takes the slot and the earlier one stays where it was.
    /// </summary>
    public void AutoSortCombatSkills() {
        string strPref1 = MCommand.MadlibString(MPlayer.instance.GetString(KEY_FIRST_COMBAT_SKILLS, DEFAULT_FIRST_COMBAT_SKILLS, false));
        string strPref2 = MCommand.MadlibString(MPlayer.instance.GetString(KEY_LAST_COMBAT_SKILLS, DEFAULT_LAST_COMBAT_SKILLS, false));

        if (string.IsNullOrEmpty(strPref1) && string.IsNullOrEmpty(strPref2)) {
            return;
        }
        string[] astrSkillsFirst = string.IsNullOrEmpty(strPref1) ? null : strPref1.Split(','), astrSkillsLast = string.IsNullOrEmpty(strPref2) ? null : strPref2.Split(',');

        Transform[] atForFirst = (astrSkillsFirst == null ? null : new Transform[astrSkillsFirst.Length]);
        Transform[] atForLast = (astrSkillsLast == null ? null : new Transform[astrSkillsLast.Length]);
        int cChildren = actionParent.childCount;

        for (int i = 0; i < cChildren; i++) {
            Transform t = actionParent.GetChild(i);
            string strActionMe = t.GetComponent<CombatActionButton>().action_id;

            int index = (astrSkillsFirst == null) ? -1 : System.Array.IndexOf(astrSkillsFirst, strActionMe);
            if (index >= 0) {
                atForFirst[index] = t;
            } else {
                index = (astrSkillsLast == null) ? -1 : System.Array.IndexOf(astrSkillsLast, strActionMe);
                if (index >= 0) {
                    atForLast[index] = t;
                }
            }
        }

        if (atForFirst != null) {
            // Walking backwards with SetAsFirstSibling leaves the list order at the front: with
            // "attack_melee,attack_ranged", ranged moves first, then melee moves before it.
            // Buttons in neither list keep their relative order.
            for (int i = atForFirst.Length - 1; i >= 0; i--) {
                Transform t = atForFirst[i];
                if (t != null) {
                    t.SetAsFirstSibling();
                }
            }
        }
        if (atForLast != null) {
            for (int i = 0; i < atForLast.Length; i++) {
                Transform t = atForLast[i];
                if (t != null) {
                    t.SetAsLastSibling();
                }
            }
        }
    }

    public void Clear() {
        // Unparenting before Destroy is required because Destroy is deferred to the end of the
        // frame; without it childCount would never drop and this loop would not end.
        while (actionParent.childCount > 0) {
            Transform t = actionParent.GetChild(0);
            t.SetParent(null, false);
            Destroy(t.gameObject);
        }
    }

    public int actionCount {get {return actionParent.childCount;}}
}
