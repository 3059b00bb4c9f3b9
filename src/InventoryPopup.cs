/*
 * Dialog registered as the shared instance in Awake that disables UI keys while triggered, pushing
 * only while isTriggered is false and popping only while it is true.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
public class InventoryPopup : Dialog
{
    public static InventoryPopup instance {
        get;
        private set;
    }

    void Awake() {
        instance = this;
    }

    protected override void OnTrigger() {
        if (!isTriggered) {
            Controls.PushDisableUIKeys();
        }
    }

    protected override void OnUntrigger() {
        if (isTriggered) {
            Controls.PopDisableUIKeys();
        }
    }

    /// <summary>
    /// An exited context closes the popup, and a popup left with no options gets an OK button that
    /// closes it.
    /// </summary>
    protected override void OnPostRunScript() {
        if (m_context != null && m_context.isExited) {
            ForceUntrigger();
            return;
        }
        if (!hasOptions) {
            AddButton(optionPrefab, "ok", () => { ForceUntrigger(); }, "OK", null, false);
        }
    }
}
