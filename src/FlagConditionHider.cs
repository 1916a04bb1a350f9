/*
 * Deactivates its game object at Awake when the named player flag equals hideIfTrue.
 */
using UnityEngine;

[AddComponentMenu("World of Light/Flag Condition Hider")]
public class FlagConditionHider : MonoBehaviour {

	public string flag;
	public bool hideIfTrue = true;
	
	// Use this for initialization
	void Awake () {
		if (MPlayer.instance.GetBool(this.flag) == this.hideIfTrue) {
			gameObject.SetActive(false);
		}
	}
}
