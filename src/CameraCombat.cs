using UnityEngine;

/// <summary>
/// Shakes the camera around the position it had at Start, so other scripts moving this transform
/// are overridden.
/// </summary>
public class CameraCombat : MonoBehaviour
{
    Vector3 m_posBase;
    CameraShake m_camshake = new CameraShake();

	// Use this for initialization
	void Start ()
    {
        m_posBase = transform.position;
	}
	
    void LateUpdate()
    {
        // Apply updates on lat for any other tracking
        if (ClockState.Dt(ClockState.Clock.World) <= 0.0f)
            return;
        // Runs in LateUpdate so it comes after the Update movers; it is skipped while world time
        // does not advance.
        transform.position = m_posBase + m_camshake.DposUpdateShake();
    }
}
