/*
 * Drives the keyboard options screen: a keymap dropdown filled by Refresh, a gamepad toggle, and a
 * remap button that pushes a remap state. Update handles key navigation only while the options
 * state is current. It picks the topmost selectable either inside the open dropdown list or on the
 * screen, moves it with up and down, and on confirm opens a dropdown, clicks a button or flips a
 * toggle. Select moves the shared context control over the current selectable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class KeyboardOptions : MonoBehaviour {
  public WolDropdown keymapDropdown;
  public GameObject gamepadToggleObject;
  public Toggle gamepadToggle;
  public Transform contextControl;
  public Selectable closeButton;

  private List<string> m_aryStrKeymap;
  private Selectable m_selCur;
  private bool m_fSelectingDropdownOption;

  public Action onClose;

  void Awake() {
    if (this.gamepadToggleObject != null) {
      this.gamepadToggleObject.SetActive(true);
    }
    if (this.gamepadToggle != null) {
      this.gamepadToggle.gameObject.SetActive(true);
      this.gamepadToggle.isOn = MPlayer.instance.allowGamepad;
    }
  }

  /// <summary>
  /// Parenting the context control to the selectable with a zero anchored position, then
  /// reparenting it back while keeping its world position, leaves it a child of this screen but
  /// placed over the selection. With a ControlLegend it sets enableSelf, otherwise it shows or
  /// hides the whole object.
  /// </summary>
  private void Select(Selectable sel) {
    if (sel == m_selCur) {
      return;
    }
    m_selCur = sel;
    if (m_selCur != null) {
      this.contextControl.SetParent(m_selCur.transform, false);
      (this.contextControl as RectTransform).anchoredPosition = Vector3.zero;
      this.contextControl.SetParent(this.transform, true);
    }
    var cl = this.contextControl.GetComponent<ControlLegend>();
    if (cl != null) {
      cl.enableSelf = m_selCur != null;
    } else {
      this.contextControl.gameObject.SetActive(m_selCur != null);
    }
  }

  void Update() {
    // Remap keys and the confirm dialogs stack above this screen; their keys are not this screen's.
    if (this.contextControl == null || !WestOfLoathing.instance.state_machine.IsState(KeyboardOptionsState.NAME)) {
      return;
    }
    // When the dropdown's list object exists and its CanvasGroup is absent or almost fully opaque,
    // navigation runs inside the list instead of the screen.
    GameObject goDropdown = this.keymapDropdown.dropdown;
    GameObject goSelect = (goDropdown != null) ? goDropdown : this.gameObject;
    bool fSelectDropdownOption = false;
    if (goDropdown != null) {
      CanvasGroup cg = goDropdown.GetComponent<CanvasGroup>();
      if (cg == null || cg.alpha > .999f) {
        fSelectDropdownOption = true;
      }
    }
    // Re-picks the highest selectable by world y whenever nothing is selected or navigation
    // switches between list and screen. The close button is never picked, and if nothing else
    // exists the frame ends here.
    if (m_selCur == null || m_fSelectingDropdownOption != fSelectDropdownOption) {
      m_fSelectingDropdownOption = fSelectDropdownOption;
      float yMax = float.NegativeInfinity;
      Selectable selTop = null;
      var aryButton = goSelect.GetComponentsInChildren<Selectable>();
      foreach (var button in aryButton) {
        if (button == this.closeButton) {
          continue;
        }
        float y = button.transform.position.y;
        if (y > yMax) {
          yMax = y;
          selTop = button;
        }
      }
      Select(selTop);
      if (m_selCur == null) {
        return;
      }
    }
    Selectable selNext = m_selCur;
    if (Controls.ui.GetKeyDown(Key.UI_Up)) {
      selNext = m_selCur.SelNavUp(goSelect.transform, this.closeButton.transform);
    }
    if (Controls.ui.GetKeyDown(Key.UI_Down)) {
      selNext = m_selCur.SelNavDown(goSelect.transform, this.closeButton.transform);
    }
    if (selNext != null) {
      Select(selNext);
    }
    if (m_selCur == null) {
      return;
    }
    if (Controls.ui.GetKeyDown(Key.UI_Confirm)) {
      var dd = m_selCur.GetComponent<WolDropdown>();
      if (dd != null) {
        dd.Show();
        return;
      }
      var button = m_selCur.GetComponent<Button>();
      if (button != null) {
        button.onClick.Invoke();
        return;
      }
      var toggle = m_selCur.GetComponent<Toggle>();
      if (toggle != null) {
        // Flipping a toggle while in the list clears the selection, so the next frame picks the
        // top item again.
        if (m_fSelectingDropdownOption) {
          this.Select(null);
        }
        toggle.isOn = !toggle.isOn;
        return;
      }
    }
  }

  public void Refresh() {
    this.keymapDropdown.ClearOptions();
    m_aryStrKeymap = new List<string>(MKeyMapping.names);
    // With no keymap names the dropdown is hidden. The player's current keymapping is preselected
    // only if it appears in the list.
    if (m_aryStrKeymap.Count > 0) {
      this.keymapDropdown.AddOptions(m_aryStrKeymap);
      string keymapping = MPlayer.instance.keymapping;
      int iSelect = m_aryStrKeymap.IndexOf(keymapping);
      if (iSelect >= 0) {
        this.keymapDropdown.value = iSelect;
      }
    } else {
      this.keymapDropdown.gameObject.SetActive(false);
      return;
    }
  }

  public void OnKeyboardLayoutChanged(int iKeyboard) {
    // Ignores indices outside the list Refresh built; a valid choice is applied and saved at once.
    if (iKeyboard < 0 || iKeyboard >= m_aryStrKeymap.Count) {
      return;
    }

    Controls.SetKeyMapping(m_aryStrKeymap[iKeyboard]);
    SavedGame.SavePermaflags();
  }

  public void OnRemapKeys() {
    WestOfLoathing.instance.state_machine.Push(new RemapKeysState());
  }

  public void OnToggleGamepad(bool f) {
    MPlayer.instance.allowGamepad = f;
  }

  public void OnClose() {
    if (this.keymapDropdown != null) {
      this.keymapDropdown.Hide();
    }
    if (this.onClose != null) {
      this.onClose();
    }
  }
}
