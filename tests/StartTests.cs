using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
	internal static GameHost NewHost(string dir = null)
	{
		dir = dir ?? Path.Combine(Path.GetTempPath(), "game-tests-" + System.Guid.NewGuid().ToString("N"));
		Debug.echo = false;
		// A new world clock starts at 0: shots wait for the clock to pass the last one seen.
		typeof(Shootable).GetField("s_tLastUpdate", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, -1.0);
		return new GameHost(dir);
	}

	/// <summary>From the title, a new game as the player makes one, up to play in the first area.</summary>
	internal static void NewGame(GameHost host)
	{
		foreach (string line in new[] { "new_game", "female", "firstname", "type Ada", "key Return", "play", "beanslinger" }) {
			Assert.True(host.Command(line), line);
			host.RunUntilSettled();
		}
	}

	[Fact]
	public void StartReachesTheTitleAndQuits()
	{
		GameHost host = NewHost();
		host.RunUntilSettled();
		Assert.Equal("startup", host.stateLog[0]);
		Assert.Equal("title_waa", host.states);
		Assert.NotNull(GameObject.Find("new_game"));
		Assert.Null(GameObject.Find("continue"));
		Assert.True(ModelManager.Instance.waas.ContainsKey("title_screen"));
		Assert.True(host.Command("quit"));
		host.RunUntilSettled();
		Assert.True(host.isQuitting);
	}
}
