/*
 * Reports exits from its animator state by passing the state's short name hash to handleExitState,
 * if a handler is set.
 */
using UnityEngine;

public class AnimControllerNotifier : StateMachineBehaviour {

  public delegate void HandleExitState(int hvName);
  public HandleExitState handleExitState;

  public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (handleExitState != null) {
      handleExitState(stateInfo.shortNameHash);
    }
  }

}
