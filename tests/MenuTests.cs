/*
 * Plays through the in-game menus on a fresh host in gameplay: options, inventory, character
 * sheet, journal and store. Each step issues a host command and then runs until settled, so every
 * assertion sees the state stack and UI after the command's effects finish. Helpers reach UI by
 * GameObject name, type script commands through the debug console and run the shopkeeper's script
 * directly. The fight helper yields the XP and meat that later steps spend.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MenuTests
{
	static GameHost InPlay()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		Assert.Equal("gameplay", host.states);
		return host;
	}

	static void Key(GameHost host, string key)
	{
		Assert.True(host.Command("key " + key));
		host.RunUntilSettled();
	}

	/// <summary>
	/// The command name doubles as the assertion message, so a failed click reports which name was
	/// rejected.
	/// </summary>
	static void Click(GameHost host, string name)
	{
		Assert.True(host.Command(name), name);
		host.RunUntilSettled();
	}

	// The rattlesnake in the first area, punched twice: the fight is won.
	static void WinFight(GameHost host)
	{
		// Each melee attack is followed by Return, and two rounds are expected to end the fight
		// and pop the combat state.
		Click(host, "rattlesnake");
		Assert.Equal("gameplay > combat", host.states);
		Click(host, "attack_melee");
		Key(host, "Return");
		Click(host, "attack_melee");
		Key(host, "Return");
		Assert.Equal("gameplay", host.states);
	}

	// Script commands typed into the debug console.
	static void Console(GameHost host, params string[] aCmd)
	{
		// The first back-quote opens the overlay, each command is appended to the field and sent
		// with Return, and the last back-quote closes it again.
		Key(host, "BackQuote");
		foreach (string cmd in aCmd) {
			GameObject.Find("command_line").GetComponent<InputField>().Append(cmd);
			Key(host, "Return");
		}
		Key(host, "BackQuote");
	}

	static string Text(string name)
	{
		return GameObject.Find(name).GetComponent<Text>().text;
	}

	static List<string> Children(string name)
	{
		var names = new List<string>();
		foreach (Transform t in GameObject.Find(name).transform)
			names.Add(t.name);
		return names;
	}

	[Fact]
	public void OptionsKeepAVolumeAndAnOptionChangeTheVideoAndReturnToTitle()
	{
		GameHost host = InPlay();
		Key(host, "Escape");
		Assert.Equal("gameplay > options", host.states);
		// Setting a Unity Slider's value raises its change callback, which is how the option
		// reaches the player's sfx level without a click.
		GameObject.Find("sfx_volume").GetComponent<Slider>().value = 40;
		Assert.Equal(40, MPlayer.instance.sfxLevel);
		Click(host, "auto_level");
		Assert.True(MPlayer.instance.autoLevel);

		Click(host, "video_options");
		Assert.Equal("gameplay > options > video_options", host.states);
		Click(host, "full_screen");
		Click(host, "apply");
		Assert.True(Screen.fullScreen);
		Assert.Equal(1920, Screen.width);
		Click(host, "keep");
		Assert.Equal("gameplay > options", host.states);
		// Screen settings are static, so the resolution is set back to windowed 1024×768 before
		// the test moves on.
		Screen.SetResolution(1024, 768, false, 0);

		Click(host, "main_menu");
		Assert.Equal("title_waa", host.states);
		Assert.Equal(40, MPlayer.instance.sfxLevel);
		// Perma flags are read back by later hosts, so the ones these options set are cleared.
		MPlayer.instance.permaflags.Clear();
	}

	[Fact]
	public void InventoryShowsItemsByFilterEquipsGearAndUsesAnItem()
	{
		GameHost host = InPlay();
		// The saddlebag is found first, so the bag holds the three items listed next.
		Click(host, "saddlebag");
		Key(host, "I");
		Assert.Equal("gameplay > inventory", host.states);
		Assert.Equal(new[] { "snake_oil", "cowboy_hat", "horseshoe" }, Children("items"));
		Click(host, "filter_misc");
		Assert.Equal(new[] { "horseshoe" }, Children("items"));
		Click(host, "filter_gear");
		Assert.Equal(new[] { "cowboy_hat" }, Children("items"));

		Click(host, "cowboy_hat");
		Assert.Contains("Hat (worn on your head)", Text("description"));
		Assert.Contains("+1 Moxie", Text("description"));
		Click(host, "equip");
		Assert.Equal("cowboy_hat", MPlayer.instance.ItemGetGear("hat").id);
		// Still on the gear filter, the list is now empty: the worn hat is no longer listed among
		// the items.
		Assert.Empty(Children("items"));

		Click(host, "filter_all");
		Click(host, "snake_oil");
		Click(host, "use");
		Assert.True(InventoryPopup.instance.isTriggered);
		Click(host, "ok");
		Assert.False(InventoryPopup.instance.isTriggered);
		// Using the oil and confirming its popup consumes the only bottle and adds the slick
		// effect at 1.
		Assert.Equal(0, MPlayer.instance.CItem("snake_oil"));
		Assert.Equal(1, MPlayer.instance.effects["slick"]);
		Assert.Equal(new[] { "horseshoe" }, Children("items"));
		Click(host, "inventory_button");
		Assert.Equal("gameplay", host.states);
	}

	[Fact]
	public void CharacterSheetShowsStatsEffectsAndUpgradesASkillForXp()
	{
		GameHost host = InPlay();
		Click(host, "saddlebag");
		Key(host, "C");
		Assert.Equal("gameplay > character_sheet", host.states);
		Assert.Equal("Moxie: 1", Text("stats"));
		Click(host, "upgrade_attack_melee");	// 5 XP, and none yet
		Assert.Equal(1, MPlayer.instance.NSkillLevel("attack_melee"));
		Key(host, "I");
		Assert.Equal("gameplay > inventory", host.states);
		Click(host, "cowboy_hat");
		Click(host, "equip");
		Key(host, "C");
		Assert.Equal("Moxie: 2", Text("stats"));
		Key(host, "I");
		Click(host, "slot_hat");
		Click(host, "unequip");
		Click(host, "snake_oil");
		Click(host, "use");
		Click(host, "ok");
		Key(host, "C");
		Assert.Equal("Moxie: 3", Text("stats"));	// the hat off, and slick's 2
		Assert.Equal(new[] { "slick" }, Children("effects"));
		Key(host, "C");

		WinFight(host);
		Key(host, "C");
		// The won fight gave 5 XP, exactly the upgrade's price, so buying it leaves 0 and its
		// button disappears.
		Assert.Equal("5", Text("xp"));
		Click(host, "upgrade_attack_melee");
		Assert.Equal(2, MPlayer.instance.NSkillLevel("attack_melee"));
		Assert.Equal("0", Text("xp"));
		Assert.Null(GameObject.Find("upgrade_attack_melee"));
	}

	static void Shopkeeper(GameHost host)
	{
		// Runs the shopkeeper element's script through a ScriptContext without walking the player
		// to it, then settles whatever it opened.
		Element el = Waa.instance.ElementForId("shopkeeper");
		new ScriptContext(el.script, MPlayer.instance, Waa.instance.waa, el.element, true).Run();
		host.RunUntilSettled();
	}

	[Fact]
	public void JournalShowsAnEntryAddedByScript()
	{
		GameHost host = InPlay();
		// The journal flag is a perma flag that an earlier host may have set, so it is removed to
		// start from an empty journal.
		MPlayer.instance.permaflags.RemoveKey("journal_met_shopkeeper");
		Key(host, "J");
		Assert.Equal("gameplay > journal", host.states);
		Assert.Empty(Children("content"));
		Key(host, "J");
		Shopkeeper(host);
		// Talking to the shopkeeper opens the store; Escape closes it before the journal is
		// checked.
		Key(host, "Escape");
		Key(host, "J");
		Assert.Equal("Met the shopkeeper, who sells beans.", GameObject.Find("content").GetComponentInChildren<Text>().text);
		Click(host, "close");
		Assert.Equal("gameplay", host.states);
	}

	[Fact]
	public void StoreBuysAndSellsForMeatAndScriptsChangeItsStock()
	{
		GameHost host = InPlay();
		WinFight(host);
		Assert.Equal(15, MPlayer.instance.meat);
		Shopkeeper(host);
		Assert.Equal("gameplay > store", host.states);
		Assert.Equal(3, Store.CItem("general_store", "beans"));
		Click(host, "buy_beans");
		Click(host, "trade");
		// Beans cost 10 meat, so the first buy takes 15 down to 5.
		Assert.Equal(5, MPlayer.instance.meat);
		Click(host, "buy_beans");
		Click(host, "trade");	// 10 meat, 5 held
		Assert.Equal(5, MPlayer.instance.meat);
		Assert.Equal(1, MPlayer.instance.CItem("beans"));
		Assert.Equal(2, Store.CItem("general_store", "beans"));
		Click(host, "sell_beans");
		Click(host, "trade");
		// Selling a can returns only 1 meat (5 to 6) and puts it back in the store's stock, 2 to
		// 3.
		Assert.Equal(6, MPlayer.instance.meat);
		Assert.Equal(0, MPlayer.instance.CItem("beans"));
		Assert.Equal(3, Store.CItem("general_store", "beans"));
		Key(host, "Escape");
		Assert.Equal("gameplay", host.states);
		// Through the console, two cans are taken from the store (3 to 1) and a hat is added,
		// which the reopened store lists as buy_ rows.
		Console(host, "removenpcstoreitem(general_store, beans, 2)", "addnpcstoreitem(general_store, cowboy_hat)");
		Shopkeeper(host);
		Assert.Equal(new[] { "buy_beans", "buy_cowboy_hat" }, Children("stock"));
		Assert.Equal(1, Store.CItem("general_store", "beans"));
	}

	[Fact]
	public void AfterALoadNewItemsTakeIdsApartFromTheStoresStock()
	{
		GameHost host = InPlay();
		Click(host, "saddlebag");
		Shopkeeper(host);
		// The first Escape closes the store and the second opens the options, whose main_menu
		// leaves play and saves; continue loads that save back.
		Key(host, "Escape");
		Key(host, "Escape");
		Click(host, "main_menu");
		Click(host, "continue");
		WinFight(host);	// the bandage is the first item after the load
		Shopkeeper(host);
		Click(host, "buy_beans");
		Click(host, "trade");
		Assert.Equal(1, MPlayer.instance.CItem("beans"));
		// Both items are counted apart, so the bandage made after the load did not share an id
		// with the beans from the store's stock.
		Assert.Equal(1, MPlayer.instance.CItem("bandage"));
	}
}
