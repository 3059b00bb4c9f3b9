/*
 * Drives a key-remapping screen as a small state machine run from Start and Update. On the first
 * update it leaves Nil: it takes a working copy of the active KeyMapping, builds one KeyInfo row
 * per mappable key under nested group objects, and enters Idle. Clicking a row moves to
 * WaitForBinding, where the next key pressed is bound into the copy. Returning to Idle reloads
 * every row from the copy and re-flags conflicts within a category. Save writes the copy out and
 * selects it; closing with pending edits asks before dropping it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class RemapKeys : MonoBehaviour
{
    /// <summary>
    /// Appended to the working copy's name unless it is already there, so editing "Default" gives
    /// "Default - Custom", while editing "Default - Custom" keeps that name.
    /// </summary>
    private const string CUSTOMIZED_SUFFIX = " - Custom";

    // Wait for binding
    public GameObject waitForBindingOverlay;
    public Text waitForBindingPrompt;

    // Key Lists
    public Transform keyListParent;
    public KeyInfo keyInfoPrefab;
    public Transform keyGroupPrefab;

    // These should be siblings
    public Transform mainWindow;
    public Transform shroud;

    /// <summary>
    /// True only while a row is waiting for its new key; it reads the state machine without
    /// exposing the State enum.
    /// </summary>
    public bool isWaitingForBinding { get { return m_state == State.WaitForBinding; } }

    // Custom keymapping
    private KeyMapping m_keymapCur;
    /// <summary>
    /// Set only when a bind or unbind actually changed the working copy. It decides whether Save
    /// persists anything and whether Close asks for confirmation.
    /// </summary>
    private bool m_fChangesPending;
    /// <summary>
    /// Recomputed on every CheckConflicts pass; OnSave asks for confirmation while it is true.
    /// </summary>
    private bool m_fAnyConflicts;

    // State machine
    #region state machine
    private enum State
    {
        Nil,
        Idle,
        WaitForBinding,
    }
    /// <summary>
    /// Starts as Nil, the enum's default value, so the first UpdateState runs the setup in
    /// SetState's Nil exit branch.
    /// </summary>
    private State m_state;
    #endregion state machine

    /// <summary>
    /// Holds every row built during setup, in key order. RefreshKeycodes and the conflict checks
    /// walk this list, not the UI hierarchy.
    /// </summary>
    private List<KeyInfo> m_aryKi = new List<KeyInfo>();

    /// <summary>
    /// The row whose key is being rebound. OnMapKey sets it before entering WaitForBinding, and the
    /// prompt and UpdateState read it.
    /// </summary>
    private KeyInfo m_kiWaitForBinding;

    private void Start()
    {
        UpdateState();
    }

    private void Update()
    {
        UpdateState();
    }

    private void UpdateState()
    {
        // Idle needs no per-frame work; only Nil and WaitForBinding act here.
        switch (m_state)
        {
            case State.Nil:
                SetState(State.Idle);
                return;

            case State.WaitForBinding:
                // Escape is tested before the scan, so pressing it cancels the bind instead of
                // being bound.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    SetState(State.Idle);
                    break;
                }
                // Scans keycodes 0 through 322 in order and takes the first one pressed this
                // frame. If several go down in the same frame, the lowest value wins and the rest
                // are ignored.
                for (int ikc = 0; ikc < 323; ikc++)
                {
                    var kc = (KeyCode)ikc;

                    // I don't think you should ever use modifiers for controls in a video game,
                    // but right now you can't do it and we don't want anyone to get locked out
                    // of their controls
                    if (Controls.FIsReservedKeycode(kc))
                    {
                        continue;
                    }

                    if (Input.GetKeyDown(kc))
                    {
                        // FMapKey reports whether the copy changed. A refused bind still leaves
                        // WaitForBinding, and entering Idle reloads the rows either way.
                        bool fDidMap = m_keymapCur.FMapKey(m_kiWaitForBinding.key, kc);
                        if (fDidMap)
                        {
                            m_fChangesPending = true;
                        }
                        SetState(State.Idle);
                        break;
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Compares case-insensitively, so "Combat" or "COMBAT" give KeyCategory.Combat; any other
    /// string falls through to World.
    /// </summary>
    private static KeyCategory KeyCategoryFromSring(String str)
    {
        if (string.Compare(str, "ui", true) == 0)       return KeyCategory.UI;
        if (string.Compare(str, "map", true) == 0)      return KeyCategory.Map;
        if (string.Compare(str, "combat", true) == 0)   return KeyCategory.Combat;
        if (string.Compare(str, "dialog", true) == 0)   return KeyCategory.Dialog;
        else                                            return KeyCategory.World;
    }

    private void SetState(State state)
    {
        // Re-entering the current state does nothing, so the exit and entry actions below run only
        // on a real change.
        if (m_state == state)
        {
            return;
        }

        // Exit actions for the old state run before m_state changes; entry actions for the new
        // state run after.
        switch (m_state)
        {
            case State.Nil:
                // This is the working copy. Nothing reaches Controls or saved data until
                // SaveChangesAndClose, so closing without saving just drops it.
                m_keymapCur = KeyMapping.current;
                // Edits go to a copy of the rows: the struct copy alone shares keys[] with the
                // current and the stock mapping, so a discard would keep them.
                m_keymapCur.keys = (KeyMapping.KeyInfo[])m_keymapCur.keys.Clone();
                if (!m_keymapCur.name.EndsWith(CUSTOMIZED_SUFFIX))
                {
                    m_keymapCur.name += CUSTOMIZED_SUFFIX;
                }

                //
                // Instantiate rows.
                //
                for (int ikStep = 0; ikStep < 49; ikStep++)
                {
                    // Each index below 49 is treated as a Key; keys whose menu path can't be split
                    // get no row.
                    var key = (Key)ikStep;
                    string[] menus;

                    string categoryName = "NONE";

                    if (key.FTrySplitMenus(out menus))
                    {
                        var parentTransform = keyListParent;

                        categoryName = menus[0];

                        // Every segment but the last becomes a nested group object, reused by
                        // name, so keys that share a prefix share groups. For example, the path
                        // {"UI","Camera","Zoom"} parents the row under UI/Camera, and a
                        // one-segment path parents it directly under keyListParent.
                        for (int iMenu = 0; iMenu < menus.Length - 1; iMenu++)
                        {
                            var menu = menus[iMenu];

                            // Transform.Find with a plain name only searches direct children, so
                            // the same group name under different parents gives separate groups.
                            var transformChild = parentTransform.Find(menu);
                            if (transformChild == null)
                            {
                                transformChild = Instantiate(keyGroupPrefab);
                                transformChild.SetParent(parentTransform, false);
                                transformChild.name = menu;
                                // The group prefab's label is optional; without a WolText the
                                // group is only named.
                                var text = transformChild.GetComponent<WolText>();
                                if (text != null)
                                {
                                    text.text = menu;
                                }
                            }

                            parentTransform = transformChild;
                        }

                        var ki = Instantiate(keyInfoPrefab);

                        ki.key = key;

                        // KeyInfo itself doesn't save the custom bindings to serialized data.
                        // All instances of these are populated by loading from the `KeyMapping`
                        // structure under `Controls`.
                        ki.keycode1 = m_keymapCur.KeycodeForKey(key, 0);
                        ki.keycode2 = m_keymapCur.KeycodeForKey(key, 1);
                        ki.keycode3 = m_keymapCur.KeycodeForKey(key, 2);

                        // The category comes from the first menu segment, and it limits which rows
                        // CheckConflicts compares.
                        ki.keycat = KeyCategoryFromSring(categoryName);

                        // Rows report clicks and removals back here, so all changes to the mapping
                        // go through this screen.
                        ki.onMapKey += OnMapKey;
                        ki.onUnmapKeycode += OnUnmapKeycode;

                        ki.transform.SetParent(parentTransform, false);
                        m_aryKi.Add(ki);
                    }
                }
                // end instantiate rows

                waitForBindingOverlay.SetActive(false);
                break;

            case State.WaitForBinding:
                // Leaving WaitForBinding always hides the overlay, whether by a key press, Escape
                // or OnCancelMapKey.
                waitForBindingOverlay.SetActive(false);
                break;
        }

        m_state = state;

        switch (m_state)
        {
            case State.Idle:
                // shroud is optional. Making it the first sibling puts it behind its siblings;
                // WaitForBinding does the same to mainWindow so the overlay is drawn over it.
                if (shroud != null)
                {
                    shroud.SetAsFirstSibling();
                }
                // Every bind and cancel ends by entering Idle, so the rows get fresh keycodes and
                // conflict flags here.
                RefreshKeycodes();
                break;

            case State.WaitForBinding:

                mainWindow.SetAsFirstSibling();
                waitForBindingOverlay.SetActive(true);
                // The format's {0} receives the key's display string.
                waitForBindingPrompt.text = String.Format(waitForBindingPromptFormat, m_kiWaitForBinding.key.Str());
                break;
        }
    }

    public string waitForBindingPromptFormat = "Press the new key for {0}";

    /// <summary>
    /// Copies all three slots of each row from the working copy, then recomputes conflicts from the
    /// fresh values.
    /// </summary>
    private void RefreshKeycodes()
    {
        foreach (var ki in m_aryKi)
        {
            ki.keycode1 = m_keymapCur.KeycodeForKey(ki.key, 0);
            ki.keycode2 = m_keymapCur.KeycodeForKey(ki.key, 1);
            ki.keycode3 = m_keymapCur.KeycodeForKey(ki.key, 2);
        }
        CheckConflicts();
    }

    private void CheckConflicts()
    {
        // Check for conflicts
        m_fAnyConflicts = false;
        // Visits each unordered pair of rows once. Row iki is compared only with earlier rows, so
        // a row is never checked against itself and the slots within one row are never compared
        // with each other.
        for (int iki = 1; iki < m_aryKi.Count; iki++)
        {
            var ki = m_aryKi[iki];

            for (int ikiOther = 0; ikiOther < iki; ikiOther++)
            {
                var kiOther = m_aryKi[ikiOther];

                CheckConflicts(ki, kiOther);
            }
        }
    }

    private void CheckConflicts(KeyInfo ki, KeyInfo kiOther)
    {
        // Only check against KeyInfos that share the same category:
        if (ki.keycat != kiOther.keycat)
        {
            return;
        }

        // Each of ki's three slots is checked against all three of kiOther's.
        CheckConflicts(ki, 0, kiOther);
        CheckConflicts(ki, 1, kiOther);
        CheckConflicts(ki, 2, kiOther);
    }

    private void CheckConflicts(KeyInfo ki, int iKi, KeyInfo kiOther)
    {
        // An empty slot never conflicts. Because ki's slot is not None past this point, kiOther's
        // empty slots can't match either.
        if (ki.Keycode(iKi) == KeyCode.None)
        {
            return;
        }

        CheckConflict(ki, iKi, kiOther, 0);
        CheckConflict(ki, iKi, kiOther, 1);
        CheckConflict(ki, iKi, kiOther, 2);
    }

    private void CheckConflict(KeyInfo ki, int iKi, KeyInfo kiOther, int iKiOther)
    {
        KeyCode kc = ki.Keycode(iKi);
        KeyCode kcOther = kiOther.Keycode(iKiOther);
        // Example: rows A and B are both UI, with A's slot 0 and B's slot 1 both Space. Both slots
        // are flagged and m_fAnyConflicts becomes true. The same keys in a UI row and a Map row
        // are not flagged.
        if (kc == kcOther)
        {
            ki.FlagConflict(iKi);
            kiOther.FlagConflict(iKiOther);
            m_fAnyConflicts = true;
        }
        return;
    }

    public System.Action onClose;

    private void OnMapKey(KeyInfo ki)
    {
        // Clicks are ignored while another row is already waiting for its key.
        if (m_state == State.Idle)
        {
            m_kiWaitForBinding = ki;
            SetState(State.WaitForBinding);
        }
    }

    public void OnCancelMapKey()
    {
        if (m_state == State.WaitForBinding)
        {
            SetState(State.Idle);
        }
    }

    private void OnUnmapKeycode(KeyInfo ki, KeyCode keycode)
    {
        // Removes the keycode from both the working copy and the row, then reloads all rows so
        // flags clear for keys that no longer clash.
        m_keymapCur.UnmapKey(ki.key, keycode);
        ki.RemoveKeycode(keycode);
        // RefreshKeycodes calls CheckConflicts
        RefreshKeycodes();
        m_fChangesPending = true;
    }

    public void OnSave()
    {
        // With conflicts, saving waits for the answer from ConfirmState, and only a true answer
        // goes on to save.
        if (m_fAnyConflicts)
        {
            WestOfLoathing.instance.state_machine.Push(new ConfirmState("Save with conflicts?", "It looks like some keys will be used for two purposes at the same time.", "That's fine", "Let me fix it", OnConfirmSaveWithConflicts));
        }
        else
        {
            SaveChangesAndClose();
        }
    }

    private void OnConfirmSaveWithConflicts(bool f)
    {
        if (f)
        {
            SaveChangesAndClose();
        }
    }

    private void SaveChangesAndClose()
    {
        // Without pending edits nothing is written, but onClose still runs, so Save also works as
        // Close.
        if (m_fChangesPending)
        {
            // Marks the copy as customized, stores it by name, makes it the active mapping, then
            // persists.
            m_keymapCur.isCustomized = true;
            MKeyMapping.AddOrUpdateMapping(m_keymapCur);
            Controls.SetKeyMapping(m_keymapCur.name);
            SavedGame.SavePermaflags();
        }

        if (onClose != null)
        {
            onClose();
        }
    }

    public void OnClose()
    {
        // With pending edits the player is asked first. A true answer closes and leaves the
        // working copy unsaved; a false answer stays on the screen.
        if (m_fChangesPending)
        {
            WestOfLoathing.instance.state_machine.Push(new ConfirmState("Discard your changes?", "You've changed some keys. Do you want to discard those changes and stop mapping keys?", "Yes", "No", OnConfirmDiscardChanges));
        }
        else if (onClose != null)
        {
            onClose();
        }
    }

    private void OnConfirmDiscardChanges(bool f)
    {
        if (f && onClose != null)
        {
            onClose();
        }
    }
}
