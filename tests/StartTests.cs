using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
	internal static GameHost NewHost()
	{
		string dir = Path.Combine(Path.GetTempPath(), "game-tests-" + System.Guid.NewGuid().ToString("N"));
		Debug.echo = false;
		return new GameHost(dir);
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
		System.Console.WriteLine(string.Join("\n", Debug.lines));
		Assert.True(host.isQuitting);
	}
}
