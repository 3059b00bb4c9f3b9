/*
 * One row of the load-game menu. SetSave loads a save file, runs the ui_charslot script and joins
 * the lines it says into the row's text, falling back to the player name. It then enables the
 * select button only when the player can be loaded. Deletion goes from the delete toggle to a
 * confirm state pushed onto the game's state machine, and then to the onDelete callback, which
 * receives this row.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public class LoadMenuItem : MonoBehaviour {
    const string DESCRIBE_SAVE_FILE_SCRIPT = "ui_charslot";

    public Button selectButton;
    public Toggle deleteToggle;
    public Button deleteButton;
    public Text textText;
    public PortraitBuilder portrait;
    public GameObject selectedIndicator;

    /// <summary>
    /// Raised with this row once deletion is confirmed; this class deletes no file itself.
    /// </summary>
    public Action<LoadMenuItem> onDelete;

    StringBuilder m_strb;

    /// <summary>
    /// Set only while OnConfirmDelete switches the toggle off, so OnToggleDelete skips its sound if
    /// the toggle's change reaches it, since the cancel sound has already played.
    /// </summary>
    bool m_fCancellingDelete;

    public bool selected {
        set {
            if (selectedIndicator != null) {
                selectedIndicator.SetActive(value);
            }
        }
    }

    public string text {
        get {
            return textText.text;
        }
        set {
            textText.text = value;
        }
    }

    public string saveFile { get; private set; }

    /// <summary>
    /// Script command hook: each SAY adds one line to m_strb, separated by newlines, so SAY "A"
    /// then SAY "B" gives "A\nB". It returns true only for SAY and reports every other command as
    /// unhandled.
    /// </summary>
    bool HandleSaveFile(MEvalContext ectx, MCommand cmd) {
        switch (cmd.op) {
        case MCommand.Op.SAY: {
            var str = cmd.StrArgSay();
            if (m_strb == null) {
                m_strb = new StringBuilder(str);
            } else {
                m_strb.Append('\n');
                m_strb.Append(str);
            }
            return true;
        }
        default:
            return false;
        }
    }


    public void SetSave(string strFile) {
        // On a failed load the file is still recorded and the path is shown in place of a
        // description, while the select button and portrait are left as they were.
        if (!SavedGame.LoadFileNoTeleport(strFile)) {
            this.saveFile = strFile;
            this.text = string.Format("Failed to load:\n{0}", strFile);
            return;
        }

        this.saveFile = strFile;

        var ectx = new ScriptContext(DESCRIBE_SAVE_FILE_SCRIPT, MPlayer.instance) {
            handleCommand = HandleSaveFile
        };
        ectx.Run();

        // Null here means the script said nothing. Clearing it afterwards keeps lines from
        // carrying into the next SetSave call.
        if (m_strb != null) {
            this.text = m_strb.ToString();
            m_strb = null;
        } else {
            this.text = MPlayer.instance.name;
        }
        // The GameObject name set here is what the delete confirmation quotes.
        name = MPlayer.instance.name;

        if (MPlayer.instance.FCanLoad()) {
            // Character is finished, non-dead and loadable
            selectButton.interactable = true;
        } else {
            // Character is dead or unfinished
            selectButton.interactable = false;
        }

        portrait.ConfigureForPlayer();
    }

    public void OnToggleDelete(bool f) {
        if (!m_fCancellingDelete) {
            SoundPlayer.instance.PlayUISound(f ? UISound.DELETECHARBUTTON : UISound.DELETECHARCANCEL);
        }

        if (deleteButton != null) {
            deleteButton.interactable = f;
        }
    }
    public void OnDelete() {
        var sm = WestOfLoathing.instance.state_machine;
        // Skips the request while a confirm state already exists, so repeated presses never stack
        // dialogs.
        if (!sm.HasState("confirm")) {
            SoundPlayer.instance.PlayUISound(UISound.DELETECHARBUTTON);
            sm.Push(new ConfirmState(
                "Delete this saved game?",
                string.Format("This character, {0}, will be GONE! You can't undo this!", this.name),
                "Yes",
                "No",
                OnConfirmDelete
            ));
        }
    }
    void OnConfirmDelete(bool f) {
        if (f) {
            SoundPlayer.instance.PlayUISound(UISound.DELETECHARCONFIRM);
            if (onDelete != null) {
                onDelete(this);
            }
        } else {
            SoundPlayer.instance.PlayUISound(UISound.DELETECHARCANCEL);
            m_fCancellingDelete = true;
            if (deleteToggle != null) {
                deleteToggle.isOn = false;
            }
            m_fCancellingDelete = false;
        }
    }
}
