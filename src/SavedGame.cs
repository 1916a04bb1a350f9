/*
 * Stores player progress as JSON files under the persistent data path. Each character has a
 * save-*.json file, and each device has a permaflags file for data kept across saves. Saving
 * serializes the player and a location string, records the save id as last saved, then writes
 * permaflags. Loading resolves a character name or file id to a path, restores the player,
 * optionally teleports, and runs the patchflags script. Permaflags loading merges every permaflags
 * file found, preferring this device's own file.
 */
using UnityEngine;
using System;
using System.IO;

public static class SavedGame
{
	private const string LAST_SAVED_NAME_KEY = "LAST_SAVED";
	private const string PLAYER_KEY = "PLAYER";
	/// <summary>
	/// The value is a location string or an override, with optional ",x,y" tile coordinates
	/// appended.
	/// </summary>
	private const string WAA_KEY = "WAA_ID";

	/// <summary>
	/// This key holds the file id without ".json"; SaveInternal reuses it so saves land in the same
	/// file.
	/// </summary>
	private const string SAVE_ID_KEY = "__save_id";

	[Flags]
	private enum LoadFlags
	{
		None = 0x0,

		CharacterName = 0x01,
		FileName = 0x02,
		DontTeleport = 0x04,
	}

	public static string NewGame(string strNameFirst, string strNameLast, string strNameFull, bool fIsCowgirl, int meatReward, string strAnimal)
	{
		MPlayer.instance.Clear();
		MPlayer.instance.AddProperty("name", strNameFull);
		MPlayer.instance.AddProperty("firstname", strNameFirst);
		MPlayer.instance.AddProperty("lastname", strNameLast);
		// Gender is stored as 2 for cowgirl and 1 otherwise.
		MPlayer.instance.AddProperty("gender", (fIsCowgirl ? 2 : 1));
		MPlayer.instance.AddProperty("reward", meatReward);
		if (!string.IsNullOrEmpty(strAnimal))
		{
			MPlayer.instance.AddProperty("favoriteanimal", strAnimal);
		}

		// The override replaces the location lookup, so a new character is saved with that literal
		// instead of a position.
		return SaveInternal("create_character");
	}

	public static string NewGameFromSaveState(MSaveState savestate)
	{
		string strName = savestate.name;
		string strSaveId = StrGenerateCharacterSaveFile(strName);

		string strSaveFile = StrSavePathFromSaveid(strSaveId);

		// The write result is ignored, so the id is returned even if nothing was written.
		FTryWriteFile(strSaveFile, savestate.savedata);

		return strSaveId;
	}

	public static bool Save()
	{
		return (SaveInternal() != null);
	}

	public static string StrLastSaved()
	{
		// The recorded id is used only if its file still exists; otherwise the stale key is
		// dropped and the newest save on disk is chosen.
		string strLastSaved = MPlayer.instance.permaflags.GetString(LAST_SAVED_NAME_KEY, null, false);
		if (strLastSaved != null)
		{
			string strSaveFile = StrSavePathFromSaveid(strLastSaved);
			if (File.Exists(strSaveFile))
			{
				return strLastSaved;
			}

			SetLastSaved(null);
		}

		var di = new DirectoryInfo(strSavePath);
		var aryFilesSaved = di.GetFiles("save*.json");
		if ((aryFilesSaved == null) || (aryFilesSaved.Length == 0))
		{
			return null;
		}

		var df0 = aryFilesSaved[0];
		var sName = df0.Name;
		var tmNewest = df0.LastWriteTime;
		if (aryFilesSaved.Length > 1)
		{
			for (int i = 1; i < aryFilesSaved.Length; ++i)
			{
				var df = aryFilesSaved[i];
				var tm = df.LastWriteTime;
				if (tmNewest < tm)
				{
					tmNewest = tm;
					sName = df.Name;
				}
			}
		}

		// The ".json" suffix is 5 characters, so "save-Ann-1.json" becomes "save-Ann-1".
		strLastSaved = sName.Substring(0, sName.Length - 5);
		SetLastSaved(strLastSaved);
		return strLastSaved;
	}

