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

	static void Click(GameHost host, string name)
	{
		Assert.True(host.Command(name), name);
		host.RunUntilSettled();
	}

	// Script commands typed into the debug console.
	static void Console(GameHost host, params string[] aCmd)
	{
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
		Screen.SetResolution(1024, 768, false, 0);

		Click(host, "main_menu");
		Assert.Equal("title_waa", host.states);
		Assert.Equal(40, MPlayer.instance.sfxLevel);
		MPlayer.instance.permaflags.Clear();
	}

	[Fact]
	public void InventoryShowsItemsByFilterEquipsGearAndUsesAnItem()
	{
		GameHost host = InPlay();
		Console(host, "addproperty(gear.hat, 0)", "additem(cowboy_hat, 1, false)", "additem(snake_oil)");
		Key(host, "I");
		Assert.Equal("gameplay > inventory", host.states);
		Assert.Equal(new[] { "snake_oil", "cowboy_hat" }, Children("items"));
		Click(host, "filter_gear");
		Assert.Equal(new[] { "cowboy_hat" }, Children("items"));

		Click(host, "cowboy_hat");
		Assert.Contains("Hat (worn on your head)", Text("description"));
		Click(host, "equip");
		Assert.Equal("cowboy_hat", MPlayer.instance.ItemGetGear("hat").id);
		Assert.Empty(Children("items"));

		Click(host, "filter_all");
		Click(host, "snake_oil");
		Click(host, "use");
		Assert.True(InventoryPopup.instance.isTriggered);
		Click(host, "ok");
		Assert.False(InventoryPopup.instance.isTriggered);
		Assert.Equal(0, MPlayer.instance.CItem("snake_oil"));
		Assert.Equal(1, MPlayer.instance.effects["slick"]);
		Assert.Empty(Children("items"));
		Click(host, "inventory_button");
		Assert.Equal("gameplay", host.states);
	}

	[Fact]
	public void CharacterSheetShowsAStatAnEffectChanged()
	{
		GameHost host = InPlay();
		Console(host, "addflag(moxie, 3)");
		Key(host, "C");
		Assert.Equal("gameplay > character_sheet", host.states);
		Assert.Equal("Moxie: 3", Text("stats"));
		Key(host, "C");
		Console(host, "addeffect(slick)");
		Key(host, "C");
		Assert.Equal("Moxie: 5", Text("stats"));
		Assert.Equal(new[] { "slick" }, Children("effects"));
		Key(host, "I");
		Assert.Equal("gameplay > inventory", host.states);
	}

	static void Shopkeeper(GameHost host)
	{
		Element el = Waa.instance.ElementForId("shopkeeper");
		new ScriptContext(el.script, MPlayer.instance, Waa.instance.waa, el.element, true).Run();
		host.RunUntilSettled();
	}

	[Fact]
	public void JournalShowsAnEntryAddedByScript()
	{
		GameHost host = InPlay();
		MPlayer.instance.permaflags.RemoveKey("journal_met_shopkeeper");
		Key(host, "J");
		Assert.Equal("gameplay > journal", host.states);
		Assert.Empty(Children("content"));
		Key(host, "J");
		Shopkeeper(host);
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
		Console(host, "addmeat(25)");
		Shopkeeper(host);
		Assert.Equal("gameplay > store", host.states);
		Assert.Equal(3, Store.CItem("general_store", "beans"));
		Click(host, "buy_beans");
		Click(host, "trade");
		Assert.Equal(15, MPlayer.instance.meat);
		Assert.Equal(1, MPlayer.instance.CItem("beans"));
		Assert.Equal(2, Store.CItem("general_store", "beans"));
		Click(host, "sell_beans");
		Click(host, "trade");
		Assert.Equal(16, MPlayer.instance.meat);
		Assert.Equal(0, MPlayer.instance.CItem("beans"));
		Assert.Equal(3, Store.CItem("general_store", "beans"));
		Key(host, "Escape");
		Assert.Equal("gameplay", host.states);
		Console(host, "removenpcstoreitem(general_store, beans, 2)", "addnpcstoreitem(general_store, cowboy_hat)");
		Shopkeeper(host);
		Assert.Equal(new[] { "buy_beans", "buy_cowboy_hat" }, Children("stock"));
		Assert.Equal(1, Store.CItem("general_store", "beans"));
	}
}
