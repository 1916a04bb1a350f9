/*
 * Each time its state machine is entered, at most once per minimumRerollTime of world clock, sets
 * the animator integer "__randomness" to a random value from 1 to 100.
 */
using UnityEngine;

public class AnimWander : StateMachineBehaviour {
  [Range(0, 1000)]
  public float minimumRerollTime;

	private double lastRerollTime;

  public override void OnStateMachineEnter(Animator animator, int stateMachinePathHash) {
    var tNow = ClockState.T(ClockState.Clock.World);
    if ((tNow - lastRerollTime) >= minimumRerollTime) {
      lastRerollTime = tNow;
      var reroll = Random.Range(1, 101);
      animator.SetInteger("__randomness", reroll);
    }
  }
}
