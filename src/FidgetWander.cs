/*
 * On each entry to its animator state, waits a random world-clock delay between minIdleTime and
 * maxIdleTime, then fires the fidget trigger once with a random __randomness value.
 */
using UnityEngine;

public class FidgetWander : StateMachineBehaviour 
{
	public float	minIdleTime = 5f;
	public float	maxIdleTime = 10f;

	double			m_tFidgetNext;

	public override void	OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		m_tFidgetNext = ClockState.T(ClockState.Clock.World) + Random.Range(minIdleTime, maxIdleTime);
	}

	public override void	OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (m_tFidgetNext < 0) return;

		if (ClockState.T(ClockState.Clock.World) >= m_tFidgetNext)
		{
			// -1 marks the fidget as spent until the state is entered again.
			m_tFidgetNext = -1;
			animator.SetTrigger("fidget");
			animator.SetInteger("__randomness", Random.Range(0, 100));
		}
	}
}
