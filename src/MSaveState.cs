/*
 * Wraps a saved-game text after undoing escaped quotes and backslashes. It stores the player name
 * found in that text as the "name" string, joining the firstname and lastname values with a space.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

public class MSaveState : MData {
	public string savedata {
		get;
		private set;
	}

	public MSaveState(string strId, string strText) : base(Category.SAVESTATE, strId) {
		strText = strText.Replace("\\\"", "\"");
		strText = strText.Replace("\\\\", "\\");
		savedata = strText;

		// get some data out
		Match m_firstname = RE_FIRSTNAME.Match(strText);
		Match m_lastname = RE_LASTNAME.Match(strText);
		// Placeholders fill in when a key is missing; for example, only a firstname of Ann gives
		// "Ann Lastname".
		string strFirstname = ReferenceEquals(m_firstname, null) || !m_firstname.Success ? "Firstname" : m_firstname.Groups[1].Value;
		string strLastname = ReferenceEquals(m_lastname, null) || !m_lastname.Success ? "Lastname" : m_lastname.Groups[1].Value;
		SetString("name", strFirstname + " " + strLastname);
	}

	/// <summary>
	/// The greedy leading .* makes each pattern take the last matching pair on the first line that
	/// has one.
	/// </summary>
	private static Regex RE_FIRSTNAME = new Regex(".*\"firstname\"\\s*:\\s*\"([^\"]*)\"");
	private static Regex RE_LASTNAME = new Regex(".*\"lastname\"\\s*:\\s*\"([^\"]*)\"");
}
