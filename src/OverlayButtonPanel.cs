/*
 * Slides a tray of overlay buttons sideways between open and closed, and up or down between shown
 * and hidden, and keeps its buttons and "new" labels in step with game state. Start takes the
 * resting position as the fully open, shown spot, restores the open or closed choice from a stored
 * player flag and fills each child link with its hotkey text. On each frame the dialog clock is
 * not paused, UpdateInternal handles the hotkey, refreshes the labels and button visibility and
 * decides hiding. It then eases two 0..1 progress values toward their targets and turns them into
 * a position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class OverlayButtonPanel : MonoBehaviour
{
    /// <summary>
    /// Player flag recording whether the tray was left closed; SetState writes it on every real
    /// state change.
    /// </summary>
    public const string KEY_OVERLAYS_CLOSED = "__UI_BUTTON_TRAY_CLOSED";


    public Image stateImage;
    public Sprite showSprite;
    public Sprite hideSprite;

    public float hideOffset = 100f;
    public float closeOffset = 50f;
    public float closeOffsetPerButton = 95f;

    public GameObject journalButton;
    public GameObject mapButton;
    public GameObject inventoryButton;
    public GameObject inventoryButtonNewLabel;
    public GameObject mapButtonNewLabel;
    public GameObject optionsButtonNewLabel;

    public float showHideTime = 0.5f;

    enum State
    {
        /// <summary>
        /// Nil only exists before Start calls SetState, and ToggleOpen treats it like Open.
        /// </summary>
        Nil,
        Open,
        Closed
    }

    State m_state;
    bool m_fHidden;
    /// <summary>
    /// Progress from 0 to 1 that trails m_state and m_fHidden: m_uOpen is 1 when fully open and
    /// m_uVisible is 1 when fully shown.
    /// </summary>
    float m_uOpen;
    float m_uVisible;
    float m_xOpen;
    float m_yVisible;
    bool m_fHasNewItems;
    bool m_fHasNewOptions;
    /// <summary>
    /// Script run count at the last options label check; -1 forces a recheck.
    /// </summary>
    int m_cScriptLast;

    /// <summary>
    /// Raised with the new open state only when the hotkey toggles the tray, not when ToggleOpen is
    /// called from elsewhere.
    /// </summary>
    public static System.Action<bool> onToggleOpen;

    public void ToggleOpen()
    {
        SoundPlayer.ButtonClick();

        switch (m_state)
        {
            case State.Nil:
            case State.Open:
                {
                    SetState(State.Closed);
                }
                break;

            case State.Closed:
                {
                    SetState(State.Open);
                }
                break;
        }
    }

    void SetState(State state)
    {
        // Returning on no change means the flag and sprite are touched only on real transitions;
        // Start's call leaves Nil, so it always writes.
        if (m_state == state)
            return;

        m_state = state;

        switch (m_state)
        {
            case State.Open:
                {
                    if (stateImage != null)
                    {
                        stateImage.sprite = showSprite;
                    }
                }
                break;

            case State.Closed:
                {
                    if (stateImage != null)
                    {
                        stateImage.sprite = hideSprite;
                    }
                }
                break;
        }

        MPlayer.instance.SetBool(KEY_OVERLAYS_CLOSED, m_state == State.Closed);
    }

    void Start()
    {
        m_xOpen = transform.localPosition.x;
        m_yVisible = transform.localPosition.y;

        // Starting m_uVisible at 0 makes the tray slide in from hideOffset over the first
        // showHideTime seconds. A stored false flag opens the tray.
        m_uVisible = 0;
        bool fClosed = !MPlayer.instance.GetBool(KEY_OVERLAYS_CLOSED);
        SetState(fClosed ? State.Open : State.Closed);
        m_uOpen = fClosed ? 1 : 0;

        // Starting from the opposite of hasNewItems guarantees that the first update sees a
        // difference and sets the label.
        m_fHasNewItems = !MPlayer.instance.hasNewItems;
        m_cScriptLast = -1;


        SimulateKeyButton[] aryctrl = GetComponentsInChildren<SimulateKeyButton>();
        foreach (SimulateKeyButton btn in aryctrl)
        {
            Link link = btn.GetComponentInChildren<Link>();
            if (link != null)
            {
                // Each link's href is used as a format string, with {0} replaced by the text of
                // its button's mapped hotkey.
                link.href = string.Format(link.href, KeyMapping.Keycode(btn.hotkey).Str());
            }
        }


        UpdateInternal(0);
    }

    void Update()
    {
        if (ClockState.IsPaused(ClockState.Clock.Dialog))
            return;

        UpdateInternal(ClockState.Dt(ClockState.Clock.Dialog));
    }

    void UpdateInternal(float dT)
    {
        // handling for the hotkey
        if (Controls.player.GetKeyDown(Key.Menus_ShowHideOverlay))
        {
            ToggleOpen();
            if (onToggleOpen != null)
                onToggleOpen(m_state == State.Open);
        }

        if (inventoryButtonNewLabel != null)
        {
            bool fHasNewItems = MPlayer.instance.hasNewItems;
            if (fHasNewItems != m_fHasNewItems)
            {
                m_fHasNewItems = fHasNewItems;
                inventoryButtonNewLabel.SetActive(fHasNewItems);
            }
        }

        bool fNoMap = false;
        if (mapButton != null)
        {
            fNoMap = !MapState.isMapAvailable;
            if (fNoMap)
            {
                mapButton.SetActive(false);
            }
            else if (mapButton)
            {
                mapButton.SetActive(true);
            }

            if (!fNoMap && mapButtonNewLabel != null)
            {
                bool fHasNewLocs = false;
                if (!Waa.suppressMapNewLabel)
                {
                    fHasNewLocs = MPlayer.instance.hasNewMapLocations;
                }
                mapButtonNewLabel.SetActive(fHasNewLocs);
            }
        }

        bool fNoJournal = false;
        if (journalButton != null)
        {
            fNoJournal = !Journal.isAvailable;
            if (fNoJournal)
            {
                journalButton.SetActive(false);
            }
            else
            {
                journalButton.SetActive(true);
            }
        }

        // Rescans only when the script counter differs from m_cScriptLast. An option counts as new
        // when it is always offered or its flag is held, and the player has not yet seen it.
        if (optionsButtonNewLabel != null && ScriptContext.HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER != m_cScriptLast)
        {
            m_cScriptLast = ScriptContext.HOW_MANY_SCRIPTS_HAVE_RUN_LIKE_EVER;
            m_fHasNewOptions = false;
            List<OptionInfo> aryoptinfo = MOptions.optionInfo;
            if (aryoptinfo != null)
            {
                foreach (OptionInfo optinfo in aryoptinfo)
                {
                    if (optinfo.always || MPlayer.instance.FHasOption(optinfo.flag))
                    {
                        if (!MPlayer.instance.FHasSeenOption(optinfo.flag))
                        {
                            m_fHasNewOptions = true;
                            break;
                        }
                    }
                }
            }
            optionsButtonNewLabel.SetActive(m_fHasNewOptions);
        }

        // The checks run in priority order and any one of them forces hiding; the tray shows only
        // when none applies.
        bool fHidden = m_fHidden;
        if (Waa.instance != null && Waa.instance.hideOverlays)
        {
            // hide overlay always hides
            fHidden = true;
        }
        else if (ClockState.IsPaused(ClockState.Clock.World))
        {
            // pausing hides
            fHidden = true;
        }
        else if (WestOfLoathing.instance == null || WestOfLoathing.instance.hideUI)
        {
            fHidden = true;
            // if game script wants to hide, we hide
        }
        else
        {
            fHidden = false;
        }

        if (fHidden != m_fHidden)
        {
            m_fHidden = fHidden;
            Button[] arybtn = GetComponentsInChildren<Button>();
            foreach (Button btn in arybtn)
            {
                btn.enabled = !fHidden;
            }

            // Resetting the counter makes the next update recheck the options label.
            m_cScriptLast = -1; // force update
        }

        // Progress moves by dT/showHideTime per frame: with showHideTime 0.5 and dT 0.1 the step
        // is 0.2, so a full slide takes 0.5 seconds of dialog time.
        m_uOpen = UNext(m_uOpen, (m_state == State.Open) ? 1 : 0, dT / showHideTime);
        m_uVisible = UNext(m_uVisible, m_fHidden ? 0 : 1, dT / showHideTime);

        // Each missing map or journal button shifts the closed x by -closeOffsetPerButton. With
        // the defaults and both missing, xClose = 50 - 2*95 = -140, so fully closed sits at
        // m_xOpen - 140.
        int cxbtnClose = (fNoMap ? 1 : 0) + (fNoJournal ? 1 : 0);
        float xClose = closeOffset - cxbtnClose * closeOffsetPerButton;
        Vector3 pos = transform.localPosition;
        pos.x = m_xOpen + xClose * (1 - m_uOpen);
        pos.y = m_yVisible + hideOffset * (1 - m_uVisible);
        transform.localPosition = pos;
    }

    /// <summary>
    /// Moves uCur toward uTarget by dU and clamps so it never overshoots; equal values come back
    /// unchanged.
    /// </summary>
    static float UNext(float uCur, float uTarget, float dU)
    {
        if (uCur < uTarget)
        {
            uCur += dU;
            if (uCur > uTarget)
                uCur = uTarget;
        }
        else if (uCur > uTarget)
        {
            uCur -= dU;
            if (uCur < uTarget)
                uCur = uTarget;
        }

        return uCur;
    }
}
