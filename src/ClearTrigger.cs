using UnityEngine;

/// <summary>
/// Clears the trigger as soon as the state is entered, so a trigger set again while this state
/// plays cannot fire it a second time.
/// </summary>
public class ClearTrigger : StateMachineBehaviour
{
    public string triggerName;

 	// OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
	override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
		if(!string.IsNullOrEmpty(triggerName))
			animator.ResetTrigger(triggerName);
	}
}
