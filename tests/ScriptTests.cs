/*
 * Runs scripts from the shipped data on a title-screen host whose player is cleared. An element's
 * script drives the dialog window and its choices, a bare context with a command hook runs states
 * and reports SAY lines, and expressions are evaluated directly. Unknown scripts, states and
 * functions are checked to show nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ScriptTests
{
	static GameHost TitleHost()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		// Cleared so flags and items from earlier hosts don't shift the counts here.
		MPlayer.instance.Clear();
		return host;
	}

	// What the window shows: the text of every row under contentParent.
	static string Shown(Dialog dlg)
	{
		var texts = new List<string>();
		foreach (Text text in dlg.contentParent.GetComponentsInChildren<Text>(true))
			texts.Add(text.text);
		// Rows are joined with "|", so the expected strings list the text first and then each
		// choice.
		return string.Join("|", texts);
	}

	// A world element's script, run the way PlayerController.TryTriggerElement runs it.
	static void Trigger(string strScript)
	{
		Element el = Waa.instance.ElementForId("title_signs");
		Popup.PrimePopup(el.transform.position, el);
		new ScriptContext(strScript, MPlayer.instance, Waa.instance.waa, el.element, true).Run();
	}

	[Fact]
	public void AnElementsScriptShowsTheDialogAndAChoiceRunsOn()
	{
		GameHost host = TitleHost();
		Dialog dlg = Dialog.instance;
		Assert.False(dlg.gameObject.activeSelf);

		Trigger("stranger");
		host.Frame();
		Assert.True(dlg.isTriggered && dlg.gameObject.activeSelf);
		Assert.Equal("A stranger tips his hat. \"Howdy, pardner. What'll it be?\"|Ask for a story|Ask for a drink", Shown(dlg));

		Assert.True(host.Command("story"));
		host.Frame();
		Assert.Equal(1, MPlayer.instance.GetInt("heard_story", 0, false));
		Assert.Equal("He tells you a long story about a cow that learned to whistle.|Tip your hat and leave", Shown(dlg));
		Assert.True(host.Command("bye"));
		host.Frame();
		Assert.False(dlg.isTriggered || dlg.gameObject.activeSelf);
		Assert.Null(GameObject.Find("bye"));

		Trigger("stranger");
		// No frame is run here: the choice's item and new text are already visible on return.
		Assert.True(host.Command("drink"));
		Assert.Equal(1, MPlayer.instance.CItem("whiskey"));
		Assert.Contains("He slides you a bottle of whiskey.", Shown(dlg));
		Assert.True(host.Command("bye"));
		Assert.False(dlg.isTriggered);

		// A script whose entry state names a popup shows in the popup instead.
		Trigger("old_sign");
		Assert.True(Popup.instance.isTriggered);
		Assert.Equal("The sign reads: KEEP OFF THE CACTUS.", Shown(Popup.instance));
		Assert.False(dlg.isTriggered);
		Assert.Equal("title_waa", host.states);
	}

	[Fact]
	public void CommandsSetFlagsAndItemsAndFollowIfElseAndGoto()
	{
		TitleHost();
		var said = new List<string>();
		var ectx = new MEvalContext(MPlayer.instance);
		ectx.handleCommand = (e, cmd) => {
			if (cmd.op == MCommand.Op.SAY)
				said.Add(cmd.StrArgSay());
			return true;
		};
		// A context that no window holds exits after one run.
		for (int i = 0; i < 2; i++) {
			using (var ctx = new ScriptContext("stranger", ectx))
				ctx.RunState("drink");
		}
		Assert.Equal(2, MPlayer.instance.CItem("whiskey"));
		Assert.Equal(new[] { "He slides you a bottle of whiskey.", "\"Another one? Suit yourself.\"" }, said);
		// 0 because heard_story is not yet set.
		Assert.Equal(0, MExpression.Evaluate("hasflag(heard_story) && hasitem(whiskey)"));
		Assert.Equal(-15, MExpression.Evaluate("5 * -3"));

		MPlayer.instance.SetInt("heard_story", 1);
		// A result of 1 needs > to bind tighter than && and hasitem to give the count: 2 > 1.
		Assert.Equal(1, MExpression.Evaluate("hasflag(heard_story) && hasitem(whiskey) > 1"));
		said.Clear();
		using (var ctx = new ScriptContext("stranger", ectx)) {
			ctx.Run();
			Assert.False(ctx.isError);
		}
		// With the story heard and two bottles held, running from the entry state says only the
		// closing line.
		Assert.Equal(new[] { "\"That's all I've got, pardner.\"" }, said);
	}

	[Fact]
	public void AMissingScriptOrStateOrABadExpressionIsAnErrorThatShowsNothing()
	{
		TitleHost();
		// An unknown script sets isError already at construction, and Run then opens no window.
		var ctx = new ScriptContext("no_such_script", MPlayer.instance, Waa.instance.waa, null, false);
		Assert.True(ctx.isError);
		ctx.Run();
		Assert.False(Dialog.instance.isTriggered);

		ctx = new ScriptContext("stranger", MPlayer.instance, Waa.instance.waa, null, false);
		// An unknown state is an error too and runs nothing: no window and no flag.
		ctx.RunState("no_such_state");
		Assert.True(ctx.isError);
		Assert.False(Dialog.instance.isTriggered);
		Assert.Equal(0, MPlayer.instance.GetInt("heard_story", 0, false));

		// A function given the wrong number of arguments, or an unknown one, counts as false.
		Assert.Equal(0, MExpression.Evaluate("rand(5)"));
		Assert.Equal(0, MExpression.Evaluate("nosuchfunction(1)"));
	}
}
