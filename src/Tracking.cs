using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Analytics-style event log for the script TRACKING command. Nothing is sent anywhere: each event
/// is kept in memory, in the order logged, and written to the log.
/// </summary>
public static class Tracking
{
	public static readonly List<KeyValuePair<string, int>> events = new List<KeyValuePair<string, int>>();

	public static void Log(string strEvent, int n)
	{
		events.Add(new KeyValuePair<string, int>(strEvent, n));
		Debug.Log("Tracking: " + strEvent + " " + n);
	}
}
