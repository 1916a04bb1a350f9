// The start: runs the game in the engine stand-in. Usage: Host [save-folder] [max-frames]
// Each change of the state stack is printed; each line on standard input is a command for
// GameHost.Command, taken once the stack has settled.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

public static class Program
{
	public static int Main(string[] args)
	{
		string strDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "game-saves");
		int cFrameMax = args.Length > 1 ? int.Parse(args[1]) : 60 * 60 * 10;
		UnityEngine.Debug.echo = Environment.GetEnvironmentVariable("GAME_LOG") == "1";

		var lines = new BlockingCollection<string>();
		var reader = new Thread(() => {
			string line;
			while ((line = Console.In.ReadLine()) != null) {
				lines.Add(line);
			}
			lines.CompleteAdding();
		});
		reader.IsBackground = true;
		reader.Start();

		var host = new GameHost(strDir);
		host.onStates += s => Console.WriteLine("states: " + (s.Length > 0 ? s : "(empty)"));
		for (int i = 0; i < cFrameMax && !host.isQuitting; i++) {
			host.Frame();
			string line;
			if (host.isSettled && lines.TryTake(out line)) {
				Console.WriteLine("> " + line);
				if (!host.Command(line)) {
					Console.WriteLine("no such key or object: " + line);
				}
			}
			else if (host.isSettled && lines.IsCompleted) {
				break;
			}
		}
		Console.WriteLine(host.isQuitting ? "quit" : "stopped");
		return 0;
	}
}
