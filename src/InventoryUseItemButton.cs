/*
 * Wires the attached Button's click to pass the stored script string to whatever onClick handler
 * is assigned; with no handler set, a click does nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class InventoryUseItemButton : MonoBehaviour {
  [SerializeField]
  private Text captionText;

  public string caption {
    get { return this.captionText.text; }
    set { this.captionText.text = value; }
  }

  public string script {
    get; set;
  }

  public Action<string> onClick;

  private void Awake() {
    this.GetComponent<Button>().onClick.AddListener(this.OnClick);
  }

  public void OnClick() {
    if (this.onClick != null) {
      this.onClick(this.script);
    }
  }
}