	public static void SetLastSaved(string strName)
	{
		if (strName != null)
		{
			MPlayer.instance.permaflags.SetString(LAST_SAVED_NAME_KEY, strName);
			SavePermaflags();
		}
		else
		{
			// Removal changes only the in-memory flags; permaflags are not rewritten here.
			MPlayer.instance.permaflags.RemoveKey(LAST_SAVED_NAME_KEY);
		}
	}

	public static bool Load()
	{
		var strLastSaved = StrLastSaved();
		if (string.IsNullOrEmpty(strLastSaved))
		{
			return false;
		}

		return LoadInternal(strLastSaved, LoadFlags.FileName);
	}

	public static bool LoadCharacter(string strCharacterName)
	{
		return LoadInternal(strCharacterName, LoadFlags.CharacterName);
	}

	public static bool LoadFile(string strFile)
	{
		return LoadInternal(strFile, LoadFlags.FileName);
	}

	public static bool LoadFileNoTeleport(string strFile)
	{
		return LoadInternal(strFile, (LoadFlags.FileName | LoadFlags.DontTeleport));
	}

	public static bool DeleteSaveFile(string strFile)
	{
		return DeleteInternal(strFile, LoadFlags.FileName);
	}

	public static bool LoadPermaflags()
	{
		return LoadPermaflagsInternal();
	}

	private static string StrGenerateCharacterSaveFile(string strName)
	{
		// Ticks make repeated saves for the same name distinct, e.g.
		// "save-Ann-637000000000000000".
		return "save-" + strName + '-' + DateTime.Now.Ticks.ToString();
	}

	private static string StrSavePathFromSaveid(string strSaveId)
	{
		// Ids with or without ".json" resolve to the same path, because the extension is added
		// only when missing.
		string strSaveFile = strSavePath + '/' + strSaveId;
		if (!strSaveFile.EndsWith(".json"))
		{
			strSaveFile += ".json";
		}
		return strSaveFile;
	}

	private static string StrPermaflagsSaveFile()
	{
		var strIdentifier = SystemInfo.deviceUniqueIdentifier;
		return string.Format("{0}/permaflags-{1}.json", strSavePath, strIdentifier);
	}

	private static string strSavePath
	{
		get { return Application.persistentDataPath; }
	}

	/// <summary>
	/// Any exception is swallowed and reported only as false.
	/// </summary>
	private static bool FTryWriteFile(string strFilename, string strContents)
	{
		try
		{
			File.WriteAllText(strFilename, strContents);
		}
		catch (Exception)
		{
			return false;
		}

		return true;
	}

	private static string StrWaaSave()
	{
		string strWaaId = string.Empty;

		GameplayState gps = null;

		// A gameplay state's restore id takes precedence over the live instance; with neither, the
		// id stays empty.
		if ((WestOfLoathing.instance != null) && WestOfLoathing.instance.state_machine.HasState("gameplay"))
		{
			gps = WestOfLoathing.instance.state_machine.GetState("gameplay") as GameplayState;
			strWaaId = gps.strWaaRestore;
		}
		else if (Waa.instance != null)
		{
			strWaaId = Waa.instance.waaid;
		}
		else
		{
			Debug.LogError("No current WAA when looking for one to put into the saved game file!");
		}

		if (PlayerController.instance != null)
		{
			const float TileSize = 1.5f;
			var v3Pos = PlayerController.instance.transform.position;
			// Casts truncate toward zero; x is used directly and z is divided by the tile size.
			// Position (4.7, 0, 7.6) gives ",4,5".
			int nX = (int)v3Pos.x;
			int nY = (int)(v3Pos.z / TileSize);
			strWaaId += ("," + nX + "," + nY);
		}

		return strWaaId;
	}

