/*
 * Destroys its GameObject once the referenced particle system is missing or stopped, or 30 seconds
 * of World-clock time after Start at the latest, checking every frame.
 */
using UnityEngine;

public class DestroyParticleSystemWhenEnded : MonoBehaviour 
{
	public ParticleSystem particleSystemToDestroy;

	private const float MAX_LINGER_TIME = 30f;
	private double m_tRemove;

	void Start () 
	{
		m_tRemove = ClockState.T(ClockState.Clock.World) + MAX_LINGER_TIME;
	}
	
	void Update () 
	{
		// destruct if system stopped or we've lingered too long
		if (particleSystemToDestroy == null || 
			particleSystemToDestroy.isStopped ||
			ClockState.T(ClockState.Clock.World) >= m_tRemove)
		{
			Destroy(gameObject);
		}
	}
}
