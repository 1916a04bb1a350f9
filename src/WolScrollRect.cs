/*
 * ScrollRect variant that sets its scroll sensitivity to 50 before the base Awake runs.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/WolScrollRect", 11)]
public class WolScrollRect : ScrollRect {
  const float SCROLL_SENSITIVITY = 50;

  protected override void Awake() {
    scrollSensitivity = SCROLL_SENSITIVITY;
    base.Awake();
  }
}
