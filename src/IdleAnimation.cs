using UnityEngine;

public class IdleAnimation : StateMachineBehaviour 
{
	/// <summary>
	/// Each state entry adds to is_idle at most once, so an early pop in OnStateUpdate and the
	/// later OnStateExit do not both decrement.
	/// </summary>
	bool m_fPushed;
	

	private void Push(Animator ator)
	{
		if (m_fPushed)
			return;
		
		m_fPushed = true;

		int cIdle = ator.GetInteger("is_idle");
		cIdle++;
		ator.SetInteger("is_idle", cIdle);
	}

	private void Pop(Animator ator)
	{
		if (!m_fPushed)
			return;

		m_fPushed = false;

		int cIdle = ator.GetInteger("is_idle");
		cIdle--;
		// The count is clamped so that stray pops never drive is_idle below zero.
		if (cIdle < 0) cIdle = 0;
		ator.SetInteger("is_idle", cIdle);
	}

	override public void OnStateEnter(Animator ator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		Push(ator);
	}

	/// <summary>
	/// onstateupdate is called when the behaviour's state updates.
	///
	/// If there's a transition happening, we're probably leaving this state..in that case, we should pop
	/// the idleness. 
	///
	/// We'll still want to track the idleness bool on the new animator state.
	/// </summary>
	/// <param name="ator">Ator.</param>
	/// <param name="stateInfo">State info.</param>
	/// <param name="layerIndex">Layer index.</param>
	override public void OnStateUpdate(Animator ator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		if (!m_fPushed)
			return;

		// If the state transitions into itself, it stays idle and the count is kept.
		if (ator.IsInTransition(layerIndex) == false)
			return;
			
		if (ator.GetNextAnimatorStateInfo(layerIndex).fullPathHash == stateInfo.fullPathHash)
			return;

		// Popping at the start of a transition lets the next state's push land before this state's
		// exit, so the count does not dip to zero between them.
		Pop(ator);
	}
	

	override public void OnStateExit(Animator ator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		Pop(ator);
	}
}
