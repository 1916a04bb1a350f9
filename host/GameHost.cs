// The start's engine part: creates the main object the way the scene would, runs the engine
// stand-in's player loop a frame at a time, reports each change of the state stack, and turns
// commands into key presses or clicks on a named object.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

public class GameHost
{
	/// <summary>Frames the state stack must stay the same before the next command is taken.</summary>
	public const int SETTLE_FRAMES = 60;

	public readonly List<string> stateLog = new List<string>();
	public event Action<string> onStates;

	string m_strStates = "";
	int m_cFrameSettled;
	Vector3 m_posPlayer;
	readonly List<IPointerUpHandler> m_aPointerUp = new List<IPointerUpHandler>();

	public GameHost(string strDataPath)
	{
		PlayerLoop.Reset();
		Application.persistentDataPath = strDataPath;
		System.IO.Directory.CreateDirectory(strDataPath);
		Object.Instantiate(Resources.Load<WestOfLoathing>("main"));
		WestOfLoathing.instance.state_machine.onChange += OnStates;
		PlayerLoop.onFrameStart += SteamManager.RunCallbacks;
	}

	public string states { get { return m_strStates; } }
	public bool isQuitting { get { return Application.isQuitting; } }

	/// <summary>True once the stack and the player have stayed the same for a while with nothing in a delay.</summary>
	public bool isSettled { get { return m_cFrameSettled >= SETTLE_FRAMES && !m_strStates.Contains(DelayState.NAME); } }

	void OnStates(string str)
	{
		m_strStates = str;
		m_cFrameSettled = 0;
		stateLog.Add(str);
		if (onStates != null) {
			onStates(str);
		}
	}

	public void Frame()
	{
		PlayerLoop.Frame();
		m_cFrameSettled++;
		// A walk is not settled either: the next command waits for the player to stop.
		Vector3 posPlayer = PlayerController.instance != null ? PlayerController.instance.transform.position : Vector3.zero;
		if (posPlayer != m_posPlayer) {
			m_posPlayer = posPlayer;
			m_cFrameSettled = 0;
		}
		foreach (IPointerUpHandler h in m_aPointerUp) {
			h.OnPointerUp(new PointerEventData());
		}
		m_aPointerUp.Clear();
	}

	/// <summary>Runs frames until the stack settles, the game quits, or the frames run out.</summary>
	public void RunUntilSettled(int cFrameMax = 3600)
	{
		for (int i = 0; i < cFrameMax && !isSettled && !isQuitting; i++) {
			Frame();
		}
	}

	/// <summary>
	/// "key NAME ..." presses the keys together (the keys before the last are held a frame
	/// earlier, so the game has seen them by the time the last one goes down, as Ctrl+D needs);
	/// "type TEXT" types into the focused input field;
	/// any other line clicks the active object of that
	/// name: a UI object through its click handlers, a world object through the pointer surface
	/// at the object's place on screen (the middle of its shootable shape, if it has one), kept
	/// inside the screen.
	/// </summary>
	public bool Command(string line)
	{
		line = line.Trim();
		m_cFrameSettled = 0;
		if (line.Length == 0) {
			return true;
		}
		if (line.StartsWith("key ")) {
			string[] aName = line.Substring(4).Split(' ', StringSplitOptions.RemoveEmptyEntries);
			var keys = new KeyCode[aName.Length];
			for (int i = 0; i < aName.Length; i++) {
				if (!Enum.TryParse(aName[i], true, out keys[i])) {
					return false;
				}
			}
			if (keys.Length > 1) {
				Input.QueueKeys(keys[..^1]);
			}
			Input.QueueKeys(keys);
			return true;
		}
		if (line.StartsWith("type ")) {
			foreach (GameObject goField in PlayerLoop.AllObjects()) {
				var field = goField.GetComponent<UnityEngine.UI.InputField>();
				if (field != null && field.isFocused) {
					field.Append(line.Substring(5));
					return true;
				}
			}
			return false;
		}
		GameObject go = GameObject.Find(line);
		if (go == null) {
			return false;
		}
		var ped = new PointerEventData();
		IPointerClickHandler[] aClick = go.GetComponents<IPointerClickHandler>();
		if (aClick.Length > 0) {
			foreach (IPointerClickHandler h in aClick) {
				h.OnPointerClick(ped);
			}
			return true;
		}
		if (Camera.main == null) {
			return false;
		}
		// A world object is aimed at the middle of the shape it can be shot on, else at its origin.
		Vector3 pos = go.transform.position;
		Shootable shape = go.GetComponentInChildren<Shootable>();
		bool fShape = shape != null && shape.points != null && shape.points.Length > 0;
		if (fShape) {
			Vector2 mid = Vector2.zero;
			foreach (Vector2 p in shape.points) {
				mid += p / shape.points.Length;
			}
			pos = shape.transform.TransformPoint(mid);
		}
		// The pointer stays on the screen: an object off it is aimed at from the screen's edge, and a
		// shape whose middle is off it at the middle of its on-screen part.
		ped.position = OnScreen(pos);
		if (fShape && ped.position != (Vector2)Camera.main.WorldToScreenPoint(pos)) {
			ped.position = Vector2.zero;
			foreach (Vector2 p in shape.points) {
				ped.position += OnScreen(shape.transform.TransformPoint(p)) / shape.points.Length;
			}
		}
		foreach (GameObject goSurface in PlayerLoop.AllObjects()) {
			var surface = goSurface.GetComponent<WorldInteraction>();
			if (surface != null && surface.isActiveAndEnabled) {
				surface.OnPointerDown(ped);
				m_aPointerUp.Add(surface);
			}
		}
		return m_aPointerUp.Count > 0;
	}

	static Vector2 OnScreen(Vector3 pos)
	{
		Vector3 posScreen = Camera.main.WorldToScreenPoint(pos);
		return new Vector2(Mathf.Clamp(posScreen.x, 0, Camera.main.pixelWidth), Mathf.Clamp(posScreen.y, 0, Camera.main.pixelHeight));
	}
}
