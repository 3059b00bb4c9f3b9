/*
 * Shows a status effect's icon and a number, updating them only when the effect name changes
 * (ignoring case) or the value changes.
 */
using UnityEngine;

public class StatusIndicator : MonoBehaviour
{
  public SpriteRenderer iconRenderer;
  public TextMesh valueText;

  public string statusEffect
  {
    get
    {
      return m_strEffect;
    }

    set
    {
      if (string.Compare(m_strEffect, value, true) == 0)
      {
        return;
      }

      m_strEffect = value;

      var effect = StatusEffects.GetInfo(m_strEffect);
      if (effect != null)
      {
        // An unknown effect keeps the old icon but still stores the new name.
        iconRenderer.sprite = SpriteLoader.SpriteParticleForName(effect.spriteName);
      }
    }
  }

  public int statusValue
  {
    get
    {
      return m_nValue;
    }

    set
    {
      if (m_nValue == value)
      {
        return;
      }

      m_nValue = value;
      if (valueText != null)
      {
        valueText.text = m_nValue.ToString();
      }
    }
  }

  private string m_strEffect;
  private int m_nValue;
}