	private static string SaveInternal(string strWaaOverride = null)
	{
		var jsonSave = new JSONObject(JSONObject.Type.OBJECT);

		var jsonPlayer = MPlayer.instance.Serialize();
		jsonSave.AddField(PLAYER_KEY, jsonPlayer);

		string strWaaSave;
		if (!string.IsNullOrEmpty(strWaaOverride))
		{
			strWaaSave = strWaaOverride;
		}
		else
		{
			strWaaSave = StrWaaSave();
		}

		// Only an error is logged here; the save still goes ahead.
		if (strWaaSave.EndsWith("0,0"))
		{
			Debug.LogError("BOOOOOOOOO");
		}

		jsonSave.AddField(WAA_KEY, strWaaSave);

		string strSaveId = MPlayer.instance.GetString(SAVE_ID_KEY, null);
		if (strSaveId == null)
		{
			strSaveId = StrGenerateCharacterSaveFile(MPlayer.instance.name);
		}

		string strSaveFile = StrSavePathFromSaveid(strSaveId);

		// The id is stripped after the path is built, so last-saved holds the bare id.
		if (strSaveId.EndsWith(".json"))
		{
			strSaveId = strSaveId.Substring(0, strSaveId.Length - 5);
		}

		// On a failed write the last-saved record and permaflags are left untouched.
		if (!FTryWriteFile(strSaveFile, jsonSave.ToString(true)))
		{
			return null;
		}

		SetLastSaved(strSaveId);

		if (!SavePermaflags())
		{
			return null;
		}

		return strSaveId;
	}

	private static bool SavePermaflags()
	{
		var jsonSave = MPlayer.instance.SerializePermaflags();
		string strSaveFile = StrPermaflagsSaveFile();

		if (!FTryWriteFile(strSaveFile, jsonSave.ToString(true)))
		{
			return false;
		}

		return true;
	}

	private static bool FTryReadFile(string strFilename, out string strContents)
	{
		strContents = null;
		try
		{
			strContents = File.ReadAllText(strFilename);
		}
		catch (Exception)
		{
			return false;
		}

		return true;
	}

	private static string StrFindSaveForCharacter(string strName)
	{
		string strDir = strSavePath;

		if (!Directory.Exists(strDir))
		{
			return null;
		}

		var di = new DirectoryInfo(strDir);
		var aryFilesSaved = di.GetFiles("save*.json");
		if ((aryFilesSaved == null) || (aryFilesSaved.Length == 0))
		{
			return null;
		}

		for (int i = 0; i < aryFilesSaved.Length; ++i)
		{
			string strFileName = aryFilesSaved[i].Name;
			// Only the first occurrence is tested. An index below 1 means the name is absent, or
			// that it starts the file name with no separator before it. An empty name yields index
			// 0 and is skipped.
			int nIndexOfCharacterName = strFileName.IndexOf(strName);
			if (nIndexOfCharacterName < 1)
			{
				continue;
			}

			int nIndexAfterCharacterName = nIndexOfCharacterName + strName.Length;
			if (nIndexAfterCharacterName >= strFileName.Length)
			{
				continue;
			}

			char chPrev = strFileName[nIndexOfCharacterName - 1];
			switch (chPrev)
			{
				case '-':
				case '_':
				{
					// The name must be followed by '-' or '.': "save-Ann-1.json" matches "Ann",
					// but "save-Anna-1.json" does not.
					char chNext = strFileName[nIndexAfterCharacterName];
					switch (chNext)
					{
						case '-':
						case '.':
						{
							return strFileName;
						}
					}
				}
				break;
			}
		}

		return null;
	}

