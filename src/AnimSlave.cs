/*
 * Mirrors another animator each frame. When the master's layer-0 state matches a listed state
 * name, the paired animation is played on this object's own Animator, using the first match only.
 * Without an Animator the component disables itself.
 */
using UnityEngine;

public class AnimSlave : MonoBehaviour {
  [System.Serializable]
  public struct AnimPair {
    public string name;
    public string anim;
  }

  public Animator master;
  public AnimPair[] animations;
  private Animator m_atorSelf;

  private void Awake() {
    m_atorSelf = GetComponent<Animator>();
    if (m_atorSelf == null) {
      enabled = false;
    }
  }

  private void Update() {
    if (m_atorSelf == null) {
      enabled = false;
      return;
    }

    if (master == null) {
      return;
    }

    var state = master.GetCurrentAnimatorStateInfo(0);
    for (int i = 0; i < animations.Length; i++) {
      if (state.shortNameHash == Animator.StringToHash(animations[i].name)) {
        m_atorSelf.Play(animations[i].anim, 0);
        break;
      }
    }
  }
}
