/*
 * Computes a decaying, oscillating camera offset along one direction for a set time on the world
 * clock. Shake picks the direction and timing, and DposUpdateShake is polled each frame, returning
 * zero once the shake ends. Each constructed instance replaces the static instance.
 */
using UnityEngine;

public class CameraShake
{
    public static CameraShake instance { get; private set; }

    public CameraShake()
    {
        instance = this;
    }

    public const float defaultShakeScale = 20.0f;
    public const float defaultShakeDuration = 0.5f;
    public const float defaultShakeFrequency = 8.0f;

    Vector2 m_vecShake;
    double m_tEndShake;
    float m_gScaleShakePerS;

    public void Shake(float gScale, float dT, ShakeStyle shakes)
    {
        // Durations under 0.03 s are ignored, leaving any running shake untouched.
        if (dT < 0.03f)
            return;

        switch (shakes)
        {
        case ShakeStyle.Anywhere:
            {
                float dir = UnityEngine.Random.Range(-Mathf.PI, Mathf.PI);
                m_vecShake = new Vector2(Mathf.Cos(dir), Mathf.Sin(dir));
                break;
            }
        case ShakeStyle.Horizontal:
            {
                m_vecShake = Vector2.right;
                break;
            }
        case ShakeStyle.Vertical:
            {
                m_vecShake = Vector2.up;
                break;
            }
        }
        // Stored per second so the amplitude falls linearly to zero at the end. For example,
        // gScale 20 over 0.5 s gives 40, so 0.25 s before the end the peak is 10.
        m_gScaleShakePerS = gScale / dT;
        m_tEndShake = ClockState.T(ClockState.Clock.World) + dT;
    }

    public Vector3 DposUpdateShake()
    {
        double tNow = ClockState.T(ClockState.Clock.World);
        if (tNow < m_tEndShake)
        {
            float sToEnd = (float)(m_tEndShake - tNow);
            float gScaleAtTime = m_gScaleShakePerS * sToEnd;
            // Phase counts down to the end time at 8 cycles per second, so the offset is exactly
            // zero when the shake ends.
            float sToEndPi = sToEnd * defaultShakeFrequency * Mathf.PI * 2.0f;
            return m_vecShake * gScaleAtTime * Mathf.Sin(sToEndPi);
        }
        return Vector3.zero;
    }
}
