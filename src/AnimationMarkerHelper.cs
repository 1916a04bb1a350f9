/*
 * Forwards a call to the nearest BodyBuilder on this object or its parents.
 */
using UnityEngine;

public class AnimationMarkerHelper : MonoBehaviour {
  
  public void AnimationMarker() {
    var bodyBuilder = GetComponentInParent<BodyBuilder>();
    if (bodyBuilder != null) {
      bodyBuilder.OnAnimationMarker();
    }
  }
}
