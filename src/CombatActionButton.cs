/*
 * A combat action button stands for either a skill at a given level or an item, and derives its
 * description, button text and enabled state from that data, running a description script when one
 * is defined. Every live instance joins a static registry in Awake and leaves it in OnDestroy, so
 * UpdateAllStates can refresh them all at once. Script commands are routed back into
 * HandleCommandButtonDescription, which writes into a shared StringBuilder and flags that
 * UpdateState and FIsTargetOK reset before each run. SetSelected keeps a single static selection,
 * moves the highlight, scrolls the button into view and calls actionSelect.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public class CombatActionButton : MonoBehaviour {
    public Image icon;
    public Image selectionHighlight;
    public Image disabledOverlay;
    public GameObject countObject;
    public Text countText;

    public MSkill skill {get; set;} = null;
    public int level {get; set;} = 0;
    /// <summary>
    /// The count text shows the item's quantity, or "0" for a null item, and the count object is
    /// shown whenever countText is assigned, even for a null item; Awake hides it until an item is
    /// set.
    /// </summary>
    MItem m_item = null; public MItem item {get {return m_item;} set {
        m_item = value;
        if (countText != null) {
            countText.text = ((m_item != null) ? m_item.quantity : 0) + "";
            if (countObject != null) {
                countObject.SetActive(true);
            }
        }
    }}

    public string description {get; private set;} = null;
    public string buttonText {get; private set;}

    static List<CombatActionButton> s_aryCab = new List<CombatActionButton>();
    public static void UpdateAllStates(MActor actorMe, MData dataTarget) {
        for (int i = 0; i < s_aryCab.Count; i++) {
            s_aryCab[i].UpdateState(actorMe, dataTarget);
        }
    }

    /// <summary>
    /// Lookup order for a skill is the current level's enchantments first, then the skill itself,
    /// for both desc_script and the static description; items use only their own fields. A script
    /// replaces the static description entirely.
    /// </summary>
    public void UpdateState(MActor actorMe, MData dataTarget) {
        string strDesc = null;
        string strDescToRun = null;

        string strTypeDescToRun = null;
        MData dataForScript = null;

        if (skill != null) {
            MStatAdjustments ma = skill.Level(level).enchantments;
            strDescToRun = ma.GetString("desc_script");
            if (string.IsNullOrEmpty(strDescToRun)) {
                strDescToRun = skill.GetString("desc_script");
            }

            if (string.IsNullOrEmpty(strDescToRun)) {
                strDesc = ma.GetString("description");
                if (string.IsNullOrEmpty(strDesc)) {
                    strDesc = skill.GetString("description");
                }
            } else {
                // The script sees the level enchantments, not the skill, under the "skill"
                // namespace.
                strTypeDescToRun = "skill";
                dataForScript = ma;
            }

            buttonText = ma.GetString("buttontext", null, false);
            if (string.IsNullOrEmpty(buttonText)) {
                buttonText = skill.GetString("buttontext", null, false);
            }
        } else if (item != null) {
            strDescToRun = item.GetString("desc_script");
            if (string.IsNullOrEmpty(strDescToRun)) {
                strDesc = item.GetString("description");
            } else {
                strTypeDescToRun = "item";
                dataForScript = item;
            }

            buttonText = item.GetString("buttontext", null, false);
        }


        // Enabled state is rebuilt from forceDisabled on every call, so a super-disable from an
        // earlier run does not stick unless the script issues it again.
        this.isEnabled = !forceDisabled;
        if (!string.IsNullOrEmpty(strDescToRun)) {
            // The builder exists only during this run; the command handler appends only while it
            // is non-null, so FIsTargetOK runs produce no text.
            m_strbDescription = new StringBuilder();
            m_fDisallowedByScript = false;
            m_fDisabledByScript = false;
            MEvalContext ectx = CombatManager.instance.EctxPrepare(actorMe, dataTarget, HandleCommandButtonDescription);
            ectx.AddNamespace(strTypeDescToRun, dataForScript);

            using (ScriptContext sc = new ScriptContext(strDescToRun, ectx)) {
                sc.Run();
                if (sc.isError) {
                    // The error message follows any text the script produced before failing.
                    m_strbDescription.Append("Error running [" + strDescToRun + "]");
                }
            }

            strDesc = m_strbDescription.ToString();
            m_strbDescription = null;

            // Only a super-disable from this run greys the button out; the flag was cleared above.
            if (m_fDisabledByScript) {
                this.isEnabled = false;
            }
        }
        this.description = strDesc;
    }

    /// <summary>
    /// Checks whether the same description script allows the target, without building text.
    /// Force-disabled buttons skip the check and report true. The disallow flag set here stays in
    /// place afterwards, so isAllowed reflects the last target checked.
    /// </summary>
    public bool FIsTargetOK(MActor actorMe, MActor actorTarget) {
        if (this.forceDisabled) {
            return true;
        }

        string strDescToRun = null;

        string strTypeDescToRun = null;
        MData dataForScript = null;

        if (skill != null) {
            MStatAdjustments ma = skill.Level(level).enchantments;
            strDescToRun = ma.GetString("desc_script");
            if (string.IsNullOrEmpty(strDescToRun)) {
                strDescToRun = skill.GetString("desc_script");
            }

            strTypeDescToRun = "skill";
            dataForScript = ma;
        } else if (item != null) {
            strDescToRun = item.GetString("desc_script");
            strTypeDescToRun = "item";
            dataForScript = item;
        }

        if (!string.IsNullOrEmpty(strDescToRun)) {

            m_fDisallowedByScript = false;
            MEvalContext ectx = CombatManager.instance.EctxPrepare(actorMe, actorTarget, HandleCommandButtonDescription);
            ectx.AddNamespace(strTypeDescToRun, dataForScript);

            using (ScriptContext sc = new ScriptContext(strDescToRun, ectx)) {
                sc.Run();
            }

            return !m_fDisallowedByScript;
        }
        return true;
    }

    /// <summary>
    /// SAY lines are joined with newlines. Once a DISABLESKILL or SUPERDISABLESKILL has run, later
    /// SAY text is dropped, but the disabling command's own text is still appended because the flag
    /// is set after the append. Every command returns true, including unhandled ones, which are
    /// only logged.
    /// </summary>
    private bool HandleCommandButtonDescription(MEvalContext ectx, MCommand cmd) {
        switch (cmd.op) {
            case MCommand.Op.SAY:
                if (!m_fDisallowedByScript && m_strbDescription != null) {
                    string str = cmd.StrArgSay(" ");
                    if (m_strbDescription.Length > 0) {
                        m_strbDescription.Append("\n");
                    }
                    m_strbDescription.Append(str);
                }
                break;
            case MCommand.Op.DISABLESKILL: case MCommand.Op.SUPERDISABLESKILL: {
                if (!m_fDisallowedByScript && m_strbDescription != null) {
                    if (m_strbDescription.Length > 0) {
                        m_strbDescription.Append("\n");
                    }
                    string str = cmd.StrArgSay(" ");
                    m_strbDescription.Append(str);
                }
                m_fDisallowedByScript = true;
                if (cmd.op == MCommand.Op.SUPERDISABLESKILL) {
                    m_fDisabledByScript = true;
                }
                break;
            }
            default:
                ectx.LogError("Unhandled script command [" + cmd + "]!");
                break;
        }
        return true;
    }


    public static CombatActionButton selected {get; set;} = null;

    /// <summary>
    /// Selecting the button that is already selected does nothing, so actionSelect is not fired
    /// again. Passing null clears the highlight and returns before scrolling or the callback.
    /// </summary>
    public static void SetSelected(CombatActionButton cab) {
        if (CombatActionButton.selected == cab) {
            return;
        }
        if (CombatActionButton.selected != null) {
            CombatActionButton.selected.selectionHighlight.enabled = false;
        }
        CombatActionButton.selected = cab;
        if (CombatActionButton.selected != null) {
            CombatActionButton.selected.selectionHighlight.enabled = true;
        }
        if (CombatActionButton.selected == null) {
            return;
        }

        // if we're selected, scroll our parent ScrollRect if necessary
        ScrollRect sr = CombatActionButton.selected.GetComponentInParent<ScrollRect>();
        if (sr != null && sr.content == selected.transform.parent && sr.viewport != null) {
            Vector2 vWindow = sr.viewport.rect.size;
            Vector2 vScroll = sr.content.rect.size - vWindow;

            RectTransform rt = selected.transform as RectTransform;
            Rect rectRT = rt.rect;
            // Moves the button rect into the content's local space so it can be compared against
            // scroll extents.
            rectRT.center += (Vector2)rt.localPosition;
            Vector2 vMin = rectRT.min;
            Vector2 vMax = rectRT.max - vWindow;

            // Example: a viewport 200 wide, content 500 wide and a button spanning x 250 to 290
            // from the content's left edge give a scroll extent of 300, vMin 250/300 ≈ 0.83 and
            // vMax (290 - 200)/300 = 0.3. Clamping the position to 0.3 through 0.83 keeps both
            // edges of the button inside the viewport.
            if (vScroll.x > 0) {
                vMax.x /= vScroll.x;
                vMin.x /= vScroll.x;
                sr.horizontalNormalizedPosition = Mathf.Clamp(sr.horizontalNormalizedPosition, vMax.x, vMin.x);
            }
            if (vScroll.y > 0) {
                vMax.y /= vScroll.y;
                vMin.y /= vScroll.y;
                sr.verticalNormalizedPosition = Mathf.Clamp(sr.verticalNormalizedPosition, vMax.y, vMin.y);
            }
        }


        if (CombatActionButton.selected.actionSelect != null) {
            CombatActionButton.selected.actionSelect(CombatActionButton.selected);
        }
    }

    /// <summary>
    /// Only empties the registry and destroys nothing; a button destroyed later removes itself
    /// harmlessly.
    /// </summary>
    public static void ClearAll() {
        s_aryCab.Clear();
    }



    /// <summary>
    /// The enabled state is stored as the overlay's visibility, so disabledOverlay must be
    /// assigned.
    /// </summary>
    public bool isEnabled {get {return (!disabledOverlay.enabled);} set {disabledOverlay.enabled = (!value);}}
    public bool forceDisabled {get; set;} = false;
    /// <summary>
    /// An enabled button can still be disallowed by its last script run, for example through
    /// DISABLESKILL, which greys nothing out.
    /// </summary>
    public bool isAllowed {get {return (isEnabled && !m_fDisallowedByScript);}}

    public string action_id {get; set;}
    public int apCost {get; set;}
    StringBuilder m_strbDescription = null;
    bool m_fDisallowedByScript = false;
    bool m_fDisabledByScript = false;


    Button m_button;
    void Awake() {
        // The clickable Button is expected on this object or a child; clicking only selects the
        // button.
        m_button = GetComponentInChildren<Button>();
        m_button.onClick.AddListener(OnClicked);
        selectionHighlight.enabled = false;
        if (countObject != null) {
            countObject.SetActive(false);
        }
        s_aryCab.Add(this);
    }
    void OnDestroy() {
        s_aryCab.Remove(this);
    }

    public void OnClicked() {
        SetSelected(this);
    }

    /// <summary>
    /// Called with the newly selected button each time the selection changes to a non-null button.
    /// </summary>
    public UnityAction<CombatActionButton> actionSelect;
    public UnityAction actionDo;
}
