/*
 * Shows the most recently saved player's portrait and names, checking every frame but reloading
 * only when SavedGame.StrLastSaved changes. With no save, or a failed load, it hides disableRoot.
 */
using System;

using UnityEngine;
using UnityEngine.UI;

public class PlayerWantedPoster : MonoBehaviour
{
	public GameObject disableRoot;

	public PortraitBuilder portrait;
	public Text firstName;
	public Text lastName;

	string m_strSave = "INVALID_BAD_AND_WRONG";

	void Start()
	{
		UpdatePortrait();
	}

	void Update()
	{
		UpdatePortrait();
	}

	void UpdatePortrait()
	{
		string strSave = SavedGame.StrLastSaved();
		// The sentinel initial value makes the first check differ from the usual results, so the
		// first call loads.
		if (strSave == m_strSave)
			return;

		m_strSave = strSave;
		if (!String.IsNullOrEmpty(m_strSave) && SavedGame.LoadFileNoTeleport(m_strSave))
		{
			if (portrait != null)
				portrait.ConfigureForPlayer();
			if (firstName != null)
				firstName.text = MPlayer.instance.GetString("firstname", null, false);
			if (lastName != null)
				lastName.text = MPlayer.instance.GetString("lastname", null, false);

			if (disableRoot != null)
				disableRoot.SetActive(true);
		}
		else
		{
			if (disableRoot != null)
				disableRoot.SetActive(false);
		}
	}
}
