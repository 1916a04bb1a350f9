using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;

// An extension to the Unity Button that adds long presses (currently only long press events, not longpress+repeat)
public class LongPressButton : Button {
	
	public float longPressTime = 1f;
	
	[System.Serializable]
	public class LongPressEvent : UnityEvent { }
	[SerializeField]
	private LongPressEvent m_OnLongPress = new LongPressEvent();
	public LongPressEvent onLongPress { get { return m_OnLongPress; } }

	float tDown = -1;
	
	/// <summary>
	/// Real time is used so the long press still fires when game time is scaled or paused.
	/// </summary>
	public override void OnPointerDown (PointerEventData ped)
	{
		tDown = Time.realtimeSinceStartup;
		base.OnPointerDown(ped);
	}
	
	public override void OnPointerUp (PointerEventData ped)
	{
		// Clearing the press time stops Update from firing a long press after release.
		base.OnPointerUp(ped);
		tDown = -1;
	}
	
	void Update () {
		// Reset before invoking so the event fires once per press, not every frame.
		if (tDown >= 0 && Time.realtimeSinceStartup - tDown >= longPressTime) {
			tDown = -1f;
			onLongPress.Invoke();
		}
	}
}
