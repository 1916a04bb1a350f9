/*
 * Shows video options and handles menu keys unless the panel reports it is testing. Pops when the
 * panel closes.
 */
using UnityEngine;

public class VideoOptionsState : MenuOverlayState
{
	public const string NAME = "video_options";

	VideoOptions m_vidopt;

	public VideoOptionsState() : base("video_options", GameStateFlags.AllowDebugOverlay)
	{
	}

	public override void OnPush()
	{
		m_vidopt = Instantiate(Resources.Load<VideoOptions>("prefabs/ui/video_options"));
		// Unlike the other overlays, this one is parented under uiParent rather than the UI
		// instance.
		m_vidopt.transform.SetParent(UI.uiParent, false);
		m_vidopt.onClose += OnCloseUI;
	}

	public override void OnUpdate()
	{
		if (m_vidopt.isTesting) {
			return;
		}
		WestOfLoathing.HandleMenuKeys();
	}

	public override void OnPop()
	{
		Destroy(m_vidopt.gameObject);
		m_vidopt = null;
	}

	void OnCloseUI()
	{
		PopSelf();
	}
}
