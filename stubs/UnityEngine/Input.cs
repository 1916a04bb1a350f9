// Engine stand-in: input. Key presses come from a queue that the host program or a test fills;
// each queued press is down for one frame.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, BackQuote = 96,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		KeypadEnter = 271, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
		RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
		Joystick1Button0 = 350, Joystick1Button4 = 354, Joystick1Button5 = 355,
	}

	public static class Input
	{
		static readonly Queue<KeyCode[]> s_queue = new Queue<KeyCode[]>();
		static KeyCode[] s_down = new KeyCode[0];

		/// <summary>The host's or a test's key press: the keys are down together for one coming frame.</summary>
		public static void QueueKeys(params KeyCode[] keys) { s_queue.Enqueue(keys); }
		public static void ResetInputAxes() { s_down = new KeyCode[0]; }

		internal static void NextFrame() { s_down = s_queue.Count > 0 ? s_queue.Dequeue() : new KeyCode[0]; }

		public static bool GetKey(KeyCode key) { return System.Array.IndexOf(s_down, key) >= 0; }
		public static bool GetKeyDown(KeyCode key) { return GetKey(key); }
		public static bool anyKeyDown { get { return s_down.Length > 0; } }
	}
}
