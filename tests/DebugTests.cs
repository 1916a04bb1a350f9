/*
 * Drives a started host through the debug overlay: the back-quote key pushes it over the title,
 * and a "/states" line typed into the command field echoes the state stack as the newest debug
 * line. "reload_data" passes through a nested reload state and raises the model load count, and a
 * second back-quote pops the overlay and removes the console.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class DebugTests
{
	[Fact]
	public void DebugKeyOpensTheOverlayWhoseButtonReloadsTheData()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		Assert.Null(GameObject.Find("console"));
		host.Command("key BackQuote");
		host.Frame();
		host.Frame();
		Assert.Equal("title_waa > debug_overlay", host.states);
		GameObject.Find("command_line").GetComponent<InputField>().Append("/states");
		host.Command("key Return");
		host.Frame();
		Assert.Equal("states: title_waa > debug_overlay", Debug.lines[Debug.lines.Count - 1]);
		int cLoad = ModelManager.Instance.loadCount;
		Assert.True(host.Command("reload_data"));
		host.Frame();
		Assert.Contains("title_waa > debug_overlay > reload", host.stateLog);
		Assert.Equal("title_waa > debug_overlay", host.states);
		Assert.True(ModelManager.Instance.loadCount > cLoad);
		host.Command("key BackQuote");
		host.Frame();
		Assert.Equal("title_waa", host.states);
		Assert.Null(GameObject.Find("console"));
	}
}
