/*
 * Runs a two-choice prompt. Init fills the texts and highlights yes. Update then moves the
 * highlight with directional keys and sends the highlighted answer to onConfirm. Input is read
 * only while the Dialog clock is not paused and the state machine is in stateName, which is
 * "confirm" after Awake. An empty strNo hides the no button, which also stops the highlight from
 * moving.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ConfirmDialog : MonoBehaviour {

    public string stateName { get; set; }
    public bool alwaysGetInput { get; set; }

    public Text titleText;
    public Text messageText;
    public Text yesText;
    public Text noText;
    public GameObject yesButton;
    public GameObject noButton;
    public Transform contextControls;

    public System.Action<bool> onConfirm;

    bool m_fHighlightYes;

    void Awake() {
        stateName = "confirm";
        alwaysGetInput = false;
    }

    public void Init(string strTitle, string strMessage, string strYes, string strNo) {
        titleText.text = strTitle;
        messageText.text = strMessage;

        yesText.text = strYes;
        noText.text = strNo;
        if (string.IsNullOrEmpty(strNo)) {
            noButton.SetActive(false);
        }

        SetHighlight(true);
    }

    void Update() {
        if (ClockState.IsPaused(ClockState.Clock.Dialog)) {
            return;
        }
        if (!WestOfLoathing.instance.state_machine.IsState(stateName)) {
            return;
        }
        Controls.InputProxy c = (alwaysGetInput ? Controls.actual : Controls.dialog);

        Vector3 v3 = Vector3.zero;
        if (c.GetKeyDown(Key.UI_Up)) {
            ++v3.y;
        }
        if (c.GetKeyDown(Key.UI_Left)) {
            --v3.x;
        }
        if (c.GetKeyDown(Key.UI_Down)) {
            --v3.y;
        }
        if (c.GetKeyDown(Key.UI_Right)) {
            ++v3.x;
        }

        // A press flips the highlight only if it points within about 45 degrees (cosine 0.707) of
        // the direction from the highlighted button to the other one. For example, with no to the
        // right of yes, Right moves the highlight to no, and Left does nothing.
        if (v3.sqrMagnitude > 0 && noButton.activeSelf) {
            Vector2 v2 = noButton.transform.position - yesButton.transform.position;
            if (!m_fHighlightYes) {
                v2 = -v2;
            }
            if (Vector2.Dot(v2.normalized, v3.normalized) > 0.707f) {
                SetHighlight(!m_fHighlightYes);
            }
        }

        if (c.GetKeyDown(Key.UI_Confirm)) {
            Confirm(m_fHighlightYes);
        }
    }

    /// <summary>
    /// Moves contextControls under the highlighted button and keeps its local offset.
    /// </summary>
    void SetHighlight(bool fYes) {
        m_fHighlightYes = fYes;

        if (contextControls) {
            if (fYes) {
                contextControls.SetParent(yesButton.transform, false);
            } else {
                contextControls.SetParent(noButton.transform, false);
            }
        }
    }
        
    /// <summary>
    /// When no onConfirm is set, a confirm does nothing.
    /// </summary>
    public void Confirm(bool f) {
        if (onConfirm != null) {
            onConfirm.Invoke(f);
        }
    }

}
