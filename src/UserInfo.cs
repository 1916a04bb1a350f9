/*
 * Returns the current Steam user's ID as a string, or a fixed "unknown-steam-user" string when
 * Steam is not initialized.
 */
using UnityEngine;
using Steamworks;

public class UserInfo {
	public UserInfo() {
	}

	public static string StrUserID() {
		if ( !SteamManager.Initialized ) {
			return "unknown-steam-user";
		}

		return SteamUser.GetSteamID().ToString();
	}
}
