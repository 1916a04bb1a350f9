/*
 * Exercises the platform layer through Steamworks calls and their test setters: achievements given
 * by a script command, DLC ownership read from the dlc data bucket, the user id, and the overlay
 * pushed as a state.
 */
using Steamworks;
using Xunit;

public class PlatformTests
{
	static void RunScript(string strState)
	{
		// Runs one named state of the platform_test script with no area or element; the using
		// block disposes the context after the run.
		using (var ctx = new ScriptContext("platform_test", strState, MPlayer.instance, null, null, false)) {
			ctx.Run();
		}
	}

	[Fact]
	public void PlatformStartsAndAScriptGivesAnAchievement()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		Assert.True(Achievements.isReady);
		Assert.Equal(TFN.False, Achievements.HasAchievement("test_ach"));
		// Adds a platform_test script whose give state grants test_ach and whose noname state
		// issues the command without an id.
		ModelManager.Instance.Parse("{\"scripts\": {\"platform_test\": {\"give\": [[\"GIVEACHIEVEMENT\", \"test_ach\"]], \"noname\": [[\"GIVEACHIEVEMENT\"]]}}}");
		RunScript("noname");
		Assert.True(Achievements.isReady);
		// The nameless command is written to the log while achievements stay ready.
		Assert.Contains("GIVEACHIEVEMENT", MLog.Instance.GetLog());
		RunScript("give");
		// Granting leaves achievements not ready until one host frame has passed, after which the
		// achievement reads as held.
		Assert.False(Achievements.isReady);
		host.Frame();
		Assert.True(Achievements.isReady);
		Assert.Equal(TFN.True, Achievements.HasAchievement("test_ach"));
		Assert.False(DLC.FHasDlc("extra_content"));
		Assert.Equal(SteamUser.steamId.ToString(), UserInfo.StrUserID());
		SteamManager.SetOverlayActiveForTest(true);
		host.Frame();
		Assert.Equal("title_waa > steam_overlay", host.states);
		SteamManager.SetOverlayActiveForTest(false);
		host.Frame();
		Assert.Equal("title_waa", host.states);
	}

	[Fact]
	public void WinningTheSnakeFightInPlayGrantsItsAchievementAndNoAddOnItem()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		foreach (string line in new[] { "rattlesnake", "attack_melee", "key Return", "attack_melee", "key Return" }) {
			Assert.True(host.Command(line), line);
			host.RunUntilSettled();
		}
		Assert.Equal(1, MPlayer.instance.GetInt("beat_snake", 0, false));
		Assert.True(Achievements.isReady);
		Assert.Equal(TFN.True, Achievements.HasAchievement("snake_charmer"));
		Assert.Equal(0, MPlayer.instance.CItem("snake_oil"));
	}

	[Fact]
	public void DlcMapSkipsLinesWithoutANameOrAnId()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		// Each dlc line is read as name, comma, app id; of these four, only "owned,100002" has
		// both parts.
		ModelManager.GetBucket("dlc").lines.AddRange(new[] { "nocomma", ",100002", "noid,", "owned,100002" });
		// The load count is raised and a frame run so the added lines are taken up.
		ModelManager.Instance.IncrementLoadCount();
		SteamApps.SetDlcOwnedForTest(new AppId_t(100002));
		host.Frame();
		Assert.True(DLC.FHasDlc("owned"));
		Assert.False(DLC.FHasDlc(""));
		Assert.False(MPlayer.instance.permaflags.HasKey("dlc_noid"));
		Assert.False(DLC.FHasDlc("extra_content"));
	}
}
