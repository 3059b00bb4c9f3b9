/*
 * Forwards each exit from an animator state to the subscribed callback, passing the exited state's
 * short name hash.
 */
using UnityEngine;

public class AnimControllerNotifier : StateMachineBehaviour
{
	public HandleExitState handleExitState;

	public delegate void HandleExitState(int hvName);

	override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (handleExitState != null)
			handleExitState(stateInfo.shortNameHash);
	}
}
