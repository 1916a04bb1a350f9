using UnityEngine;

/// <summary>
/// Write to an animation while it's playing.
/// This allows the front-end to control the move speed, centralizing it.
/// </summary>
public class MoveAnimation : StateMachineBehaviour {

	public int moveSpeed = 256;
	
	static int s_nIdLast;
	
	int m_nId;
	int m_nMoveSpeedPrev;
	
	public MoveAnimation()
	{
		// Every instance gets its own id, so exit can tell whether another state has written
		// move_speed since.
		m_nId = ++s_nIdLast;
	}
	
	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		m_nMoveSpeedPrev = animator.GetInteger("move_speed");
		
		animator.SetInteger("move_speed_id", m_nId);
		animator.SetInteger("move_speed", moveSpeed);
	}
	
	public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		// The speed is restored only if no later state has claimed move_speed in the meantime;
		// otherwise the newer value stays.
		if (animator.GetInteger("move_speed_id") == m_nId)
		{
			animator.SetInteger("move_speed", m_nMoveSpeedPrev);
		}
	}
}
