/*
 * Clears the named animator trigger on entering this state, so a leftover trigger cannot fire a
 * later transition.
 */
using UnityEngine;

public class ClearTrigger : StateMachineBehaviour
{
	public string triggerName;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (!string.IsNullOrEmpty(triggerName))
			animator.ResetTrigger(triggerName);
	}
}
