/*
 * Keeps a UI element beside a world object, working in LateUpdate after objects have moved. An
 * anchor point is chosen on the target's bounds according to alignment and pushed outward by
 * screenOffsetAwayFromTarget. The point is projected through the world camera into the parent's
 * local space and blended with the previous position by smoothing.
 */
using UnityEngine;

public class TrackWorldTransform : MonoBehaviour {
  public Transform targetTransform;
  public Vector2 screenOffset;
  public TextAnchor alignment = TextAnchor.MiddleLeft;
  public float screenOffsetAwayFromTarget = 27.0f;
  /// <summary>
  /// Lerp weight toward the old position: 0 snaps to the target, and 1 never moves.
  /// </summary>
  public float smoothing;

  void LateUpdate() {
    UpdatePosition();
  }

  public void UpdatePosition() {
    if (targetTransform == null) return;
    var posTarget = targetTransform.position;
    Bounds boundsT;
    var fNoRenderer = false;

    // Renderer bounds are in world space, but Shootable localBounds are local, so fNoRenderer
    // marks points that are transformed by the target later. With neither component, the anchor is
    // the target's own origin.
    var renderer = targetTransform.GetComponent<Renderer>();
    if (renderer != null) {
        boundsT = renderer.bounds;
    } else {
      var shootable = targetTransform.GetComponent<Shootable>();
      if (shootable != null) {
        boundsT = shootable.localBounds;
        fNoRenderer = true;
      } else {
        boundsT = new Bounds(Vector3.zero, Vector3.zero);
        posTarget = Vector3.zero;
        fNoRenderer = true;
      }
    }

    var vecOffAway = Vector2.zero;
    // Zero-size bounds skip alignment and any outward offset. For example, UpperCenter uses center
    // x and max y with an offset of (0, 27) by default.
    if (boundsT.size != Vector3.zero) {
      switch (alignment) {
        case TextAnchor.LowerLeft:
        case TextAnchor.MiddleLeft:
        case TextAnchor.UpperLeft:
          posTarget.x = boundsT.min.x;
          vecOffAway.x = -screenOffsetAwayFromTarget;
          break;
        case TextAnchor.LowerCenter:
        case TextAnchor.MiddleCenter:
        case TextAnchor.UpperCenter:
          posTarget.x = boundsT.center.x;
          break;
        case TextAnchor.LowerRight:
        case TextAnchor.MiddleRight:
        case TextAnchor.UpperRight:
          posTarget.x = boundsT.max.x;
          vecOffAway.x = screenOffsetAwayFromTarget;
          break;
      }

      switch (alignment) {
        case TextAnchor.UpperLeft:
        case TextAnchor.UpperCenter:
        case TextAnchor.UpperRight:
          posTarget.y = boundsT.max.y;
          vecOffAway.y = screenOffsetAwayFromTarget;
          break;
        case TextAnchor.MiddleLeft:
        case TextAnchor.MiddleCenter:
        case TextAnchor.MiddleRight:
          posTarget.y = boundsT.center.y;
          break;
        case TextAnchor.LowerLeft:
        case TextAnchor.LowerCenter:
        case TextAnchor.LowerRight:
          posTarget.y = boundsT.min.y;
          vecOffAway.y = -screenOffsetAwayFromTarget;
          break;
      }
    }

    // Local points get z zeroed before being moved into world space.
    if (fNoRenderer) {
      posTarget.z = 0.0f;
      posTarget = targetTransform.TransformPoint(posTarget);
    }

    var uiPosition = (Vector3)RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, posTarget);
    var posAnchorLocal = transform.parent.InverseTransformPoint(uiPosition);
    var posAnchorLocalOld = transform.localPosition;
    var posAnchorNew = posAnchorLocal + (Vector3)(screenOffset + vecOffAway);

    transform.localPosition = Vector3.Lerp(posAnchorNew, posAnchorLocalOld, smoothing);
  }
}
