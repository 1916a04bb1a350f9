/*
 * Runs a video options panel for resolution, fullscreen and quality. The resolution dropdown lists
 * only modes that fit the current display, and in fullscreen only those near its aspect ratio;
 * m_mpIoptionIres maps each dropdown entry back to its index in Screen.resolutions. Testing
 * applies the chosen mode and shows a countdown window, and Update restores the original mode if
 * the countdown ends first. The static ForceReasonableResolution shrinks an oversize startup mode
 * to fit the display and reapplies the stored vsync setting.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class VideoOptions : MonoBehaviour
{
	const string PREFS_VSYNC_COUNT = "vsync_count";

	public GameObject mainWindow;
	public Dropdown resolutionDropdown;
	public Toggle fullscreenToggle;
	public Toggle linuxFpsLockToggle;
	public Dropdown qualityDropdown;
	public GameObject confirmWindow;
	public Text confirmCountdownText;
	public string confirmCountdownFormat;
	public System.Action onClose;
	public int confirmCountdownTimeout = 5;
	[Range(1, 1.5f)]
	public float resolutionMatchFudge = 1.05f; // screens cropping off a few pixels around the edges are still considered a match, if nothing better is available

	Resolution m_resOriginal;
	bool m_fFullscreenOriginal;
	Resolution[] m_aRes;
	bool m_fFullscreen;
	int m_wDisplay;
	int m_hDisplay;
	List<string> m_aryStrQuality;
	int m_iOption = -1;
	Dictionary<int, int> m_mpIoptionIres = new Dictionary<int, int>();
	double m_tEndTest;

	/// <summary>
	/// The confirm window's active flag is the testing state, and setting it swaps which of the two
	/// windows is visible.
	/// </summary>
	public bool isTesting
	{
		get { return confirmWindow.activeSelf; }
		private set
		{
			confirmWindow.SetActive(value);
			mainWindow.SetActive(!value);
		}
	}

	void Awake()
	{
		// Looks up the current mode in the supported list to get its refresh rate; if it is not
		// listed, the current size is kept with refresh rate 0.
		m_aRes = Screen.resolutions;

		bool fFound = false;
		for (int iRes = 0; iRes < m_aRes.Length; iRes++)
		{
			if (m_aRes[iRes].width == Screen.width && m_aRes[iRes].height == Screen.height)
			{
				m_resOriginal = m_aRes[iRes];
				fFound = true;
				break;
			}
		}

		if (!fFound)
		{
			m_resOriginal.width = Screen.width;
			m_resOriginal.height = Screen.height;
			m_resOriginal.refreshRate = 0;
		}

		m_fFullscreenOriginal = Screen.fullScreen;
		fullscreenToggle.isOn = m_fFullscreenOriginal;

		linuxFpsLockToggle.gameObject.SetActive(false);

		UpdateResolutionDropdown();

		m_aryStrQuality = new List<string>(QualitySettings.names);
		if (m_aryStrQuality.Count > 0)
		{
			qualityDropdown.AddOptions(m_aryStrQuality);
			int iQuality = QualitySettings.GetQualityLevel();
			qualityDropdown.value = iQuality;
		}
		else
		{
			qualityDropdown.gameObject.SetActive(false);
		}

		isTesting = false;
	}

	void Update()
	{
		if (isTesting)
		{
			double t = ClockState.T(ClockState.Clock.Realtime);
			if (t >= m_tEndTest)
			{
				isTesting = false;
				SetResolution(m_resOriginal, m_fFullscreenOriginal);
			}
			else
			{
				// Rounds up so the display never shows 0: 4.3 seconds left shows 5 and 0.2 shows
				// 1.
				int tLeft = (int)(m_tEndTest - t) + 1;
				confirmCountdownText.text = string.Format(confirmCountdownFormat, tLeft);
			}
		}
		else
		{
			// in case the window is moved to a smaller screen, update resolution options
			int w, h;
			GetDisplaySize(out w, out h);
			// Rebuilds the list only when the display size changes, since a move to another screen
			// can change which modes fit.
			if (w != m_wDisplay || h != m_hDisplay)
				UpdateResolutionDropdown();
		}
	}

	static void SetResolution(Resolution res, bool fFullscreen)
	{
		Screen.SetResolution(res.width, res.height, fFullscreen, res.refreshRate);
	}

	/// <summary>
	/// Reports the system size of the display the main camera targets, falling back to the main
	/// display when there is no camera or its index is out of range.
	/// </summary>
	static void GetDisplaySize(out int w, out int h)
	{
		w = Screen.width;
		h = Screen.height;

		Display disp = Display.main;

		// not really sure which display technically we should be reporting
		Camera camera = Camera.main;
		if (camera != null)
		{
			int iDisp = camera.targetDisplay;

			if (iDisp >= 0 && iDisp < Display.displays.Length)
			{
				disp = Display.displays[iDisp];
			}
		}

		w = disp.systemWidth;
		h = disp.systemHeight;
	}

	static string StrFromWidthHeight(int w, int h)
	{
		return string.Format("{0}x{1}", w, h);
	}

	static string StrFromRes(Resolution res)
	{
		return StrFromWidthHeight(res.width, res.height);
	}

	public static void ForceReasonableResolution()
	{
		bool f = Screen.fullScreen;
		int w = Screen.width; // Screen.width/height/fullScreen are all available before Start()
		int h = Screen.height;
		int wDisplay, hDisplay;
		GetDisplaySize(out wDisplay, out hDisplay);

		// As such, we'll check to see if the configured resolution is reasonable and overriddable.

		int wNew = w;
		int hNew = h;
		// Scales down keeping the aspect ratio, with integer division truncating: 2560x1440 on a
		// 1920x1080 display becomes 1920x1080, and 3000x1000 on that display becomes 1920x640.
		if (wNew > wDisplay)
		{
			hNew = hNew * wDisplay / wNew;
			wNew = wDisplay;
		}
		if (hNew > hDisplay)
		{
			wNew = wNew * hDisplay / hNew;
			hNew = hDisplay;
		}

		if (f)
		{
			// Resize to nearest fullscreen resolution
			Resolution[] aRes = Screen.resolutions;

			if (aRes != null && aRes.Length > 0)
			{
				int iMatch = -1;
				int diffMatch = 0;
				for (int iRes = 0; iRes < aRes.Length; iRes++)
				{
					// Picks the listed mode closest by width difference plus height difference; on
					// a tie the earlier mode is kept.
					int diff = Mathf.Abs(wNew - aRes[iRes].width) + Mathf.Abs(hNew - aRes[iRes].height);
					if (iMatch < 0 || diff < diffMatch)
					{
						iMatch = iRes;
						diffMatch = diff;
					}
				}

				if (iMatch >= 0)
				{
					wNew = aRes[iMatch].width;
					hNew = aRes[iMatch].height;
				}
			}
		}

		// Resolution is changed only when the computed size differs, with refresh rate 0.
		if (wNew != w || hNew != h)
		{
			Screen.SetResolution(wNew, hNew, f, 0);
		}

		RestoreVsync();
	}

	static void RestoreVsync()
	{
		// Defaults to 1 when nothing was stored.
		QualitySettings.vSyncCount = PlayerPrefs.GetInt(PREFS_VSYNC_COUNT, 1);
	}

	void UpdateResolutionDropdown()
	{
		string strOriginalRes;
		// Keeps the current choice across rebuilds by remembering its label, or the original
		// mode's label before any choice exists.
		if (m_iOption >= 0 && m_iOption < resolutionDropdown.options.Count)
		{
			strOriginalRes = resolutionDropdown.options[m_iOption].text;
		}
		else
		{
			strOriginalRes = StrFromRes(m_resOriginal);
		}

		GetDisplaySize(out m_wDisplay, out m_hDisplay);
		m_iOption = -1;
		int iBest = -1;
		int goodness = int.MaxValue;
		List<string> aryStrRes = new List<string>();
		for (int iRes = 0; iRes < m_aRes.Length; iRes++)
		{
			Resolution r = m_aRes[iRes];
			if (r.width > m_wDisplay || r.height > m_hDisplay)
				continue; // display cannot support this resolution

			if (m_fFullscreen)
			{
				float aspectIdeal = r.width / (float)r.height;
				float aspectDisplay = m_wDisplay / (float)m_hDisplay;
				// In fullscreen a mode's aspect must be within the fudge factor of the display's:
				// for a 16:9 display (1.778) and fudge 1.05, aspects from about 1.693 to 1.867
				// pass, so 1280x1024 (1.25) is dropped.
				if (aspectIdeal > resolutionMatchFudge * aspectDisplay)
					continue;
				if (aspectIdeal * resolutionMatchFudge < aspectDisplay)
					continue;
			}

			m_mpIoptionIres[aryStrRes.Count] = iRes;

			string strRes = StrFromRes(r);

			if (strRes == strOriginalRes)
			{
				m_iOption = aryStrRes.Count;
			}
			else
			{
				// Among modes other than the remembered one, the closest to the display size
				// becomes the fallback selection.
				int difference = Mathf.Abs(r.width - m_wDisplay) + Mathf.Abs(r.height - m_hDisplay);
				if (iBest < 0 || difference < goodness)
				{
					goodness = difference;
					iBest = aryStrRes.Count;
				}
			}

			aryStrRes.Add(strRes);
		}

		// An empty list still shows the current screen size, added without writing a map entry in
		// this pass.
		if (aryStrRes.Count == 0)
			aryStrRes.Add(StrFromWidthHeight(Screen.width, Screen.height));

		resolutionDropdown.ClearOptions();
		resolutionDropdown.AddOptions(aryStrRes);
		if (m_iOption < 0)
			m_iOption = iBest;
		if (m_iOption >= 0)
			resolutionDropdown.value = m_iOption;
	}

	public void OnResolutionChanged(int iRes)
	{
		m_iOption = iRes;
	}

	public void OnFullscreenToggleChanged(bool f)
	{
		m_fFullscreen = f;
		UpdateResolutionDropdown();
	}

	public void OnLimitFpsToggleChanged(bool f)
	{
		PlayerPrefs.SetInt(PREFS_VSYNC_COUNT, QualitySettings.vSyncCount);
		RestoreVsync();
	}

	public void OnQualityChanged(int iQuality)
	{
		// Skips reapplying an unchanged level. Quality levels carry their own vsync setting, so
		// vsync from prefs is reapplied after a change.
		if (QualitySettings.GetQualityLevel() == iQuality)
			return;

		QualitySettings.SetQualityLevel(iQuality);
		RestoreVsync();
	}

	public void OnTest()
	{
		if (m_iOption < 0 || m_iOption >= m_aRes.Length)
		{
			OnClose();
			return;
		}

		int iRes;
		if (!m_mpIoptionIres.TryGetValue(m_iOption, out iRes))
		{
			OnClose();
			return;
		}

		Resolution r = m_aRes[iRes];

		// Picking the current mode with the same fullscreen state just closes without a test.
		if (r.width == m_resOriginal.width && r.height == m_resOriginal.height && m_fFullscreen == m_fFullscreenOriginal)
		{
			OnClose();
			return;
		}

		SetResolution(r, m_fFullscreen);
		// Measured on the real-time clock, so the countdown runs even when game clocks are paused.
		m_tEndTest = ClockState.T(ClockState.Clock.Realtime) + confirmCountdownTimeout;
		isTesting = true;
	}

	public void OnConfirm()
	{
		// Does not revert; only the timeout in Update restores the original mode.
		OnClose();
	}

	public void OnClose()
	{
		if (onClose != null)
			onClose();
	}
}
