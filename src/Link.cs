/*
 * An invisible UI graphic that serves as a hover zone for a tooltip keyed by href. It draws no
 * mesh but still receives pointer events, showing the tip on enter and hiding it on exit or
 * disable. A single static field tracks the one link that may be forced to show its tip regardless
 * of the pointer.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class Link : Graphic, IPointerEnterHandler, IPointerExitHandler {
  private static Link s_linkForced;

  public string href;
  public bool notOnMobile;

  public override void SetMaterialDirty() { }
  public override void SetVerticesDirty() { }

  protected override void OnPopulateMesh(VertexHelper vh) {
    vh.Clear();
  }

  protected override void OnDisable() {
    this.HideTip();
    base.OnDisable();
  }

  private bool m_fRectDirty;
  private Rect m_rect;

  /// <summary>
  /// Only stores the rect. LateUpdate later sizes the transform to it and centers it on the rect's
  /// center in local space.
  /// </summary>
  public void UpdateRect(Rect rect) {
    m_fRectDirty = true;
    m_rect = rect;
  }

  public void Force() {
    if (s_linkForced == this) {
      return;
    }
    UnforceTooltip();
    s_linkForced = this;
    Tooltip.ShowTip(this.href, this.rectCur);
  }

  public void Unforce() {
    if (s_linkForced != this) {
      return;
    }
    UnforceTooltip();
  }

  public static void UnforceTooltip() {
    if (s_linkForced == null) {
      return;
    }
    s_linkForced.HideTip();
    s_linkForced = null;
  }

  private void LateUpdate() {
    if (m_fRectDirty) {
      m_fRectDirty = false;
      RectTransform trns = this.transform as RectTransform;
      trns.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_rect.size.x);
      trns.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, m_rect.size.y);
      trns.localPosition = m_rect.center;
    }
  }

  /// <summary>
  /// The transform's rect with both center and size converted to world space, which is what every
  /// tooltip call here receives.
  /// </summary>
  private Rect rectCur {
    get {
      var trns = this.transform as RectTransform;
      var rectOwn = trns.rect;
      rectOwn.center = this.transform.TransformPoint(rectOwn.center);
      rectOwn.size = this.transform.TransformVector(rectOwn.size);
      return rectOwn;
    }
  }

  public void OnPointerEnter(PointerEventData ped) {
    Tooltip.ShowTip(this.href, this.rectCur);
  }

  public void OnPointerExit(PointerEventData ped) {
    this.HideTip();
  }

  private void HideTip() {
    Tooltip.HideTip(this.href, this.rectCur);
  }

  public void Reapply() {
    Tooltip.UpdateTip(this.href, this.rectCur);
  }
}
