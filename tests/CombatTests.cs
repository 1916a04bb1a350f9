/*
 * Plays rattlesnake fights end to end through GameHost. Each test starts a new game, opens a
 * fight, then steps it with typed commands and keys, settling frames after each so every turn has
 * run out before the asserts. Fight and Act are the shared setup and turn step. Turns and
 * FTargeted read per-frame flags off the actors at grid positions, where 0 is the player and 6 and
 * 7 hold foes. Outcomes are checked through onCompleteCombat, the host's state stack and the
 * player's stored ints.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class CombatTests
{
	// A new game in the first area, the player at that hp; then the rattlesnake element's script,
	// run the way PlayerController.TryTriggerElement runs it.
	static GameHost Fight(int hp)
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		// Set before the script runs, so the fight opens with this hp; Fight(10) shows 10 on the
		// player's actor.
		MPlayer.instance.SetInt("hp", hp);
		Element el = Waa.instance.ElementForId("rattlesnake");
		new ScriptContext(el.script, MPlayer.instance, Waa.instance.waa, el.element, true).Run();
		// Settling lets the combat scene finish opening before the state stack is checked.
		host.RunUntilSettled();
		Assert.Equal("gameplay > combat", host.states);
		Assert.Equal("c_desert", Waa.instance.waaid);
		return host;
	}

	static void Act(GameHost host, string action)
	{
		// Command returns false when the host does not take the input; the name picks the action
		// and Return uses it.
		Assert.True(host.Command(action));
		Assert.True(host.Command("key Return"));
		host.RunUntilSettled();
	}

	[Fact]
	public void AFightPlayedToTheFoesEndIsWonAndTheWinScriptRunsInTheWorld()
	{
		GameHost host = Fight(10);
		CombatManager cm = CombatManager.instance;
		var results = new List<CombatResult>();
		// Subscribed before any action, so the one result of this fight is captured.
		cm.onCompleteCombat += results.Add;
		MActor me = cm.ActorAtGridPosition(0), snake = cm.ActorAtGridPosition(6);
		Assert.Equal(new[] { 10, 6 }, new[] { me.hp, snake.hp });
		Assert.Equal("attack_melee", cm.skillGrid.firstButton.name);
		Assert.Equal("bandage", cm.itemGrid.firstButton.name);
		Assert.Equal("Punch for 3 damage.", CombatActionButton.selected.description);

		Act(host, "attack_melee");	// punch 3, then the snake bites 2
		Assert.Equal(new[] { 8, 3 }, new[] { me.hp, snake.hp });
		Act(host, "bandage");		// heals 5, then a bite
		// 8 plus the bandage's 5 is 13, and a bite of 2 leaves 11.
		Assert.Equal(new[] { 11, 3 }, new[] { me.hp, snake.hp });
		Assert.Equal(0, MPlayer.instance.CItem("bandage"));
		Assert.Equal(0, cm.itemGrid.actionCount);
		// This punch takes the snake from 3 to 0, so it never bites and hp stays 11.
		Act(host, "attack_melee");

		Assert.Equal(new[] { CombatResult.Won }, results);
		Assert.Equal("gameplay", host.states);
		Assert.Equal("create_character", Waa.instance.waaid);
		Assert.False(Waa.instance.isLoadingOrGoingToLoad);	// the player walks again
		Assert.Equal(1, MPlayer.instance.GetInt("beat_snake", 0, false));
		Assert.Equal(0, MPlayer.instance.GetInt("lost_to_snake", 0, false));
		Assert.Equal(11, MPlayer.instance.GetInt("hp", 0, false));
		// The manager's instance is cleared once the fight has ended.
		Assert.Null(CombatManager.instance);
	}

	[Fact]
	public void FallingTo0HpOrSurrenderingLosesAndRunsTheLoseScript()
	{
		GameHost host = Fight(2);
		var results = new List<CombatResult>();
		CombatManager.instance.onCompleteCombat += results.Add;
		// At 2 hp the snake's bite of 2 leaves 0, so the fight is lost even though the punch
		// lands.
		Act(host, "attack_melee");
		Assert.Equal(new[] { CombatResult.Lost }, results);
		Assert.Equal("gameplay", host.states);
		Assert.Equal(1, MPlayer.instance.GetInt("lost_to_snake", 0, false));
		Assert.Equal(0, MPlayer.instance.GetInt("beat_snake", 0, false));

		// Cleared so the second loss can be seen setting it to 1 again.
		MPlayer.instance.SetInt("lost_to_snake", 0);
		Element el = Waa.instance.ElementForId("rattlesnake");
		new ScriptContext(el.script, MPlayer.instance, Waa.instance.waa, el.element, true).Run();
		host.RunUntilSettled();
		// The new fight has a new CombatManager, so the handler is added again; results still hold
		// the first Lost.
		CombatManager.instance.onCompleteCombat += results.Add;
		// Escape opens the options and closes them again, back to the fight.
		foreach (string states in new[] { "gameplay > combat > options", "gameplay > combat", "gameplay > combat > options" }) {
			Assert.True(host.Command("key Escape"));
			host.RunUntilSettled();
			Assert.Equal(states, host.states);
		}
		// After three presses of Escape the options are still open, so the surrender comes from
		// there.
		Assert.True(host.Command("surrender"));
		host.RunUntilSettled();
		Assert.Equal(new[] { CombatResult.Lost, CombatResult.Lost }, results);
		Assert.Equal("gameplay", host.states);
		Assert.Equal(1, MPlayer.instance.GetInt("lost_to_snake", 0, false));
	}

	// Frames up to the player's next choice; the grid positions whose turn came, in order.
	static List<int> Turns(GameHost host)
	{
		var turns = new List<int>();
		// The 600-frame cap returns what was seen so far instead of looping forever when the
		// player never gets a turn.
		for (int i = 0; i < 600; i++) {
			host.Frame();
			// The instance is checked on each pass because it is null once a fight ends.
			for (int pos = 0; CombatManager.instance != null && pos < 12; pos++) {
				MActor act = CombatManager.instance.ActorAtGridPosition(pos);
				// Only a change of actor is recorded, so a turn that lasts many frames counts
				// once.
				if (act != null && act.GetBool("__is_current_actor", false, false) && (turns.Count == 0 || turns[turns.Count - 1] != pos))
					turns.Add(pos);
			}
			if (turns.Count > 0 && turns[turns.Count - 1] == 0 && CombatActionButton.selected != null)
				return turns;
		}
		return turns;
	}

	static bool FTargeted(int pos)
	{
		return CombatManager.instance.ActorAtGridPosition(pos).GetBool("__is_target_actor", false, false);
	}

	[Fact]
	public void ThePlayerActsFirstThenFoesInPositionOrderAndOnlyLivingFoesAreTargetsOrAct()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		CombatManager.InitFight("c_desert");
		// The snakes are added at 7 and then 6, yet turns run 6 then 7: foes act in position
		// order.
		CombatManager.AddCombatant("rattlesnake", 7);
		CombatManager.AddCombatant("rattlesnake", 6);
		CombatManager.StartFight();
		Assert.Equal(new[] { 0 }, Turns(host));
		CombatManager cm = CombatManager.instance;
		MActor me = cm.ActorAtGridPosition(0), snake6 = cm.ActorAtGridPosition(6), snake7 = cm.ActorAtGridPosition(7);

		// The first living foe is aimed at; Tab moves on to the next; the punch hits only that one.
		Assert.True(FTargeted(6) && !FTargeted(7));
		host.Command("key Tab");
		host.Frame();
		Assert.True(FTargeted(7) && !FTargeted(6));
		host.Command("key Return");
		Assert.Equal(new[] { 0, 6, 7, 0 }, Turns(host));
		// Two bites of 2 take the player to 16; the punch took snake 7 from 6 to 3.
		Assert.Equal(new[] { 16, 6, 3 }, new[] { me.hp, snake6.hp, snake7.hp });

		// The snake at 7 falls: it no longer acts, and the aim moves to (and Tab stays on) the one left.
		host.Command("key Return");
		// The punch takes snake 7 from 3 to 0, so only snake 6 bites: 16 to 14.
		Assert.Equal(new[] { 0, 6, 0 }, Turns(host));
		Assert.True(snake7.isCorpse);
		Assert.Equal(new[] { 14, 6, 0 }, new[] { me.hp, snake6.hp, snake7.hp });
		Assert.True(FTargeted(6) && !FTargeted(7));
		host.Command("key Tab");
		host.Frame();
		Assert.True(FTargeted(6) && !FTargeted(7));
		CombatState.ForceSurrender();
		host.RunUntilSettled();
		Assert.Equal("gameplay", host.states);
	}
}
