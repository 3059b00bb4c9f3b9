/*
 * Dialog subclass, kept as a static instance, that disables ordinary UI keys while triggered and
 * lets any key press activate the first interactable button marked anyKey. After a script runs, it
 * hides an empty content parent.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopTitlePopup : Dialog {
  public static TopTitlePopup instance { get; private set; }

  void Awake() {
    instance = this;
  }

  /// <summary>
  /// Runs before base.Update; break limits each press to one button.
  /// </summary>
  protected override void Update() {
    if (isTriggered && !ClockState.IsPaused(ClockState.Clock.Dialog)) {
      for (int i = 0; i < m_aryBtnCur.Count; i++) {
        var btn = m_aryBtnCur[i];
        if (!btn.interactable) continue;

        if (!btn.anyKey) continue;
        if (!Controls.dialog.anyKeyDown) continue;
        btn.onClick.Invoke();

        break;
      }
    }

    base.Update();
  }

  /// <summary>
  /// The isTriggered guards pair this push with the pop in OnUntrigger.
  /// </summary>
  protected override void OnTrigger() {
    if (!isTriggered) {
      Controls.PushDisableUIKeys();
      m_fNoGutters = true;
    }
  }

  protected override void OnUntrigger() {
    if (isTriggered) {
      Controls.PopDisableUIKeys();
    }
  }

  protected override void OnPostRunScript() {
    if (isTriggered && contentParent != null) {
      contentParent.gameObject.SetActive(contentParent.childCount > 0);
    }
    base.OnPostRunScript();
  }
}
