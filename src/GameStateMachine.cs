using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The stack of game states. Only the top state updates. A state's flags take effect while it is
/// on the stack: PauseWorld pauses the world clock, PauseDialog the dialog keys, BlurWorld blurs and FadeWorld and FadeUI fade
/// the world and the UI, and DisableUIInput turns the UI keys off.
/// HideWorldAtPush and HideUIAtPush hide at once on push, and ClearInput drops the keys held when
/// the state is entered. FadedUIPausesClock pauses the world clock while the UI is faded out.
/// </summary>
public class GameStateMachine
{
	readonly List<GameState> m_stack = new List<GameState>();

	/// <summary>Called with the stack's names, top last, whenever the stack changes.</summary>
	public event System.Action<string> onChange;

	public int count { get { return m_stack.Count; } }
	public GameState top { get { return m_stack.Count > 0 ? m_stack[m_stack.Count - 1] : null; } }

	public void Push(GameState state)
	{
		GameState covered = top;
		m_stack.Add(state);
		ApplyFlags(state, true);
		if (covered != null) {
			covered.OnExit();
		}
		state.OnPush();
		if (top == state) {
			Enter(state);
		}
		Changed();
	}

	/// <summary>Pops the topmost state of that name and everything above it.</summary>
	public void Pop(string name)
	{
		int i = m_stack.FindLastIndex(s => s.name == name);
		if (i < 0) {
			return;
		}
		while (m_stack.Count > i) {
			GameState state = top;
			m_stack.RemoveAt(m_stack.Count - 1);
			state.OnExit();
			state.OnPop();
			ApplyFlags(state, false);
		}
		if (top != null) {
			Enter(top);
		}
		Changed();
	}

	/// <summary>Pops the states above the topmost state of that name.</summary>
	public void PopTo(string name)
	{
		int i = m_stack.FindLastIndex(s => s.name == name);
		if (i >= 0 && i < m_stack.Count - 1) {
			Pop(m_stack[i + 1].name);
		}
	}

	public void PopAll()
	{
		if (m_stack.Count > 0) {
			Pop(m_stack[0].name);
		}
	}

	public bool HasState(string name) { return GetState(name) != null; }
	public bool IsState(string name) { return top != null && top.name == name; }
	public GameState GetState(string name) { return m_stack.FindLast(s => s.name == name); }

	public bool FTryGetWaareq(ref WaaRequest waareq)
	{
		for (int i = m_stack.Count - 1; i >= 0; i--) {
			if (m_stack[i].FTryGetWaareq(ref waareq)) {
				return true;
			}
		}
		return false;
	}

	public void Update()
	{
		GameState state = top;
		if (state != null) {
			Application.runInBackground = state.F(GameStateFlags.RunApplicationInBackground);
			state.OnUpdate();
		}
		bool fPause = false;
		foreach (GameState s in m_stack) {
			fPause |= s.F(GameStateFlags.FadedUIPausesClock) && FadeState.instance.uiFader.isOn;
		}
		if (fPause != m_fFadedPause) {
			m_fFadedPause = fPause;
			if (fPause) ClockState.PushPause(ClockState.Clock.World);
			else ClockState.PopPause(ClockState.Clock.World);
		}
	}
	bool m_fFadedPause;

	public string StrStates()
	{
		var names = new List<string>();
		foreach (GameState s in m_stack) {
			names.Add(s.name);
		}
		return string.Join(" > ", names);
	}

	public void LogStates() { Debug.Log("states: " + StrStates()); }

	void Enter(GameState state)
	{
		if (state.F(GameStateFlags.ClearInput)) {
			Input.ResetInputAxes();
		}
		state.OnEnter();
	}

	void Changed()
	{
		if (onChange != null) {
			onChange(StrStates());
		}
	}

	static void ApplyFlags(GameState state, bool fPush)
	{
		if (state.F(GameStateFlags.PauseWorld)) {
			if (fPush) ClockState.PushPause(ClockState.Clock.World); else ClockState.PopPause(ClockState.Clock.World);
		}
		if (state.F(GameStateFlags.PauseDialog)) {
			if (fPush) Controls.PushDisableDialogKeys(); else Controls.PopDisableDialogKeys();
		}
		if (state.F(GameStateFlags.BlurWorld)) {
			if (fPush) Blur.Push(); else Blur.Pop();
		}
		if (state.F(GameStateFlags.FadeWorld)) {
			if (fPush) FadeState.PushFadeWorld(); else FadeState.PopFadeWorld();
		}
		if (state.F(GameStateFlags.FadeUI)) {
			if (fPush) FadeState.PushFadeUI(); else FadeState.PopFadeUI();
		}
		if (state.F(GameStateFlags.DisableUIInput)) {
			if (fPush) Controls.PushDisableUIKeys(); else Controls.PopDisableUIKeys();
		}
		if (fPush && state.F(GameStateFlags.HideWorldAtPush)) {
			FadeState.HideWorldImmediately();
		}
		if (fPush && state.F(GameStateFlags.HideUIAtPush)) {
			FadeState.HideUIImmediately();
		}
	}
}
