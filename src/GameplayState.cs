/*
 * On push, swaps off the default camera, spawns the world prefab, optionally loads a save, spawns
 * the player and parents the overlay and effects trays to the world tray. On exit it records the
 * player position for the current teleport target, and on pop it tears all of this down.
 */
using UnityEngine;

public class GameplayState : GameState
{
	public const string NAME = "gameplay";

	string m_strSave;

	GameObject m_gobjOverlay;
	GameObject m_gobjEffects;
	Waa m_waa;
	PlayerController m_player;

	public GameplayState() : base("gameplay", GameStateFlags.AllowDebugOverlay)
	{
		m_strSave = null;
	}

	public GameplayState(string strSave) : base("gameplay", GameStateFlags.AllowDebugOverlay)
	{
		m_strSave = strSave;
	}

	public string strWaaRestore { get { return Waa.waareqTeleport.waaid; } }
	public override bool FTryGetWaareq(ref WaaRequest waareq) { waareq = Waa.waareqTeleport; return true; }

	public override void OnPush()
	{
		WestOfLoathing.instance.DisableDefaultCamera();
		m_waa = Instantiate(WestOfLoathing.instance.waaPrefab);
		if (!string.IsNullOrEmpty(m_strSave)) {
			// The save loads after the world prefab exists and before the player is spawned.
			SavedGame.LoadFile(m_strSave);
			Waa.FadeUINextTeleport();
		}
		m_player = Instantiate(WestOfLoathing.instance.playerPrefab);

		m_gobjOverlay = Instantiate(Resources.Load<GameObject>("prefabs/ui/overlay_buttons"));
		m_gobjOverlay.transform.SetParent(UI.worldTrayParent, false);
		m_gobjEffects = Instantiate(Resources.Load<GameObject>("prefabs/ui/effects_tray"));
		m_gobjEffects.transform.SetParent(UI.worldTrayParent, false);
	}

	public override void OnUpdate()
	{
		WestOfLoathing.HandleMenuKeys();
	}

	public override void OnExit()
	{
		// remember the last teleport point
		Waa.TeleportWithPoint(Waa.waareqTeleport.waaid, m_player.transform.position, true);
	}

	public override void OnPop()
	{
		// Autosaving comes first, so the save runs while the player and world objects still exist.
		WestOfLoathing.AutoSave();
		Destroy(m_gobjOverlay);
		Destroy(m_gobjEffects);
		Destroy(m_waa.gameObject);
		Destroy(m_player.gameObject);
		MPlayer.instance.Clear();
		WestOfLoathing.instance.EnableDefaultCamera();
	}
}
