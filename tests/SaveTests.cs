/*
 * Checks saving and loading through the host: travel and leaving play write the last save, and a
 * new host in the same folder reads perma flags back. The title's continue, load, delete and
 * clear-all screens are run on real save files. Run and Travel are shared with other tests; Travel
 * loops frames because a settled host can still be mid-walk or mid-fade. Broken, empty or
 * player-less files are written by hand to check they are passed over.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class SaveTests
{
	/// <summary>
	/// Each line must be accepted, with the line itself as the failure message, and the host
	/// settles before the next is sent.
	/// </summary>
	internal static void Run(GameHost host, params string[] lines)
	{
		foreach (string line in lines) {
			Assert.True(host.Command(line), line);
			host.RunUntilSettled();
		}
	}

	// The walk to the gate and the fade outlast a settled stack.
	internal static void Travel(GameHost host)
	{
		Run(host, "trail_gate");
		// Stops once the area is dusty_trail and no load is pending, or after 3600 frames.
		for (int i = 0; i < 3600 && (Waa.instance.waaid != "dusty_trail" || Waa.instance.isLoadingOrGoingToLoad); i++) {
			host.Frame();
		}
	}

	static string LastSaveText()
	{
		// The last save's file is named by StrLastSaved plus ".json" in the persistent data
		// folder.
		return File.ReadAllText(Path.Combine(Application.persistentDataPath, SavedGame.StrLastSaved() + ".json"));
	}

	// A new game that finds the saddlebag (a flag and an item; a second click finds nothing more) and
	// travels to the trail, then leaves play.
	static string AdaTravelsAndLeaves(GameHost host)
	{
		StartTests.NewGame(host);
		Run(host, "saddlebag", "saddlebag");
		Travel(host);
		string strName = MPlayer.instance.name;
		Run(host, "key Escape", "main_menu");
		return strName;
	}

	[Fact]
	public void TravelAndLeavingPlaySaveTheGameAndThePermaFlagsOutliveTheRun()
	{
		GameHost host = StartTests.NewHost();
		int cError = Debug.errorCount;
		host.RunUntilSettled();
		StartTests.NewGame(host);
		Run(host, "saddlebag");
		// Finding the saddlebag alone writes nothing new: the flag is not yet in the last save.
		Assert.DoesNotContain("found_saddlebag", LastSaveText());
		Travel(host);
		Assert.Equal("dusty_trail", Waa.instance.waaid);
		// Only the area id before the comma is checked.
		Assert.Contains("\"WAA_ID\": \"dusty_trail,", LastSaveText());

		string strSave = Path.Combine(Application.persistentDataPath, SavedGame.StrLastSaved() + ".json");
		// Deleting the file proves that leaving play writes it anew, rather than travel's copy
		// remaining.
		File.Delete(strSave);
		Run(host, "key Escape", "main_menu");
		Assert.Equal("title_waa", host.states);
		string strText = File.ReadAllText(strSave);
		Assert.Contains("\"found_saddlebag\": \"1\"", strText);
		Assert.Contains("horseshoe", strText);
		Assert.Contains("\"WAA_ID\": \"dusty_trail,", strText);

		// A new run in the same folder reads the perma flags back.
		MPlayer.instance.permaflags.RemoveKey("saw_saddlebag");
		host = new GameHost(Application.persistentDataPath);
		host.RunUntilSettled();
		Assert.Equal(1, MPlayer.instance.permaflags.GetInt("saw_saddlebag", 0));
		Assert.Equal(cError, Debug.errorCount);
	}

	[Fact]
	public void ContinueRestoresTheLastGameAndLoadPicksAnother()
	{
		GameHost host = StartTests.NewHost();
		int cError = Debug.errorCount;
		host.RunUntilSettled();
		string strAda = AdaTravelsAndLeaves(host);
		Assert.Equal(strAda, GameObject.Find("last_saved_name").GetComponent<UnityEngine.UI.Text>().text);

		Run(host, "continue");
		Assert.Equal("gameplay", host.states);
		Assert.Equal(strAda, MPlayer.instance.name);
		Assert.Equal("dusty_trail", Waa.instance.waaid);
		// The save restores the position on the trail as well as the name, flag and item.
		Assert.Equal(new Vector3(200, 0, 15), PlayerController.instance.transform.position);
		Assert.Equal(1, MPlayer.instance.GetInt("found_saddlebag", 0, false));
		Assert.Equal(1, MPlayer.instance.CItem("horseshoe"));

		Run(host, "key Escape", "main_menu", "new_game", "male", "firstname", "type Bob", "key Return", "play", "beanslinger", "key Escape", "main_menu");
		// Only the first name is compared, since a new character's name goes on past it.
		Assert.StartsWith("Bob ", GameObject.Find("last_saved_name").GetComponent<UnityEngine.UI.Text>().text);
		Run(host, "load");
		Assert.Equal("title_waa > load", host.states);
		// One save per character: Ada's and Bob's.
		Assert.Equal(2, GameObject.Find("saves").transform.childCount);
		// The save's row is clicked by the character's name, then continue loads it.
		Run(host, strAda, "continue");
		Assert.Equal("gameplay", host.states);
		Assert.Equal(strAda, MPlayer.instance.name);
		Assert.Equal(1, MPlayer.instance.CItem("horseshoe"));
		Assert.Equal(cError, Debug.errorCount);
	}

	[Fact]
	public void DeletingASaveAfterTheConfirmAndThenAllSavesLeavesNoContinue()
	{
		GameHost host = StartTests.NewHost();
		int cError = Debug.errorCount;
		host.RunUntilSettled();
		for (int i = 0; i < 2; i++) {
			StartTests.NewGame(host);
			Run(host, "key Escape", "main_menu");
		}
		// delete_toggle comes before delete, and delete then pushes a confirm state.
		Run(host, "load", "delete_toggle", "delete");
		Assert.Equal("title_waa > load > confirm", host.states);
		Run(host, "yes");
		Assert.Equal(1, SavedGame.saveCount);
		Run(host, "key Escape");
		// With one save left, continue is shown and load is not.
		Assert.NotNull(GameObject.Find("continue"));
		Assert.Null(GameObject.Find("load"));

		Run(host, "clear_saves");
		Assert.Equal("title_waa > delete_saves", host.states);
		Run(host, "delete_all_saves", "deleted_ok");
		Assert.Equal("title_waa", host.states);
		Assert.Equal(0, SavedGame.saveCount);
		Assert.NotNull(GameObject.Find("new_game"));
		Assert.Null(GameObject.Find("continue"));
		Assert.Equal(cError, Debug.errorCount);
	}

	[Fact]
	public void ACutOffSaveIsPassedOverAndTheGoodOnesAreListedAndLoad()
	{
		GameHost host = StartTests.NewHost();
		int cError = Debug.errorCount;
		host.RunUntilSettled();
		StartTests.NewGame(host);
		string strAda = MPlayer.instance.name;
		Run(host, "key Escape", "main_menu", "new_game", "male", "firstname", "type Bob", "key Return", "play", "beanslinger");
		string strBob = MPlayer.instance.name;
		Run(host, "key Escape", "main_menu");
		string strText = LastSaveText();
		// Cut off halfway, and listed before both good saves.
		File.WriteAllText(Path.Combine(Application.persistentDataPath, "save-Aaa-1.json"), strText.Substring(0, strText.Length / 2));
		// Another device's perma-flag file that is not JSON is passed over at the start, and this
		// device's are read: the continue sign names the last-saved character.
		File.WriteAllText(Path.Combine(Application.persistentDataPath, "permaflags-otherdevice.json"), "this is not json {");
		// Removing LAST_SAVED from memory makes the new host take it from this device's flag file.
		MPlayer.instance.permaflags.RemoveKey("LAST_SAVED");
		host = StartTests.NewHost(Application.persistentDataPath);
		host.RunUntilSettled();
		Assert.Equal(strBob, GameObject.Find("last_saved_name").GetComponent<UnityEngine.UI.Text>().text);
		Run(host, "load");
		Assert.NotNull(GameObject.Find(strBob));
		Run(host, strAda, "continue");
		Assert.Equal("gameplay", host.states);
		Assert.Equal(strAda, MPlayer.instance.name);
		Assert.Equal(cError, Debug.errorCount);
	}

	[Fact]
	public void AnEmptySaveOrOneWithoutAPlayerIsNotLoaded()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		File.WriteAllText(Path.Combine(Application.persistentDataPath, "save-empty-1.json"), "");
		File.WriteAllText(Path.Combine(Application.persistentDataPath, "save-noplayer-2.json"), "{\"WAA_ID\": \"dusty_trail\"}");
		// The player is cleared and named so that a failed load can be seen to leave it untouched
		// and without a save id.
		MPlayer.instance.Clear();
		MPlayer.instance.SetString("name", "Ada Flint");
		Assert.False(SavedGame.LoadFile("save-empty-1"));
		Assert.False(SavedGame.LoadFile("save-noplayer-2"));
		Assert.Equal("Ada Flint", MPlayer.instance.name);
		Assert.Null(MPlayer.instance.GetString("__save_id", null));
	}
}
