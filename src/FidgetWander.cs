/*
 * Fires the "fidget" trigger once, after a random delay between minIdleTime and maxIdleTime on the
 * world clock, counted from entering the animator state.
 */
using UnityEngine;




public class FidgetWander : StateMachineBehaviour 
{
	public float minIdleTime = 5f;
	public float maxIdleTime = 10f;


	private double m_tFidgetNext;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		m_tFidgetNext = ClockState.T(ClockState.Clock.World) + Random.Range(minIdleTime, maxIdleTime);
	}


	public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (m_tFidgetNext >= 0 && ClockState.T(ClockState.Clock.World) >= m_tFidgetNext)
		{
			// Setting -1 disarms the timer until the state is entered again.
			m_tFidgetNext = -1;
			animator.SetTrigger("fidget");
			animator.SetInteger("__randomness", Random.Range(0,100));
		}
	}
}
