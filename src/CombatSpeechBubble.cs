/*
 * Shows a text bubble on the UI that follows a world transform and destroys itself once timeout
 * seconds of world clock have passed since Trigger. Each frame the tracked point is projected into
 * the bubble parent's space, and the bubble mirrors itself to whichever side the point is on, with
 * slack so it does not flicker at the middle. A static list of live bubbles lets DestroyAll remove
 * them together.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CombatSpeechBubble : MonoBehaviour
{
  public float timeout = 5;
  public Transform textParent;
  public Text textPrefab;
  public Transform background;
  public int sideSwitchSlack = 20;

  public static void DestroyAll()
  {
    // Destroy is deferred, so the Remove in OnDestroy runs later; Clear empties the list now.
    for (int ispeechbub = s_arySpeechbub.Count - 1; ispeechbub >= 0; ispeechbub--)
      Destroy(s_arySpeechbub[ispeechbub].gameObject);

    s_arySpeechbub.Clear();
  }

  void Awake()
  {
    s_arySpeechbub.Add(this);
  }

  void OnDestroy()
  {
    s_arySpeechbub.Remove(this);
  }

  public void ClearText()
  {
    // Each child is unparented before the deferred Destroy so that childCount drops right away;
    // without that this loop would not end.
    while (textParent.childCount > 0)
    {
      var xfm = textParent.GetChild(0);
      xfm.SetParent(null, false);
      Destroy(xfm.gameObject);
    }
  }

  public void AddText(string strText)
  {
    Text text = Instantiate(textPrefab);
    text.text = strText;
    text.transform.SetParent(textParent);
  }

  public void Trigger(Transform xfmWorld, string str)
  {
    Trigger(xfmWorld, str, Vector3.zero);
  }

  public void Trigger(Transform xfmWorld, string str, Vector3 dPosWorld)
  {
    AddText(str);

    m_dPosWorld = dPosWorld;
    // The prefab's local position becomes the offset from the tracked point; SetParent with false
    // keeps it unchanged.
    m_dPos = transform.localPosition;
    transform.SetParent(UI.speechBubbleParent, false);

    m_xfmTrack = xfmWorld;
    m_tTrigger = ClockState.T(ClockState.Clock.World);
    UpdatePosition(true);
  }

  void LateUpdate()
  {
    if (ClockState.T(ClockState.Clock.World) > m_tTrigger + timeout)
    {
      Destroy(gameObject);
      return;
    }

    UpdatePosition(false);
  }

  void UpdatePosition(bool fFirstTime)
  {
    if (m_xfmTrack == null)
    {
      return;
    }

    Vector3 posWorld = m_xfmTrack.position + m_dPosWorld;
    Vector3 posScreen = RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, posWorld);
    RectTransform rtxfm = transform as RectTransform;
    Vector3 posLocal = rtxfm.parent.InverseTransformPoint(posScreen);

    // With slack 20, a right-side bubble stays right until x falls below -20, and a left-side one
    // turns right at 20 or more; the first call splits at 0.
    float dThreshold = fFirstTime ? 0 : m_fRightSide ? -sideSwitchSlack : sideSwitchSlack;
    if (posLocal.x < dThreshold)
      SetSide(false);
    else
      SetSide(true);

    rtxfm.localPosition = posLocal + m_dPos;
    rtxfm.ForceUpdateRectTransforms();
  }

  void SetSide(bool fRight)
  {
    if (m_fRightSide == fRight)
      return;

    m_fRightSide = fRight;

    m_dPos.x = -m_dPos.x;

    var valg = GetComponent<VerticalLayoutGroup>();
    int xPad = valg.padding.left;
    valg.padding.left = valg.padding.right;
    valg.padding.right = xPad;

    Vector3 scale = background.localScale;
    scale.x = -scale.x;
    background.localScale = scale;

    RectTransform rtxf = transform as RectTransform;
    Vector2 pivot;
    pivot.x = m_fRightSide ? 1f : 0f;
    pivot.y = rtxf.pivot.y;
    rtxf.pivot = pivot;
  }

  private static List<CombatSpeechBubble> s_arySpeechbub = new List<CombatSpeechBubble>();

  double m_tTrigger;

  Transform m_xfmTrack;
  Vector3 m_dPosWorld;
  Vector3 m_dPos;
  bool m_fRightSide;
}
