/*
 * Checks the game's state stack with a Probe state that writes each lifecycle hook, tagged with
 * its name, into one shared list, so the test can assert the exact order of calls. Three probes go
 * above the title state and are then popped back down, while the test watches the world clock's
 * pause flag.
 */
using System.Collections.Generic;
using Xunit;

public class StateMachineTests
{
	class Probe : GameState
	{
		/// <summary>
		/// The test passes the same list to every probe, so hooks from all states land in one
		/// ordered sequence.
		/// </summary>
		readonly List<string> m_log;
		public Probe(string name, GameStateFlags flags, List<string> log) : base(name, flags) { m_log = log; }
		public override void OnPush() { m_log.Add(name + ".push"); }
		public override void OnEnter() { m_log.Add(name + ".enter"); }
		public override void OnExit() { m_log.Add(name + ".exit"); }
		public override void OnPop() { m_log.Add(name + ".pop"); }
		public override void OnUpdate() { m_log.Add(name + ".update"); }
	}

	[Fact]
	public void OnlyTheTopUpdatesAndPoppingAStateTakesTheStatesAboveIt()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		var log = new List<string>();
		GameStateMachine sm = WestOfLoathing.instance.state_machine;
		// Only "a" carries PauseWorld, so the paused clock seen later follows from "a" being on
		// the stack and stops once it is popped.
		sm.Push(new Probe("a", GameStateFlags.PauseWorld, log));
		sm.Push(new Probe("b", GameStateFlags.None, log));
		sm.Push(new Probe("c", GameStateFlags.None, log));
		host.Frame();
		Assert.Equal("title_waa > a > b > c", sm.StrStates());
		Assert.Equal("c.update", log[log.Count - 1]);
		Assert.True(ClockState.IsPaused(ClockState.Clock.World));

		log.Clear();
		sm.PopTo("a");
		// Each state above "a" is exited and popped from the top down, then "a" is entered again;
		// "a" itself is not popped.
		Assert.Equal(new[] { "c.exit", "c.pop", "b.exit", "b.pop", "a.enter" }, log);
		Assert.True(sm.IsState("a"));
		Assert.True(sm.HasState("title_waa"));

		sm.Pop("a");
		host.Frame();
		Assert.Equal("title_waa", sm.StrStates());
		Assert.False(ClockState.IsPaused(ClockState.Clock.World));
		// Popping a name that is not on the stack leaves the stack unchanged.
		sm.Pop("none");
		Assert.Equal("title_waa", sm.StrStates());
	}
}
