/*
 * Runs the new-game flow on a fresh host: pick a gender, type a first name, confirm, play, then
 * choose a class. It checks that gameplay starts in the first area at its spawn point, with the
 * choices stored as numbers and the area's poster matching the chosen gender.
 */
using UnityEngine;
using Xunit;

public class NewGameTests
{
	[Fact]
	public void NewGameNamesTheCharacterChoosesAClassAndStartsPlay()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		foreach (string line in new[] { "new_game", "female", "firstname", "type Ada", "key Return", "play" }) {
			Assert.True(host.Command(line), line);
			host.RunUntilSettled();
		}
		Assert.Equal("gameplay > choose_class", host.states);
		Assert.True(host.Command("beanslinger"));
		host.RunUntilSettled();
		Assert.Equal("gameplay", host.states);
		// Only the prefix is checked, since the stored name goes on past the first name.
		Assert.StartsWith("Ada ", MPlayer.instance.name);
		Assert.Equal(2, MPlayer.instance.GetInt("gender"));
		Assert.Equal(2, MPlayer.instance.GetInt("class"));
		Assert.Equal("create_character", Waa.instance.waaid);
		Assert.Equal(new Vector3(300, 0, 6), PlayerController.instance.transform.position);
		// The area's poster shows the cowgirl, in one of its frames.
		Assert.NotNull(GameObject.Find("poster_cowgirl(Clone)"));
		Assert.Null(GameObject.Find("poster_cowboy(Clone)"));
		Assert.Single(Waa.instance.ElementForId("wanted_poster").transform.Find("wanted_poster(Clone)/frame"));
	}
}
