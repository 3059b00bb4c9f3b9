/*
 * Scales a fill transform's width by an actor's hp over maxhp, and hides itself for actors without
 * animate or without a positive maxhp.
 */
using UnityEngine;
using UnityEngine.UI;

public class HPBar : MonoBehaviour
{
  public Transform fillTransform;

  public MActor actor
  {
    get
    {
      return m_actor;
    }

    set
    {
      m_actor = value;
      if (m_actor != null && m_actor.GetBool("animate") && m_actor.GetInt("maxhp") > 0)
      {
        gameObject.SetActive(true);
      }
      else
      {
        gameObject.SetActive(false);
      }
    }
  }

  void Awake()
  {
    m_vecScaleFull = fillTransform.localScale;
  }

  void Update()
  {
    if (actor != null)
    {
      // Clamped to 1 so that a zero maxhp cannot divide by zero.
      int hpMax = Mathf.Max(1, actor.GetInt("maxhp"));
      float uActual = actor.GetInt("hp") / (float)hpMax;

      // With 0.8 last frame and 0.5 now, this frame shows 0.8 and the next frame 0.5.
      float u = (uActual < m_uActualPrev) ? m_uActualPrev : uActual; // Chase down when decreasing
      m_uActualPrev = uActual;

      Vector3 scale = m_vecScaleFull;
      scale.x *= Mathf.Max(0f, u);
      fillTransform.localScale = scale;
    }
  }

  MActor m_actor;
  
  Vector3 m_vecScaleFull;
  float m_uActualPrev;
}
