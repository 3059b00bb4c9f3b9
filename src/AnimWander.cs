/*
 * On entering the state machine, sets __randomness to a random 1–100 (integer Random.Range
 * excludes 101), at most once per minimumRerollTime seconds of World clock.
 */
using UnityEngine;

public class AnimWander : StateMachineBehaviour
{
    [Range(0, 1000f)]
    public float minimumRerollTime;

    private double lastRerollTime;

    public override void OnStateMachineEnter(Animator animator, int stateMachinePathHash)
    {
        double t = ClockState.T(ClockState.Clock.World);
        if ((t - lastRerollTime) >= minimumRerollTime)
        {
            lastRerollTime = t;
            int p = Random.Range(1, 101);
            animator.SetInteger("__randomness", p);
        }
    }
}
