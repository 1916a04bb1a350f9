using System.Linq;
using UnityEngine;
using Xunit;

public class LookTests
{
	static SpriteRenderer SpriteOf(string id)
	{
		return Waa.instance.ElementForId(id).GetComponentInChildren<SpriteRenderer>();
	}

	// The first area is dark: a lantern lights it, the campfire smokes and its script bursts sparks.
	[Fact]
	public void AWalkToTheCampfireSortsItCastsItsShadowAndEndsItsSparks()
	{
		int cError = Debug.errorCount;
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		// The campfire comes on screen once the player has walked left to the saddlebag.
		Assert.True(host.Command("saddlebag"));
		host.RunUntilSettled();
		Assert.True(host.Command("campfire"));
		GameObject sparks = null;
		for (int i = 0; i < 600 && sparks == null; i++) {
			host.Frame();
			sparks = GameObject.Find("sparks");
		}
		Assert.NotNull(sparks);

		// The cactus stands farther back, so it is drawn before the campfire.
		SpriteRenderer fire = SpriteOf("campfire"), cactus = SpriteOf("cactus");
		Assert.Equal("Elements", cactus.sortingLayerName);
		Assert.True(cactus.sortingOrder < fire.sortingOrder);

		// The shadow lies on the ground from the campfire's foot, away from the lantern on its left.
		MeshFilter shadow = Waa.instance.ElementForId("campfire").GetComponentInChildren<SpriteShadowCaster>().GetComponent<MeshFilter>();
		Vector3[] aPos = shadow.mesh.vertices;
		Vector3[] aPosShadow = shadow.mesh.triangles.Select(i => shadow.transform.TransformPoint(aPos[i])).ToArray();
		Assert.NotEmpty(aPosShadow);
		Assert.All(aPosShadow, pos => Assert.Equal(0f, pos.y, 3));
		Assert.Equal(fire.bounds.min.x, aPosShadow.Min(pos => pos.x), 3);
		Assert.True(aPosShadow.Max(pos => pos.x) > fire.bounds.max.x);

		// Each spark lives 1 to 1.5 seconds; when the last is gone, so is the burst.
		for (int i = 0; i < 54; i++) {
			host.Frame();
		}
		Assert.True(sparks != null);
		Assert.NotEmpty(sparks.GetComponentsInChildren<SpriteRenderer>());
		for (int i = 0; i < 45; i++) {
			host.Frame();
		}
		Assert.True(sparks == null);
		Assert.Equal(cError, Debug.errorCount);
	}

	// The player's body walks in its walk state, whose foley steps through the sound player, and idles again when it stops.
	[Fact]
	public void AWalkPlaysTheBodysWalkStateWithFootstepsAndStoppingIdles()
	{
		int cError = Debug.errorCount;
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		Animator ator = PlayerController.instance.GetComponentInChildren<Animator>();
		System.Func<bool> fFootstep = () => SoundPlayer.instance.GetComponents<AudioSource>().Any(asrc => asrc.clip != null && asrc.clip.name == "footstep");
		Assert.Equal(Animator.StringToHash("idle"), ator.GetCurrentAnimatorStateInfo(0).shortNameHash);
		Assert.False(fFootstep());

		Assert.True(host.Command("signpost"));
		for (int i = 0; i < 60 && ator.GetCurrentAnimatorStateInfo(0).shortNameHash != Animator.StringToHash("walk"); i++) {
			host.Frame();
		}
		Assert.Equal(Animator.StringToHash("walk"), ator.GetCurrentAnimatorStateInfo(0).shortNameHash);
		Assert.True(fFootstep());
		for (int i = 0; i < 600 && !Popup.instance.isTriggered; i++) {
			host.Frame();
		}
		Assert.Equal(Animator.StringToHash("idle"), ator.GetCurrentAnimatorStateInfo(0).shortNameHash);
		Assert.Equal(cError, Debug.errorCount);
	}
}
