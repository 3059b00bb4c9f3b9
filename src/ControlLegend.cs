/*
 * Shows or hides on-screen control hints by input device and by a stack of numbered groups.
 * NGroupPush issues a new id and makes it active. NGroupPop removes an id from any place in the
 * stack. Each legend registers in a static list on Awake and takes the active group. UpdateAll
 * re-checks every live legend whenever the top of the stack changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ControlLegend : MonoBehaviour
{
    public const int CTRLGRP_INVALID = 0;

    public bool showForKeyboardOnly;
    public bool enableOnAwake = true;

    private bool m_fEnableSelf = true;
    private int m_nGroup = -1;

    public static int activeGroup
    {
        // Returns CTRLGRP_INVALID when the stack is empty. Issued ids start at 1.
        get { return s_aryNPushed.Count == 0 ? CTRLGRP_INVALID : s_aryNPushed[s_aryNPushed.Count - 1]; }
    }

    private static List<ControlLegend> s_aryCl = new List<ControlLegend>();
    private static List<int> s_aryNPushed = new List<int>();
    private static int s_nGroupLast = 0;

    public static int NGroupPush()
    {
        ++s_nGroupLast;
        s_aryNPushed.Add(s_nGroupLast);
        UpdateAll();
        return activeGroup;
    }

    public static int NGroupPop(int nGroup)
    {
        int nGroupWas = activeGroup;
        // The id need not be on top. With the stack [1,2], popping 1 leaves 2 active and skips the
        // update.
        s_aryNPushed.Remove(nGroup);
        if (nGroupWas != activeGroup)
        {
            UpdateAll();
        }
        return activeGroup;
    }

    public static void ForceUpdateAll()
    {
        UpdateAll();
    }

    private static void UpdateAll()
    {
        foreach (var cl in s_aryCl)
        {
            if (cl != null)
                cl.UpdateEnabled();
        }
    }

    public bool enableSelf
    {
        get { return m_fEnableSelf; }
        set
        {
            m_fEnableSelf = value;
            UpdateEnabled();
        }
    }

    public int group
    {
        get { return m_nGroup; }

        set
        {
            m_nGroup = value;
            UpdateEnabled();
        }
    }

    private void Awake()
    {
        s_aryCl.Add(this);
        m_nGroup = activeGroup;
        UpdateEnabled();
    }

    private void OnDestroy()
    {
        s_aryCl.Remove(this);
    }

    private void OnTransformParentChanged()
    {
        ControlLegendGroup cgGroup = GetComponentInParent<ControlLegendGroup>();
        if (cgGroup == null)
            return;
        group = cgGroup.group;
    }

    public void UpdateEnabled()
    {
        bool fEnable;
        // An empty controller guid means keyboard input, so only keyboard-only legends show. With
        // a gamepad, a legend with a positive group shows only while its group is on top.
        if (string.IsNullOrEmpty(GamepadGlyph.currentControllerGuid))
        {
            fEnable = showForKeyboardOnly;
        }
        else if (showForKeyboardOnly)
        {
            fEnable = false;
        }
        else if (m_nGroup > CTRLGRP_INVALID && activeGroup != m_nGroup)
        {
            fEnable = false;
        }
        else if (!m_fEnableSelf)
        {
            fEnable = false;
        }
        else
        {
            fEnable = true;
        }

        gameObject.SetActive(fEnable);
    }
}
