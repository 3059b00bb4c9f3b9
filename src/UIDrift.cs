/*
 * Sways an element around its starting local position on a separate sine wave per axis, with
 * amplitude maxDrift, period driftPeriod in seconds and phaseShift measured in cycles.
 */
using UnityEngine;

public class UIDrift : MonoBehaviour {
  public float maxDrift = 10.0f;
  public Vector2 driftPeriod = Vector2.one;
  public Vector2 phaseShift = Vector3.zero;

  Vector3 m_posBase;

  void Start() {
    m_posBase = transform.localPosition;
  }

  void Update() {
    var t = Time.time;

    var posNew = m_posBase;
    // With period 2 and phase 0, x reaches base plus maxDrift at t = 0.5.
    posNew.x += Mathf.Sin(2f * Mathf.PI * (phaseShift.x + t / driftPeriod.x)) * maxDrift;
    posNew.y += Mathf.Sin(2f * Mathf.PI * (phaseShift.y + t / driftPeriod.y)) * maxDrift;
    transform.localPosition = posNew;
  }
}