	private static bool LoadInternal(string strLoadName, LoadFlags lflags)
	{
		string strFileName;
		// CharacterName is checked first, so it wins if both flags are set; with neither flag the
		// load fails.
		if ((lflags & LoadFlags.CharacterName) != 0)
		{
			strFileName = StrFindSaveForCharacter(strLoadName);
			if (strFileName == null)
			{
				return false;
			}
		}
		else if ((lflags & LoadFlags.FileName) != 0)
		{
			strFileName = strLoadName;
		}
		else
		{
			return false;
		}

		string strSaveFile = StrSavePathFromSaveid(strFileName);

		if (strFileName.EndsWith(".json"))
		{
			strFileName = strFileName.Substring(0, strFileName.Length - 5);
		}

		string strContents = null;
		if (!FTryReadFile(strSaveFile, out strContents))
		{
			return false;
		}

		if (string.IsNullOrEmpty(strContents))
		{
			return false;
		}

		// Parsing happens only after the file is read and found non-empty; a missing player
		// section fails before any state changes.
		JSONObject jsonSave = new JSONObject(strContents, -2, false, false);

		if (!jsonSave.HasField(PLAYER_KEY))
		{
			return false;
		}

		var jsonPlayer = jsonSave.GetField(PLAYER_KEY);
		// The player is restored before teleporting, so the move sees the loaded state.
		MPlayer.instance.Deserialize(jsonPlayer);

		if (((lflags & LoadFlags.DontTeleport) == 0) && jsonSave.HasField(WAA_KEY))
		{
			Waa.TeleportToSavedWaa(jsonSave.GetField(WAA_KEY).str);
		}

		MPlayer.instance.SetBool("haskeyboard", true);
		MPlayer.instance.SetBool("releasebuild", true);
		MPlayer.instance.SetBool("indiecadedemo", WestOfLoathing.INDIECADEDEMO);
		// Storing the id ties later saves to this same file.
		MPlayer.instance.SetString(SAVE_ID_KEY, strFileName);

		if ((lflags & LoadFlags.DontTeleport) == 0)
		{
			// LoadFileNoTeleport skips this, so that load does not change the last-saved record.
			SetLastSaved(strFileName);
		}

		// Runs only after a successful load, on the freshly deserialized player.
		var ctx = new ScriptContext("patchflags", MPlayer.instance, null, null, false);
		ctx.Run();

		return true;
	}

	private static bool DeleteInternal(string strDeleteName, LoadFlags lflags)
	{
		string strFileName;
		if ((lflags & LoadFlags.CharacterName) != 0)
		{
			strFileName = StrFindSaveForCharacter(strDeleteName);
			if (strFileName == null)
			{
				return false;
			}
		}
		else if ((lflags & LoadFlags.FileName) != 0)
		{
			strFileName = strDeleteName;
		}
		else
		{
			return false;
		}

		// Delete exceptions are not caught and reach the caller; only a missing file returns
		// false.
		string strSaveFile = StrSavePathFromSaveid(strFileName);
		if (!File.Exists(strSaveFile))
		{
			return false;
		}

		File.Delete(strSaveFile);

		return true;
	}

	private static bool LoadPermaflagsInternal()
	{
		var aryStrPermaflags = AstrGetFileList("permaflags*.json", FileListStyle.FullPaths);
		if ((aryStrPermaflags == null) || (aryStrPermaflags.Length == 0))
		{
			return false;
		}

		string strMyPerma = StrPermaflagsSaveFile();
		int i;
		// Moves this device's own file to index 0, so it becomes the main set if it parses; index
		// 0 needs no swap, hence the start at 1.
		for (i = 1; i < aryStrPermaflags.Length; ++i)
		{
			if (aryStrPermaflags[i] == strMyPerma)
			{
				aryStrPermaflags[i] = aryStrPermaflags[0];
				aryStrPermaflags[0] = strMyPerma;
				break;
			}
		}

		var fMainLoaded = false;
		// The first file that reads and parses becomes the main set. If the device's own file
		// fails, the next readable one takes its place.
		for (i = 0; i < aryStrPermaflags.Length; ++i)
		{
			string strPermaContents;
			if (!FTryReadFile(aryStrPermaflags[i], out strPermaContents))
			{
				continue;
			}

			JSONObject jsonPermaflags;
			try
			{
				jsonPermaflags = new JSONObject(strPermaContents, -2, false, false);
			}
			catch (Exception)
			{
				continue;
			}

			if (!fMainLoaded)
			{
				fMainLoaded = true;
				MPlayer.instance.DeserializePermaflags(jsonPermaflags);
			}
			else
			{
				var dataExtra = new MData(MData.Category.FLAGS, "extra_permaflags", jsonPermaflags.ToDictionary());
				foreach (var key in dataExtra.data.Keys)
				{
					switch (key)
					{
						case "id":
							continue;
						case "__dialog_speed__":
						case "__combat_speed__":
						case "musiclevel":
						case "sfxlevel":
						case "combataudiodisabled":
						// These settings are copied from extra files only when the main set lacks
						// them, so the main values win.
						case LAST_SAVED_NAME_KEY:
							if (!MPlayer.instance.permaflags.HasKey(key))
							{
								var str = dataExtra.GetString(key, null, false);
								if (str != null)
								{
									MPlayer.instance.permaflags.SetString(key, str);
								}
							}
							continue;
					}

					// Other keys keep the highest value across files. A key missing from the main
					// set defaults to int.MinValue, so any extra value is taken; main 3 and extra
					// 5 give 5.
					var myval = dataExtra.GetInt(key, 0);
					var mybest = MPlayer.instance.permaflags.GetInt(key, int.MinValue);
					if (myval > mybest)
					{
						MPlayer.instance.permaflags.SetInt(key, myval);
					}
				}
			}
		}

		// Reports false when no file could be read and parsed, even if files exist.
		return fMainLoaded;
	}

