using UnityEngine;
using Xunit;

public class CombatTests
{
	[Fact]
	public void Probe()
	{
		GameHost host = StartTests.NewHost();
		Debug.echo = true;
		host.RunUntilSettled();
		StartTests.NewGame(host);
		System.Console.Error.WriteLine("STATES " + host.states + " skills " + string.Join(",", MPlayer.instance.skills.Keys));
		Element el = Waa.instance.ElementForId("rattlesnake");
		new ScriptContext("fight_rattlesnake", MPlayer.instance, Waa.instance.waa, el.element, true).Run();
		host.RunUntilSettled();
		System.Console.Error.WriteLine("STATES " + host.states + " waa " + Waa.instance.waaid + " cm " + (CombatManager.instance != null));
	}
}
