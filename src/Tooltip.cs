/*
 * Shows one on-screen tooltip through static calls that forward to the instance registered in
 * Awake; each call does nothing when there is no instance. SetTipAt resolves a key into text,
 * shows it, and positions it at rectLimits with the side chosen against the root canvas midline,
 * clamped to the parent's bounds. The stored key and rect let callers hide or update the tip only
 * while it is still theirs.
 */
using UnityEngine;
using UnityEngine.UI;

public class Tooltip : MonoBehaviour {
  public static Tooltip instance { get; private set; }

  public Text tipText;
  public RectTransform tipRect;

  /// <summary>
  /// Key and owner rect of the shown tip, reset by Hide.
  /// </summary>
  string m_str = null;
  Rect m_rectLimits = Rect.zero;

  public static void ShowTip(string strText, Rect rectLimits) {
    if (instance == null) return;
    instance.SetTipAt(strText, rectLimits);
  }

  public static void HideTip(string strText, Rect rectLimits) {
    if (instance == null) return;
    instance.ClearTip(strText, rectLimits);
  }

  public static void UpdateTip(string strText, Rect rectLimits) {
    if (instance == null) return;
    instance.UpdateTipInternal(strText, rectLimits);
  }

  /// <summary>
  /// The key prefix picks the source: "ench:fire" reads the lines of bucket "ench_fire" joined by
  /// newlines, and "literal:" returns the rest with links stripped. Other prefixes and missing
  /// buckets give null, which makes SetTipAt hide the tip.
  /// </summary>
  public static string StrResolveTooltip(string strKey) {
    if (strKey.StartsWith("ench:")) {
      var strKeyEnchant = strKey.Substring(5);
      var bkt = ModelManager.GetBucket("ench_" + strKeyEnchant);
      if (bkt != null) return string.Join("\n", bkt.lines.ToArray());
    } else if (strKey.StartsWith("literal:")) {
      return WolText.StrStripLinks(strKey.Substring(8));
    }
    return null;
  }

  void Awake() {
    instance = this;

    Hide();
  }

  void OnDestroy() {
    instance = null;
  }

  void Hide() {
    gameObject.SetActive(false);
    m_str = null;
    m_rectLimits = Rect.zero;
  }

  void Show() {
    gameObject.SetActive(true);
  }

  void SetTipAt(string str, Rect rectLimits) {
    if (string.IsNullOrEmpty(str)) {
      Hide();
      return;
    }

    // An inactive tooltip forces both the text and the position to refresh.
    var fOwnedByProxy = gameObject.activeSelf;
    var fTextChanged = !fOwnedByProxy || str != m_str;
    var fOwnerChanged = !fOwnedByProxy || rectLimits != m_rectLimits;
    if (!fTextChanged && !fOwnerChanged) return;

    if (fTextChanged) {
      var strText = StrResolveTooltip(str);
      if (string.IsNullOrEmpty(strText)) {
        Hide();
        return;
      }

      tipText.text = strText;
    }

    Show();
    m_str = str;
    m_rectLimits = rectLimits;

    if (fOwnerChanged) {
      // after changing text, we have to regenerate the canvas 
      //  so the tooltip size is correct
      Canvas.ForceUpdateCanvases();
      var rectParent = (transform as RectTransform);
      var rectUI = rectParent.rect;
      var pivotNew = tipRect.pivot;

      Vector2 posUIored;
      var worldUI = rectParent.root as RectTransform;
      // A rect centered below the root canvas midline gets the tip's bottom edge at its top edge;
      // otherwise the tip's top edge sits at the rect's bottom edge.
      var yUI = worldUI.TransformPoint(worldUI.rect.center).y;
      var fGoDown = rectLimits.center.y < yUI;
      if (fGoDown) {
        // go down
        posUIored = new Vector2(rectLimits.min.x, rectLimits.max.y);
        pivotNew.y = 0.0f;
      } else {
        // go up
        posUIored = rectLimits.min;
        pivotNew.y = 1.0f;
      }
      var rectTip = tipRect.rect;
      // Shifts the tip right by half its width. The Max and Min clamps then keep it inside the
      // parent rect, inset by half the width horizontally and by the tip's height on the side it
      // extends toward.
      var vecExt = new Vector2(rectTip.size.x * 0.5f, 0.0f);
      posUIored = rectParent.InverseTransformPoint(posUIored);
      posUIored += vecExt;
      vecExt.y = fGoDown ? 0.0f : rectTip.height;
      posUIored = Vector2.Max(rectUI.min + vecExt, posUIored);
      vecExt.y = fGoDown ? rectTip.height : 0.0f;
      posUIored = Vector2.Min(rectUI.max - vecExt, posUIored);

      tipRect.pivot = pivotNew;
      tipRect.localPosition = posUIored;
      m_rectLimits = rectLimits;
    }
  }

  /// <summary>
  /// Hides when either the rect or the text matches the current tip.
  /// </summary>
  void ClearTip(string strText, Rect rectLimits) {
    if (m_rectLimits == rectLimits || m_str == strText) {
      Hide();
    }
  }

  /// <summary>
  /// Only the caller holding the current rect can change the text.
  /// </summary>
  void UpdateTipInternal(string strText, Rect rectLimits) {
    if (m_rectLimits == rectLimits) {
      SetTipAt(strText, rectLimits);
    }
  }
}
