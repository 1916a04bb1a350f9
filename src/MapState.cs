/*
 * Picks a scrolling or static map prefab from the player's stored map id, and fades or blurs the
 * world to match. OnEnter reveals the map and runs the deferred transition script. OnUpdate pops
 * when the map closes, and while a scrolling map is travelling it fills in the teleport request
 * that FTryGetWaareq returns. With fadeUIFirst set, popping goes through a zero-delay DelayState
 * so the fade finishes first.
 */
using UnityEngine;

public class MapState : MenuOverlayState
{
	public const string NAME = "map";
	public const string KEY_MAP = "map";

	GameObject m_gobjMap;
	MapScroll m_mapscroll;
	bool m_fReadyToPop;
	WaaRequest m_waareq = WaaRequest.None;

	/// <summary>
	/// Looks up the map here, before push, to choose flags: a scrolling map fades the world and
	/// sets fadeUIFirst, while anything else, including a missing map id, blurs it.
	/// </summary>
	public MapState() : base("map", GameStateFlags.AllowDebugOverlay | GameStateFlags.BlurWorld)
	{
		string strMapId = MPlayer.instance.GetString(KEY_MAP);
		bool fScrolling = false;
		fadeUIFirst = false;
		if (!string.IsNullOrEmpty(strMapId)) {
			MMap mmap = MMap.MapFind(strMapId);
			fScrolling = mmap != null && mmap.isScrolling;
		}
		if (fScrolling) {
			// if all we're doing is scrolling then fade the world not blur it
			AddFlags(GameStateFlags.FadeWorld);
			fadeUIFirst = true;
		}
		else {
			AddFlags(GameStateFlags.BlurWorld);
		}
	}
	public override bool FTryGetWaareq(ref WaaRequest waareq) { waareq = m_waareq; return true; }

	public bool fadeUIFirst { get; private set; }

	static public bool isMapAvailable
	{
		get {
			if (Waa.instance == null || Waa.instance.suppressMap) {
				return false;
			}
			string strMapId = MPlayer.instance.GetString(KEY_MAP);
			if (string.IsNullOrEmpty(strMapId)) {
				return false;
			}
			return true;
		}
	}

	public override void OnPush()
	{
		string strMapId = MPlayer.instance.GetString(KEY_MAP);
		if (!string.IsNullOrEmpty(strMapId)) {
			MMap mmap = MMap.MapFind(strMapId);
			if (mmap != null && mmap.isScrolling) {
				MapScroll mapscroll = Instantiate(Resources.Load<MapScroll>("prefabs/ui/map_scrolling"));
				mapscroll.mapId = strMapId;
				mapscroll.onClose += OnClose;
				m_gobjMap = mapscroll.gameObject;
				m_mapscroll = mapscroll;
			}
			else {
				Map map = Instantiate(Resources.Load<Map>("prefabs/ui/map"));
				map.mapId = strMapId;
				map.onClose += OnClose;
				m_gobjMap = map.gameObject;
			}
			m_gobjMap.transform.SetParent(UI.instance.transform, false);
		}
		Popup.instance.ForceUntrigger();
		SoundPlayer.instance.PlayUISound(UISound.MAPOPEN);
	}

	public override void OnEnter()
	{
		// revealing the map at this point won't exec any triggered scripts because they'll get delayed till state transitions
		// so we need to run this here
		if (m_gobjMap != null) {
			m_gobjMap.SetActive(true);
		}
		else {
			// No map object was created because the map id was empty, so the pop is scheduled for
			// the next update.
			m_fReadyToPop = true;
		}
		Waa.RunPostTransitionScript();
	}

	public override void OnUpdate()
	{
		// Nothing runs while a dialog is triggered, not even a pending pop.
		if (Dialog.instance.isTriggered) {
			return;
		}
		if (m_fReadyToPop) {
			GetPopped();
			return;
		}
		if (ClockState.IsPaused(ClockState.Clock.Dialog)) {
			return;
		}

		if (m_mapscroll) {
			m_mapscroll.UpdateState();
			if (m_mapscroll.isTravelling) {
				// call waa restore
				m_waareq.waaid = m_mapscroll.waaidTravel;
				m_waareq.uid = m_mapscroll.GetInstanceID();
				m_waareq.flags = WaaRequestFlags.SuppressTitleCard;
			}
		}

		if (m_mapscroll != null && m_mapscroll.isTravelling) {
			return;
		}

		// Fading maps close only on M or Escape; other maps use the shared menu key handling.
		if (fadeUIFirst) {
			if (Controls.ui.GetKeyDown(KeyCode.M) || Controls.ui.GetKeyDown(KeyCode.Escape)) {
				GetPopped();
			}
		}
		else {
			WestOfLoathing.HandleMenuKeys();
		}
	}

	public override void OnExit()
	{
		if (m_gobjMap != null) {
			// ignore input while deactivating
			m_gobjMap.SetActive(false);
		}
	}

	public override void OnPop()
	{
		SoundPlayer.instance.PlayUISound(UISound.MAPCLOSE);
		if (m_gobjMap != null) {
			Destroy(m_gobjMap);
		}
		MPlayer.instance.ClearNewMapLocations();
	}

	void GetPopped()
	{
		if (fadeUIFirst) {
			// push a pause so we don't pop till the fade is complete
			WestOfLoathing.instance.state_machine.Push(new DelayState(PopSelf, 0.0f, true));
		}
		else {
			PopSelf();
		}
	}

	public override void OnClose()
	{
		m_fReadyToPop = true;
	}
}
