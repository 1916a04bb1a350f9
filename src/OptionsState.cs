using UnityEngine;

public class OptionsState : MenuOverlayState
{
	public const string NAME = "options";

	Options m_options;
	/// <summary>
	/// Guards against several close, quit or menu callbacks all firing from the same interaction.
	/// </summary>
	bool m_fDone;

	UISound m_uisndPop = UISound.OPTIONSCLOSE;

	public OptionsState() : base("options", GameStateFlags.AllowDebugOverlay)
	{
	}

	public override void OnPush()
	{
		m_options = Instantiate(Resources.Load<Options>("prefabs/ui/options"));
		m_options.transform.SetParent(UI.instance.transform, false);
		m_options.onClose += OnClose;
		m_options.onQuit += OnQuit;
		m_options.onMainMenu += OnMainMenu;
		m_options.onSurrender += OnSurrender;

		ClockState.PushPause(ClockState.Clock.World);
		Blur.Push();
		Popup.instance.ForceUntrigger();
		SoundPlayer.instance.PlayUISound(UISound.OPTIONSOPEN);
		m_fDone = false;
	}

	public override void OnPop()
	{
		SoundPlayer.instance.PlayUISound(m_uisndPop);
		Blur.Pop();
		ClockState.PopPause(ClockState.Clock.World);
		Destroy(m_options.gameObject);
	}

	public override void OnClose()
	{
		if (m_fDone) {
			return;
		}
		m_fDone = true;
		PopSelf();
	}

	void OnQuit()
	{
		if (m_fDone) {
			return;
		}

		// No close sound is played when quitting or going back to the title.
		m_uisndPop = UISound.NIL;
		m_fDone = true;
		WestOfLoathing.instance.QuitGame();
	}

	void OnMainMenu()
	{
		if (m_fDone) {
			return;
		}

		m_uisndPop = UISound.NIL;
		SoundPlayer.instance.PlayUISound(UISound.RETURNTOTITLE);
		m_fDone = true;
		// use a delay to make sure all the state changes at the end of the frame happen BEFORE we start twiddling with state
		// instead of starting that twiddling immediately this egregiously allows me to avoid setting unstarted = true in a bunch of places
		WestOfLoathing.instance.state_machine.Push(new DelayState(WestOfLoathing.instance.ReturnToTitle, 0.0f, true));
	}

	void OnSurrender()
	{
		if (m_fDone) {
			return;
		}

		// don't play click sound because we may have trounced the state machine stack by the time it happens
		PopSelf();
		// The state is popped before the surrender, and m_fDone is not set here.
		CombatState.ForceSurrender();
	}
}
