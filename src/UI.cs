/*
 * Registers the UI root as a static instance, also in edit mode, and exposes its parents for
 * speech bubbles, world trays and dialogs. On Awake it hands the enclosing Canvas to UpRender.
 */
using UnityEngine;

[ExecuteInEditMode]
public class UI : MonoBehaviour {
  public Sprite[] dialogCorners;

  public Transform speechBubble;
  public Transform worldTray;
  public Transform dialog;

  /// <summary>
  /// These dereference instance, so they need a UI that has already run Awake.
  /// </summary>
  public static Transform uiParent { get { return instance.transform; } }
  public static Transform speechBubbleParent { get { return instance.speechBubble; } }
  public static Transform worldTrayParent { get { return instance.worldTray; } }
  public static Transform dialogParent { get { return instance.dialog; } }

  public static UI instance { get; private set; }

  void Awake() {
    instance = this;
    UpRender.SetupCanvas(GetComponentInParent<Canvas>());
  }

  void OnDestroy() {
    // Clears only if this is still the registered instance, so a newer one stays set.
    if (instance == this) {
      instance = null;
    }
  }
}
