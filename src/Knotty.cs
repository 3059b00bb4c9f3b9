/*
 * Gives an image a random sprite from its own list, or from the UI's dialog corners when that list
 * is empty, turned by a random multiple of 90 degrees.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode, RequireComponent(typeof(Image))]
public class Knotty : MonoBehaviour {
  public Sprite[] sprites;

  private void Start() {
    Sprite[] sprites = this.sprites;
    if (sprites == null || sprites.Length == 0) {
      if (UI.instance != null) {
        sprites = UI.instance.dialogCorners;
      }
      if (sprites == null || sprites.Length == 0) {
        return;
      }
    }

    Image image = this.GetComponent<Image>();
    Sprite sprite = sprites[UnityEngine.Random.Range(0, sprites.Length)];
    // Integer Random.Range excludes the upper bound, so the angle is 0, 90, 180 or 270.
    float angle = UnityEngine.Random.Range(0, 4) * 90;

    RectTransform trns = this.transform as RectTransform;
    var cs = this.GetComponentInParent<CanvasScaler>();
    // Sizes the image to the sprite's pixel size scaled by the canvas's reference pixels per unit,
    // or by 1 with no CanvasScaler.
    trns.sizeDelta = sprite.rect.size * ((cs == null) ? 1 : cs.referencePixelsPerUnit) / sprite.pixelsPerUnit;
    trns.localEulerAngles = new Vector3(0f, 0f, angle);
    image.sprite = sprite;
  }
}
