/*
 * A clickable map location with a label and an image. OnButton passes the icon to onClick. The new
 * label blinks on the Dialog clock while isNew is set, stays lit while only isUnvisited is set,
 * and is hidden otherwise. It is refreshed each frame and whenever either flag changes.
 */
using UnityEngine;
using UnityEngine.UI;

public class MapIcon : MonoBehaviour {
	public delegate void del_onClick(MapIcon micon);
	
	public Text label;
	public Image icon;
	public GameObject newLabel;
	public del_onClick onClick;
	
	public float newOnTime = 0.5f;
	public float newOffTime = 0.25f;
	private double m_tStart;
	
	private bool m_fIsNew;
	private bool m_fIsUnvisited;

	public void OnButton() {
		if (onClick != null) {
			onClick(this);
		}
	}
	
	public Sprite sprite {
		get { return icon.sprite; }
		set { icon.sprite = value; }
	}
	
	public string text {
		get { return label.text; }
		set { label.text = value; }
	}
	
	public string id {
		get; set;
	}
	
	public string waaid {
		get; set;
	}
	
	public string region {
		get; set;
	}
	
	public Vector2 posWorld {
		get; set;
	}
	
	public bool isMovable {
		get; set;
	}
	
	public bool isNew {
		get {
			return m_fIsNew;
		}
		set {
			m_fIsNew = value;
			UpdateLabel();
		}
	}
	
	public bool isUnvisited {
		get {
			return m_fIsUnvisited;
		}
		set {
			m_fIsUnvisited = value;
			UpdateLabel();
		}
	}
	
	void Awake() {
		// The blink phase is measured from this start time, so each icon begins its cycle with the
		// label on.
		m_tStart = ClockState.T(ClockState.Clock.Dialog);
	}
	
	void Update() {
		UpdateLabel();
	}
	
	void UpdateLabel() {
		if (isNew) {
			float oneCycle = newOnTime + newOffTime;
			// With the defaults the cycle is 0.75: at t=1.0, u=0.333 < 0.667 and the label shows;
			// at t=0.6, u=0.8 and it hides.
			float t = (float)(ClockState.T(ClockState.Clock.Dialog) - m_tStart);
			float u = t / oneCycle;
			u = u - Mathf.Floor(u);
			newLabel.SetActive(u < newOnTime / oneCycle);
		}
		else if (isUnvisited) {
			newLabel.SetActive(true);
		}
		else {
			newLabel.SetActive(false);
		}
	}
}
