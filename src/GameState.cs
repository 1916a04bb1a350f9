using UnityEngine;

/// <summary>
/// One screen of the game: a state on the GameStateMachine's stack. The machine calls OnPush once
/// when the state goes on the stack, OnEnter whenever it becomes the top, OnUpdate each frame while
/// it is the top, OnExit when another state covers it, and OnPop when it leaves the stack.
/// </summary>
public class GameState
{
	public const string NAME = "gamestate";

	public string name { get; private set; }
	public GameStateFlags flags { get; private set; }

	public GameState(string name, GameStateFlags flags)
	{
		this.name = name;
		this.flags = flags;
	}

	public bool F(GameStateFlags flag) { return (flags & flag) == flag; }

	public void AddFlags(GameStateFlags flag) { flags |= flag; }

	public void PopSelf() { WestOfLoathing.instance.state_machine.Pop(name); }

	public virtual void OnPush() { }
	public virtual void OnPop() { }
	public virtual void OnEnter() { }
	public virtual void OnExit() { }
	public virtual void OnUpdate() { }
	public virtual void OnClose() { PopSelf(); }

	/// <summary>
	/// A state that wants a world area loaded fills in the request and returns true; the topmost
	/// state that answers wins.
	/// </summary>
	public virtual bool FTryGetWaareq(ref WaaRequest waareq) { return false; }

	protected static T Instantiate<T>(T original) where T : Object { return Object.Instantiate(original); }
	protected static void Destroy(Object obj) { Object.Destroy(obj); }
}
