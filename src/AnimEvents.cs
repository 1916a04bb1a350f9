/*
 * Fires timed face-expression events on the animator's PlayerAvatar while a state plays. Entering
 * resets the remembered time, each update fires the events crossed since the last update, and
 * exiting can undo expressions set during the current loop.
 */
using UnityEngine;

public class AnimEvents : StateMachineBehaviour {
  public enum EventType {
    SetExpression,
    ClearExpression
  }

  [System.Serializable]
  public struct AnimEvent {
    public float time;
    public EventType type;
    public string stringParameter;
    public int intParemeter;
  }

  public AnimEvent[] events;
  public bool clearAtEnd = true;

  private float m_tPrev;
  private PlayerAvatar m_avatar;

  public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Starting below zero lets the first update fire every event at or before the current time,
    // including time 0.
    m_tPrev = -1;
    m_avatar = animator.GetComponent<PlayerAvatar>();
  }
  
  public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    if (clearAtEnd) {
      if (m_avatar != null) {
        for (int i = 0; i < events.Length; i++) {
          float t = events[i].time;
          // Events earlier than the last sampled time have already fired this loop, and a
          // SetExpression among them is undone.
          if (t < m_tPrev) {
            if (events[i].type == EventType.SetExpression) {
              m_avatar.ClearAnimFace();
            }
          }
        }
      }
    }
  }

  public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) {
    // Seconds into the current loop: the fractional normalized time times the state length, so
    // 2.25 with a 4 s state gives 1.0 s.
    float t = (stateInfo.normalizedTime - Mathf.Floor(stateInfo.normalizedTime))*stateInfo.length;

    for (int i = 0; i < events.Length; i++) {
      float tEvent = events[i].time;

      // Time went backwards, so the loop wrapped and events after the previous time or up to now
      // fire. With previous 3.8 and now 0.2, events at 3.9 and 0.1 both fire.
      if (t < m_tPrev) {
        if (tEvent <= t || tEvent > m_tPrev) {
          RunEvent(events[i]);
        }
      } else {
        if (tEvent <= t && tEvent > m_tPrev) {
          RunEvent(events[i]);
        }
      }
    }

    m_tPrev = t;
  }

  void RunEvent(AnimEvent ae) {
    switch (ae.type) {
      case EventType.SetExpression:
        if (m_avatar != null) {
          m_avatar.SetAnimFace(ae.stringParameter);
        }
        break;
      case EventType.ClearExpression:
        if (m_avatar != null) {
          m_avatar.ClearAnimFace();
        }
        break;
    }
  }

}
