/*
 * Drives a new game through the host's typed commands and checks the world. Clicking an element
 * walks the player to it and opens its popup or runs its script. A gate teleports to the trail and
 * saves the new location, ground clicks move the player, and pathfinding on the trail goes around
 * the rock and will not leave the closed corral.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class WorldTests
{
	static GameHost NewGameHost()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		return host;
	}

	static void RunUntil(GameHost host, System.Func<bool> fDone)
	{
		// Stops after 600 frames even if the condition never holds, so the caller's asserts must
		// show whether it was met.
		for (int i = 0; i < 600 && !fDone(); i++) {
			host.Frame();
		}
	}

	static bool FArrivedIn(string waaid)
	{
		// A matching id is not enough; the area must also be done with any pending load.
		return Waa.instance.waaid == waaid && !Waa.instance.isLoadingOrGoingToLoad;
	}

	[Fact]
	public void ClickingAnElementWalksToItsPopupAndTheGateTeleportsToTheTrail()
	{
		GameHost host = NewGameHost();
		Element sign = Waa.instance.ElementForId("signpost");
		Assert.True(host.Command("signpost"));
		RunUntil(host, () => Popup.instance.isTriggered);
		// The popup opening with the two triggers overlapping shows the player walked to the sign
		// first.
		Assert.True(sign.trigger.bounds.Intersects(PlayerController.instance.objectTrigger.bounds));
		Assert.Contains(Popup.instance.contentParent.GetComponentsInChildren<Text>(true), t => t.text.Contains("DUSTY TRAIL, THIS WAY"));

		Assert.True(host.Command("trail_gate"));
		RunUntil(host, () => FArrivedIn("dusty_trail"));
		Assert.Equal("dusty_trail", Waa.instance.waaid);
		// The gate puts the player at a fixed spot on the trail, (200, 0, 15).
		Assert.Equal(new Vector3(200, 0, 15), PlayerController.instance.transform.position);
		Assert.Equal("Dusty Trail", UI.instance.GetComponentInChildren<TitleCard>(true).waaName.text);
		// The save named by StrLastSaved must hold the trail under PLAYER.flags.location, so the
		// teleport also wrote a save.
		string strSave = File.ReadAllText(Path.Combine(Application.persistentDataPath, SavedGame.StrLastSaved() + ".json"));
		Assert.Equal("dusty_trail", new JSONObject(strSave)["PLAYER"]["flags"]["location"].str);
	}

	[Fact]
	public void AGroundClickAtTheStartAndOnTheTrailWalksThePlayerThere()
	{
		GameHost host = NewGameHost();
		// At the start the ground's middle is off the screen, past the shopkeeper.
		Vector3 posStart = PlayerController.instance.transform.position;
		Assert.True(host.Command("ground_toucher"));
		host.RunUntilSettled();
		Assert.Equal("gameplay", host.states);
		Assert.NotEqual(posStart, PlayerController.instance.transform.position);
		Assert.True(host.Command("trail_gate"));
		RunUntil(host, () => FArrivedIn("dusty_trail"));
		host.RunUntilSettled();
		Assert.True(host.Command("ground_toucher"));
		host.RunUntilSettled();
		// On the trail the ground click lands on (512, 0, 192), within 0.01.
		Assert.True((PlayerController.instance.transform.position - new Vector3(512, 0, 192)).magnitude < 0.01f);
	}

	[Fact]
	public void AnElementClickedWhileThePlayerWalksRunsItsScriptOnArrival()
	{
		GameHost host = NewGameHost();
		Assert.True(host.Command("ground_toucher"));
		// After ten frames the walk toward the ground click has started, and the shopkeeper click
		// comes in during it.
		for (int i = 0; i < 10; i++) {
			host.Frame();
		}
		Assert.True(host.Command("shopkeeper"));
		host.RunUntilSettled();
		// The shopkeeper's script runs on arrival and pushes the store state above gameplay.
		Assert.Equal("gameplay > store", host.states);
	}

	// The trail's rock and closed corral make the small mesh the paths are found on.
	static void OnTheTrail()
	{
		GameHost host = NewGameHost();
		Waa.TeleportToWaa("dusty_trail", false);
		RunUntil(host, () => FArrivedIn("dusty_trail"));
		host.Frame();
	}

	[Fact]
	public void APathGoesAroundTheRock()
	{
		OnTheTrail();
		Vector3 posFrom = new Vector3(100, 0, 30), posTo = new Vector3(600, 0, 120);
		WolPath path = Pathing.instance.PathFind(posFrom, posTo);
		// More than two points means the path bends rather than running straight from start to
		// goal.
		Assert.True(path.points.Length > 2);
		Assert.Equal(posFrom, path.points[0]);
		Assert.Equal(posTo, path.points[path.points.Length - 1]);
		for (int i = 1; i < path.points.Length; i++) {
			Vector3 d = path.points[i] - path.points[i - 1];
			RaycastHit hit;
			// Each segment is cast one unit above the ground over its own length against the
			// collider mask; no hit means it crosses no obstacle.
			Assert.False(Physics.Raycast(path.points[i - 1] + Vector3.up, d, out hit, d.magnitude, WorldConstants.COLLIDER_LAYER_MASK));
		}
	}

	[Fact]
	public void ThereIsNoPathOutOfTheClosedCorralAndNoneIntoIt()
	{
		OnTheTrail();
		// A start inside the corral gives a null path.
		Assert.Null(Pathing.instance.PathFind(new Vector3(750, 0, 240), new Vector3(100, 0, 30)));
		// A goal inside it is taken to the nearest point outside: just behind its north fence.
		WolPath path = Pathing.instance.PathFind(new Vector3(100, 0, 30), new Vector3(750, 0, 240));
		// The x stays 750 and only z moves, from 240 to 308.5.
		Assert.Equal(new Vector3(750, 0, 308.5f), path.points[path.points.Length - 1]);
	}
}
