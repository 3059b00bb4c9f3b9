/*
 * Shows one key's row with up to three bound key codes kept packed from slot one, each slot with
 * its own unmap button, plus an add-mapping button. Setting a slot updates its label, resets its
 * color to black, and shows its button only when the slot holds a code. The add button shows only
 * while slot three is empty. Unmap and Map only report the request through the callbacks, so the
 * owner has to make the change.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class KeyInfo : MonoBehaviour {
  public Key key;

  public Text keyText;
  public Text keycodeText1;
  public Text keycodeText2;
  public Text keycodeText3;
  public Button keycodeButton1;
  public Button keycodeButton2;
  public Button keycodeButton3;
  public Button addMappingButton;

  public GameObject addMappingButtonParent;

  public Action<KeyInfo, KeyCode> onUnmapKeycode;
  public Action<KeyInfo> onMapKey;

  void Start() {
    this.UpdateKey();
  }

  private void UpdateKey() {
    if (this.keyText != null) {
      this.keyText.text = this.key.Str();
    }
  }

  public KeyCategory keycat { get; set; }

  private KeyCode m_keycode1;
  private KeyCode m_keycode2;
  private KeyCode m_keycode3;

  public KeyCode keycode1 {
    get { return m_keycode1; }
    set {
      m_keycode1 = value;
      this.keycodeText1.text = value.Str();
      this.keycodeText1.color = Color.black;
      this.keycodeButton1.gameObject.SetActive(value != KeyCode.None);
    }
  }

  public KeyCode keycode2 {
    get { return m_keycode2; }
    set {
      m_keycode2 = value;
      this.keycodeText2.text = value.Str();
      this.keycodeText2.color = Color.black;
      this.keycodeButton2.gameObject.SetActive(value != KeyCode.None);
    }
  }

  public KeyCode keycode3 {
    get { return m_keycode3; }
    set {
      m_keycode3 = value;
      this.keycodeText3.text = value.Str();
      this.keycodeText3.color = Color.black;
      this.keycodeButton3.gameObject.SetActive(value != KeyCode.None);
      this.addMappingButtonParent.SetActive(value == KeyCode.None);
    }
  }

  /// <summary>
  /// Shifts later slots down so codes stay packed: removing slot one's code from A,B,C leaves
  /// B,C,None. A code found in no slot still clears slot three.
  /// </summary>
  public void RemoveKeycode(KeyCode keycode) {
    if (keycode == m_keycode1) {
      this.keycode1 = m_keycode2;
      this.keycode2 = m_keycode3;
      this.keycode3 = KeyCode.None;
    } else if (keycode == m_keycode2) {
      this.keycode2 = m_keycode3;
      this.keycode3 = KeyCode.None;
    } else {
      this.keycode3 = KeyCode.None;
    }
  }

  /// <summary>
  /// Index 2 picks slot three, 1 picks slot two, and any other value picks slot one.
  /// </summary>
  public void Unmap(int iKeycode) {
    KeyCode keycode =
      (iKeycode == 2) ? m_keycode3 :
      (iKeycode == 1) ? m_keycode2 :
      m_keycode1;
    if (this.onUnmapKeycode != null) {
      this.onUnmapKeycode(this, keycode);
    }
  }

  public KeyCode Keycode(int iKeycode) {
    return
      (iKeycode == 2) ? m_keycode3 :
      (iKeycode == 1) ? m_keycode2 :
      m_keycode1;
  }

  /// <summary>
  /// The red mark lasts only until the next assignment to that slot, which sets the color back to
  /// black.
  /// </summary>
  public void FlagConflict(int iKeycode) {
    Text textKeycode =
      (iKeycode == 2) ? this.keycodeText3 :
      (iKeycode == 1) ? this.keycodeText2 :
      this.keycodeText1;
    textKeycode.color = Color.red;
  }

  public void Map() {
    if (this.onMapKey != null) {
      this.onMapKey(this);
    }
  }
}
