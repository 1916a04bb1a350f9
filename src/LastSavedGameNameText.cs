using UnityEngine;
using UnityEngine.UI;

public class LastSavedGameNameText : MonoBehaviour
{
	public Text	nameText;

	string	m_strSaveLast;	//cached to avoid changes that are immaterial (like modified time changed from our crossfade compensation)

	void Awake()
	{
		UpdateName();
	}

	// Update is called once per frame
	void Update()
	{
		UpdateName();
	}

	void UpdateName()
	{
		string	strSave = SavedGame.StrLastSaved();
		
		// Only reparse when the string changes to another save.
		if (strSave == m_strSaveLast || strSave == null)
		{
			return;
		}
		m_strSaveLast = strSave;

		int		ichStart = m_strSaveLast.IndexOf( "save" );
		if (ichStart < 0)
			return;
		// Skip "save" plus one separator character, so "save-Name-7" starts at 'N'.
		ichStart += 5; //one past the prefix we chose "save", trailing terminator char
		
		if (ichStart >= m_strSaveLast.Length)
			return;

		int		ichEnd;
		// A '-' separator ends at the last '-': "save-Name-7" gives "Name". A '_' separator drops
		// ".json": "save_Town.json" gives "Town".
		if (m_strSaveLast[ichStart-1] == '-')
		{
			// new style, picked by us
			ichEnd = m_strSaveLast.LastIndexOf( '-' );
		}
		else if (m_strSaveLast[ichStart-1] == '_')
		{
			// old style, client requested
			if (m_strSaveLast.EndsWith( ".json" ))
			{
				ichEnd = m_strSaveLast.Length - 5;
			}
			else
			{
				ichEnd = m_strSaveLast.Length;
			}
		}
		else
		{
			ichEnd = m_strSaveLast.Length;
		}

		nameText.text = m_strSaveLast.Substring( ichStart, ichEnd - ichStart );
	}
}
