/*
 * Pops up text at a world point that bounces a few times, holds, then fades out over its lifetime,
 * with a shadow copy stripped of color tags. Trigger parents it to the UI and starts the motion;
 * LateUpdate advances the bounce on the world clock and reprojects the point to the screen each
 * frame. Texts that share a non-negative group number are stacked upward by one text height per
 * live member.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class PopText : MonoBehaviour
{
  public float bounceTime = 0.25f; // Length of bounce sequence
  public float bounceHeight = 30; // Beginning height of bounce
  public float bounceDecay = 0.5f;  // Bounce height multiplier decay
  public int bounceCount = 2;       // Number of bounces before display hold
  public float lifeTime = 1;      // Pop up lifetime

  public Text foreground;
  public Text shadow;

  private int m_nGroup = -1;
  private Vector3 m_posTrigger;
  private float m_dYIndex;
  private double m_tTrigger;
  float m_dVy;
  float m_vY;
  float m_dY;
  int m_cBounce;

  static Regex RE_RICHTEXT_COLOR = new Regex(@"<\s*color[^>]*>([^<]*)</\s*color\s*>");

  static Dictionary<int, List<PopText>> s_mpNgroupAryPoptext = new Dictionary<int, List<PopText>>();

  /// <summary>
  /// Tag pairs only match when their content has no '&lt;', so nested tags are removed from the
  /// inside out and the loop repeats until none match; '&lt;color=red&gt;12&lt;/color&gt;' becomes
  /// '12'.
  /// </summary>
  public static string StrStripRichText(string strIn)
  {
    string strOut = strIn;
    for (; ;)
    {
      Match match = RE_RICHTEXT_COLOR.Match(strOut);
      if (match == null || match.Length == 0)
      {
        break;
      }

      strOut = strOut.Substring(0, match.Index) + strOut.Substring(match.Groups[1].Index, match.Groups[1].Length) + strOut.Substring(match.Index + match.Length);
    }

    return strOut;
  }

  public string text
  {
    get
    {
      return foreground.text;
    }

    set
    {
      foreground.text = value;

      shadow.text = StrStripRichText(value);
    }
  }

  static void RememberPoptext(int nGroup, PopText poptext)
  {
    if (nGroup < 0)
    {
      return;
    }

    List<PopText> aryPoptext = null;
    if (!s_mpNgroupAryPoptext.TryGetValue(nGroup, out aryPoptext))
    {
      aryPoptext = new List<PopText>();
      s_mpNgroupAryPoptext[nGroup] = aryPoptext;
    }

    aryPoptext.Add(poptext);
  }

  static void ForgetPoptext(int nGroup, PopText poptext)
  {
    List<PopText> aryPoptext;
    if (!s_mpNgroupAryPoptext.TryGetValue(nGroup, out aryPoptext))
    {
      return;
    }

    aryPoptext.Remove(poptext);
  }

  /// <summary>
  /// Prunes destroyed or inactive members before counting, so the stack counts only live texts.
  /// </summary>
  static int CPoptextCur(int nGroup)
  {
    List<PopText> aryPoptext;
    if (!s_mpNgroupAryPoptext.TryGetValue(nGroup, out aryPoptext))
    {
      return 0;
    }

    for (int i = aryPoptext.Count - 1; i >= 0; i--)
    {
      if (aryPoptext[i] == null || !aryPoptext[i].isActiveAndEnabled)
      {
        aryPoptext.RemoveAt(i);
      }
    }

    return aryPoptext.Count;
  }

  public void Trigger(Vector3 posWorld, string str, int nGroup)
  {
    transform.SetParent(UI.instance.transform, false);

    m_tTrigger = ClockState.T(ClockState.Clock.World);
    m_posTrigger = posWorld;
    int cCurGroup = CPoptextCur(nGroup);
    m_dYIndex = cCurGroup * foreground.rectTransform.rect.height;
    this.text = str;
    // m_dVy acts as gravity, set so the first arc lasts bounceTime: with 0.25 and 30, gravity is
    // 1920 and launch speed 240, landing after 2*240/1920 = 0.25 seconds.
    m_dVy = bounceHeight / (bounceTime * bounceTime * .25f);
    m_vY = bounceTime * 0.5f * m_dVy;
    m_dY = 0;
    m_cBounce = 0;

    m_nGroup = nGroup;
    RememberPoptext(nGroup, this);
  }

  void LateUpdate()
  {
    float age = (float)(ClockState.T(ClockState.Clock.World) - m_tTrigger);
    if (age >= lifeTime)
    {
      ForgetPoptext(m_nGroup, this);
      Destroy(gameObject);
      return;
    }

    float u = age / lifeTime;
    // Stays opaque for the first 80% of the lifetime, then falls linearly to 0; at 90% alpha is
    // 1-0.1*5 = 0.5.
    float alpha = Mathf.Min(1f, 1f - (u - .8f) * (1.0f / (1.0f - .8f)));

    Color col = foreground.color;
    col.a = alpha;
    foreground.color = col;
    col = shadow.color;
    col.a = alpha;
    shadow.color = col;

    // Y offset
    if (m_cBounce < bounceCount)
    {
      float dt = ClockState.Dt(ClockState.Clock.World);
      m_vY -= m_dVy * dt;
      float dY = m_vY * dt;
      m_dY += dY;
      if (m_dY < 0)
      {
        // Bounce
        m_cBounce++;
        // On the last bounce the motion stops at rest; otherwise the overshoot below zero and the
        // velocity are reflected and scaled by bounceDecay.
        if (m_cBounce == bounceCount)
        {
          m_dY = 0;
          m_vY = 0;
          m_dVy = 0;
        }
        else
        {
          m_dY = -m_dY * bounceDecay;
          m_vY = -m_vY * bounceDecay;
        }
      }
    }

    Vector3 pos = RectTransformUtility.WorldToScreenPoint(UpRender.worldCamera, m_posTrigger);
    pos.y += m_dY + m_dYIndex;
    transform.position = pos;
  }
}
