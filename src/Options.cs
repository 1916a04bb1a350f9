using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The options panel: volume sliders and the toggles listed by MOptions, all written to the
/// player (SoundPlayer applies the volumes each frame), and buttons for close, video options,
/// main menu, quit and, in combat only, surrender.
/// </summary>
public class Options : MonoBehaviour
{
	public Action onClose;
	public Action onMainMenu;
	public Action onQuit;
	public Action onSurrender;

	public Slider sfxSlider;
	public Slider musicSlider;
	public Toggle togglePrefab;
	public Transform toggleParent;
	public Button closeButton;
	public Button videoOptionsButton;
	public Button mainMenuButton;
	public Button quitButton;
	public Button surrenderButton;

	void Awake()
	{
		MPlayer player = MPlayer.instance;
		// Volumes are percentages, 0 to 100.
		sfxSlider.minValue = musicSlider.minValue = 0;
		sfxSlider.maxValue = musicSlider.maxValue = 100;
		sfxSlider.value = player.sfxLevel;
		musicSlider.value = player.musicLevel;
		sfxSlider.onValueChanged.AddListener(v => { player.sfxLevel = (int)v; SoundPlayer.instance.PlayUISound(UISound.SFXTEST); });
		musicSlider.onValueChanged.AddListener(v => player.musicLevel = (int)v);

		bool fTitle = WestOfLoathing.instance.state_machine.HasState(TitleStateWaa.NAME);
		foreach (OptionInfo optinfo in MOptions.optionInfo) {
			// An option shows once unlocked (or always); on the title screen only "title" options,
			// in combat only "combat" options.
			if (!(optinfo.always || player.FHasOption(optinfo.flag)) || (fTitle && !optinfo.title) || (CombatState.isActive && !optinfo.combat)) {
				continue;
			}
			player.SetHasSeenOption(optinfo.flag);
			Toggle tgl = Instantiate(togglePrefab, toggleParent);
			tgl.name = optinfo.flag;
			OptionInfo oi = optinfo;
			tgl.isOn = player.GetBool(oi.flag, false, false) != oi.invert;
			ShowOption(tgl, oi);
			tgl.onValueChanged.AddListener(f => {
				// "always" options outlive the game, so they go to the perma flags.
				MData data = oi.always ? player.permaflags : player;
				data.SetBool(oi.flag, f != oi.invert);
				ShowOption(tgl, oi);
			});
		}

		mainMenuButton.gameObject.SetActive(!fTitle);
		surrenderButton.gameObject.SetActive(CombatState.isActive);
		closeButton.onClick.AddListener(() => Fire(onClose));
		mainMenuButton.onClick.AddListener(() => Fire(onMainMenu));
		quitButton.onClick.AddListener(() => Fire(onQuit));
		surrenderButton.onClick.AddListener(() => Fire(onSurrender));
		videoOptionsButton.onClick.AddListener(() => {
			SoundPlayer.instance.PlayUISound(UISound.SETTINGSOPEN);
			WestOfLoathing.instance.PushStateByName(VideoOptionsState.NAME);
		});
	}

	static void ShowOption(Toggle tgl, OptionInfo oi)
	{
		Text label = tgl.GetComponentInChildren<Text>();
		if (label != null) {
			label.text = oi.displayName;
		}
		Link link = tgl.GetComponentInChildren<Link>();
		if (link != null) {
			link.href = "literal:" + (tgl.isOn ? oi.tooltipChecked : oi.tooltipUnchecked);
		}
	}

	static void Fire(Action action)
	{
		if (action != null) {
			action();
		}
	}
}