	public static string[] AstrGetSaveFileList()
	{
		return AstrGetFileList("save*.json", FileListStyle.BaseNames);
	}

	private enum FileListStyle
	{
		BaseNames,
		FullPaths,
	}

	/// <summary>
	/// Returns null both when no files match and when listing throws, so callers cannot tell the
	/// two apart.
	/// </summary>
	private static string[] AstrGetFileList(string strMask, FileListStyle fls)
	{
		try
		{
			var di = new DirectoryInfo(strSavePath);
			var aryFilesSaved = di.GetFiles(strMask);
			if ((aryFilesSaved == null) || (aryFilesSaved.Length == 0))
			{
				return null;
			}

			string[] aryStrSaveNames = new string[aryFilesSaved.Length];
			for (int i = 0; i < aryFilesSaved.Length; ++i)
			{
				switch (fls)
				{
					case FileListStyle.BaseNames:
						{
							string strName = aryFilesSaved[i].Name;
							if (!string.IsNullOrEmpty(aryFilesSaved[i].Extension))
							{
								// The extension is cut by its own length, so "save-Ann-1.json"
								// becomes "save-Ann-1".
								strName = strName.Substring(0, strName.Length - aryFilesSaved[i].Extension.Length);
							}
							aryStrSaveNames[i] = strName;
						}
						break;
					default:
					case FileListStyle.FullPaths:
						aryStrSaveNames[i] = aryFilesSaved[i].FullName;
						break;
				}
			}

			return aryStrSaveNames;
		}
		catch (Exception)
		{
		}
		return null;
	}

	public static int saveCount
	{
		get
		{
			try
			{
				var di = new DirectoryInfo(strSavePath);
				var aryFilesSaved = di.GetFiles("save*.json");
				if (aryFilesSaved == null)
				{
					return 0;
				}

				return aryFilesSaved.Length;
			}
			catch (Exception)
			{
			}
			return 0;
		}
	}

	/// <summary>
	/// Saves are moved into a dated "saves_" subfolder rather than erased, and permaflags files are
	/// left in place.
	/// </summary>
	public static void DeleteSaves()
	{
		string strDir = strSavePath;

		if (!Directory.Exists(strDir))
		{
			return;
		}

		var di = new DirectoryInfo(strDir);
		var aryFilesSaved = di.GetFiles("save*.json");
		if ((aryFilesSaved == null) || (aryFilesSaved.Length == 0))
		{
			return;
		}

		var tmNow = DateTime.Now;
		// Separators are replaced so the date does not create subdirectories, and ':' in the time
		// text is replaced as well.
		string strDateTime = tmNow.ToShortDateString() + "_" + tmNow.ToLongTimeString();
		strDateTime = strDateTime.Replace('/', '-').Replace('\\', '-').Replace(':', '-');

		string strSaveDir = strDir + "/saves_" + strDateTime;
		Directory.CreateDirectory(strSaveDir);
		strSaveDir += '/';

		for (int i = 0; i < aryFilesSaved.Length; ++i)
		{
			string strSrc = aryFilesSaved[i].FullName;
			string strDst = strSaveDir + aryFilesSaved[i].Name;
			File.Move(strSrc, strDst);
		}
	}
}
