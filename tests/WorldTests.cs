using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class WorldTests
{
	readonly ITestOutputHelper o;
	public WorldTests(ITestOutputHelper o) { this.o = o; }

	[Fact]
	public void Diag()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		int nLines = Debug.lines.Count;
		o.WriteLine("player " + PlayerController.instance.transform.position + " cam " + Camera.main.transform.position + " " + Camera.main.name);
		Element el = Waa.instance.ElementForId("signpost");
		o.WriteLine("sign " + el.transform.position + " trig " + (el.trigger == null ? "null" : el.trigger.bounds.ToString()) + " coll " + (el.coll == null ? "null" : el.coll.bounds.ToString()));
		foreach (Shootable s in el.GetComponentsInChildren<Shootable>()) o.WriteLine("shootable " + s.name + " " + string.Join(",", s.points));
		o.WriteLine("cmd " + host.Command("signpost"));
		for (int i = 0; i < 600; i++) {
			host.Frame();
			if (i % 30 == 0) o.WriteLine(i + " player " + PlayerController.instance.transform.position + " popup " + Popup.instance.isTriggered + " states " + host.states);
		}
		for (int i = nLines; i < Debug.lines.Count; i++) o.WriteLine(Debug.lines[i]);
	}
}
