using UnityEngine;
using Xunit;

public class MapTests
{
	static GameHost Play()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		return host;
	}

	// Opens the map with the M key and says which places it shows.
	static string OpenMap(GameHost host)
	{
		Assert.True(host.Command("key M"));
		host.RunUntilSettled();
		Assert.Equal("gameplay > map", host.states);
		string str = "";
		foreach (string place in new[] { "ranch", "trail", "gulch" })
			if (GameObject.Find(place) != null) str += place + " ";
		return str.Trim();
	}

	static void SetChance(string waaid, int pct) { ModelManager.GetWaa(waaid).SetInt("encounterchance", pct); }

	[Fact]
	public void TheMapShowsUnlockedPlacesAndChoosingOneTravelsThere()
	{
		GameHost host = Play();
		int cError = Debug.errorCount;
		Assert.Equal("ranch trail", OpenMap(host));
		SetChance("dusty_trail", 0);
		Assert.True(host.Command("trail"));
		host.RunUntilSettled();
		Assert.Equal("gameplay", host.states);
		Assert.Equal("dusty_trail", Waa.instance.waaid);

		// M closes it again.
		Assert.Equal("ranch trail", OpenMap(host));
		Assert.True(host.Command("key M"));
		host.RunUntilSettled();
		Assert.Equal("gameplay", host.states);
		Assert.Equal(cError, Debug.errorCount);
	}

	[Fact]
	public void TheEncounterScriptRunsWhenItsRollSaysSo()
	{
		GameHost host = Play();
		OpenMap(host);
		SetChance("dusty_trail", 100);
		Assert.True(host.Command("trail"));
		host.RunUntilSettled();
		// The encounter holds the trip with the map up until the player rides on.
		Assert.True(Dialog.instance.isTriggered);
		Assert.Equal("gameplay > map", host.states);
		Assert.Equal("create_character", Waa.instance.waaid);
		Assert.True(host.Command("ride_on"));
		host.RunUntilSettled();
		Assert.False(Dialog.instance.isTriggered);
		Assert.Equal("gameplay", host.states);
		Assert.Equal("dusty_trail", Waa.instance.waaid);

		// The encounter's MAPUNLOCK shows the third place; a roll of 0 goes straight there.
		Assert.Equal("ranch trail gulch", OpenMap(host));
		SetChance("gulch", 0);
		Assert.True(host.Command("gulch"));
		host.RunUntilSettled();
		Assert.False(Dialog.instance.isTriggered);
		Assert.Equal("gameplay", host.states);
		Assert.Equal("gulch", Waa.instance.waaid);
	}
}
