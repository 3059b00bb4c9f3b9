/*
 * Builds a journal screen: on start it runs the script context named journal and turns each SAY
 * command into a new text line under the content parent. Any other command is only logged.
 */
using UnityEngine;
using UnityEngine.UI;

public class Journal : MonoBehaviour {
  public Transform contentParent;
  public Text sayPrefab;
  public del_onClose onClose;

  public static bool isAvailable { get { return false; } }

  public void CloseButton() {
    if (this.onClose != null) {
      this.onClose();
    }
  }

  public delegate void del_onClose();

  private void Start() {
    using (ScriptContext ctxEval = new ScriptContext("journal", MPlayer.instance, Waa.instance.waa, null)) {
      ctxEval.handleCommand = HandleCommand;
      ctxEval.Run();
    }
  }

  private bool HandleCommand(MEvalContext ectx, MCommand cmd) {
    switch (cmd.op) {
      case MCommand.Op.SAY: {
        Text text = GameObject.Instantiate(this.sayPrefab);
        // Passing false keeps the prefab's local layout instead of preserving its world position
        // under the new parent.
        text.transform.SetParent(this.contentParent, false);
        string strText = cmd.StrArgSay();
        text.text = strText;
        break;
      }
      default:
        Debug.Log("Unhandled script command [" + cmd + "] in journal");
        break;
    }
    return true;
  }
}
