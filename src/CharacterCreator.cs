/*
 * Runs a character-creation screen. On start it picks a random gender, names and slider values,
 * and keeps separate first and last names for each gender so the poster shows the pair for the
 * current gender. Every slider change recomputes meatReward from per-slider quadratic curves with
 * random control points. A gender change flags the portrait for an update, which Update applies
 * once the portrait prefab is ready, and any change shows a timed rendering overlay. Play and Back
 * forward to delegates the caller supplies.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class CharacterCreator : MonoBehaviour
{
	public PrefabView portraitPrefabView;
	public GameObject renderingOverlay;
	public RectTransform renderingSpinner;
	public Text posterName;
	public DigitSprites posterReward;
	public Image cowboySelected;
	public Image cowgirlSelected;
	public InputField firstNameInput;
	public Text firstNameText;
	public InputField lastNameInput;
	public Text lastNameText;
	public Text[] sliderLabels;
	public Slider[] sliders;

	public Action onPlayButton;
	public Action onBackButton;

	private string m_strNameFirstCowboy = "Bob";
	private string m_strNameLastCowboy = "Earp";
	private string m_strNameFirstCowgirl = "Alice";
	private string m_strNameLastCowgirl = "Calhoun";

	/// <summary>
	/// Control points for the reward curves, three per slider: slider i uses entries 3*i to 3*i+2.
	/// RandomizeSliders fills them.
	/// </summary>
	private float[] m_aG;

	public float spinnerSpeed = 360;
	public float renderTime = 1.5f;
	/// <summary>
	/// Cleared only once the portrait instance and both components exist, so the update is retried
	/// every frame until then.
	/// </summary>
	private bool m_fPortraitNeedsUpdating;
	private bool m_fRerender;
	private double m_tPortraitUpdateDone;

	public bool isCowgirl { get; private set; }
	public int meatReward { get; private set; }
	public Vector2 rewardBezier = Vector2.up;

	private void Start()
	{
		// Listeners are added before RandomizeSliders, so the random values it sets already
		// recompute the reward. The direct call after it computes the reward once more and passes
		// an argument that is ignored.
		foreach (Slider slider in sliders)
		{
			slider.onValueChanged.AddListener(OnSliderChanged);
		}

		RandomizeGender();
		RandomizeName();
		RandomizeSliders();
		OnSliderChanged(0.0f);
	}

	private void Update()
	{
		if (m_fPortraitNeedsUpdating)
		{
			// A rerender is requested every frame while the update is pending, which keeps pushing
			// the overlay end time forward until the portrait is configured.
			m_fRerender = true;

			if (portraitPrefabView != null)
			{
				GameObject instance = portraitPrefabView.prefabInstance;
				if (instance != null)
				{
					AvatarConfigurator ac = instance.GetComponentInChildren<AvatarConfigurator>();
					PlayerAvatar pa = instance.GetComponentInChildren<PlayerAvatar>();
					if (ac != null && pa != null)
					{
						m_fPortraitNeedsUpdating = false;

						Gender gender = isCowgirl ? Gender.Cowgirl : Gender.Cowboy;
						ac.avatarConfiguration.gender = gender;
						ac.avatarConfiguration.face = pa.SprFaceNormal(gender);
					}
				}
			}
		}

		if(m_fRerender)
		{
			m_fRerender = false;
			// Example: with renderTime 1.5 and a world time of 10, the overlay shows until 11.5.
			m_tPortraitUpdateDone = ClockState.T(ClockState.Clock.World) + renderTime;
		}

		if (ClockState.T(ClockState.Clock.World) < m_tPortraitUpdateDone)
		{
			renderingOverlay.SetActive(true);

			Vector3 rot = renderingSpinner.localEulerAngles;
			// The spinner turns spinnerSpeed degrees per world-clock second, so 360 gives one turn
			// per second.
			rot.z += ClockState.Dt(ClockState.Clock.World) * spinnerSpeed;
			renderingSpinner.localEulerAngles = rot;
		}
		else
		{
			renderingOverlay.SetActive(false);
		}
	}

	public void RandomizeGender()
	{
		// The integer overload of Range excludes the upper bound, so this yields 0 or 1 with equal
		// chance.
		if (UnityEngine.Random.Range(0, 2) == 0)
		{
			OnCowgirlButton();
		}
		else
		{
			OnCowboyButton();
		}
	}

	public void OnCowboyButton()
	{
		isCowgirl = false;
		UpdateGenderUI();
	}

	public void OnCowgirlButton()
	{
		isCowgirl = true;
		UpdateGenderUI();
	}

	/// <summary>
	/// Quadratic Bezier through p[i0], p[i0+1] and p[i0+2] at parameter u. Example: u 0.5 with
	/// points 1, 2, 3 gives 0.25 + 1 + 0.75 = 2. For u from 0 to 1 the result is a weighted
	/// average, so it stays between the smallest and largest point.
	/// </summary>
	private float Bezier(float u, float[] p, int i0)
    {
		return p[i0]*(1.0f - u)*(1.0f - u) + p[i0+1]*2.0f*(1 - u)*u + p[i0+2]*u*u;
    }

	public void OnSliderChanged(float gIgnored)
	{
		meatReward = 0;
		for (int i = 0, c = sliders.Length; i < c; ++i)
		{
			// u is the value as a fraction of maxValue. The int cast truncates each curve's value
			// toward zero before it is added.
			float u = sliders[i].value / sliders[i].maxValue;
			meatReward += (int)Bezier(u, m_aG, 3*i);
		}

		posterReward.number = meatReward;
		m_fRerender = true;
	}

	private void UpdateGenderUI()
	{
		Color c;
		c = cowboySelected.color;
		// Only alpha changes, so the selected image shows fully and the other is hidden.
		c.a = isCowgirl ? 0.0f : 1.0f;
		cowboySelected.color = c;

		c = cowgirlSelected.color;
		c.a = isCowgirl ? 1.0f : 0.0f;
		cowgirlSelected.color = c;

		// firstName and lastName read the stored pair for the gender just set, so both displays
		// switch with it.
		ShowFirstName();
		ShowLastName();

		UpdatePosterName();

		m_fPortraitNeedsUpdating = true;
	}

	public void RandomizeName()
	{
		// Both genders get fresh names, so a later gender switch shows a random name instead of
		// the field default.
		RandomizeFirstName(true);
		RandomizeFirstName(false);
		RandomizeLastName(true);
		RandomizeLastName(false);

		UpdatePosterName();
	}

	private void ShowFirstName()
	{
		if(firstNameInput != null)
		{
			firstNameInput.text = firstName;
		}

		if(firstNameText != null)
		{
			firstNameText.text = firstName;
		}
	}

	private void ShowLastName()
	{
		if (lastNameInput != null)
		{
			lastNameInput.text = lastName;
		}

		if(lastNameText != null)
		{
			lastNameText.text = lastName;
		}
	}

	private void RandomizeFirstName(bool fCowgirl)
	{
		if(fCowgirl)
		{
			m_strNameFirstCowgirl = MCommand.MadlibString("%cc_cowgirlfirstname%");
		}
		else
		{
			m_strNameFirstCowboy = MCommand.MadlibString("%cc_cowboyfirstname%");
		}

		ShowFirstName();
	}

	private void RandomizeLastName(bool fCowgirl)
	{
		if(fCowgirl)
		{
			m_strNameLastCowgirl = MCommand.MadlibString("%cc_cowboylastname%");
		}
		else
		{
			m_strNameLastCowboy = MCommand.MadlibString("%cc_cowboylastname%");
		}

		ShowLastName();
	}

	public string fullname
	{
		get { return firstName + " " + lastName; }
	}

	public string firstName
	{
		get { return isCowgirl ? m_strNameFirstCowgirl : m_strNameFirstCowboy; }
	}

	public string lastName
	{
		get { return isCowgirl ? m_strNameLastCowgirl : m_strNameLastCowboy; }
	}

	public void OnFirstNameInputChanged()
	{
		// An empty field is refilled with a random name, and RandomizeFirstName writes that name
		// back into the input. Otherwise the text is stored for the current gender only.
		string strInput = firstNameInput.text;
		if (string.IsNullOrEmpty(strInput))
		{
			RandomizeFirstName(isCowgirl);
		}
		else
		{
			if (isCowgirl)
			{
				m_strNameFirstCowgirl = strInput;
			}
			else
			{
				m_strNameFirstCowboy = strInput;
			}
		}

		UpdatePosterName();
		if(firstNameText != null)
		{
			firstNameText.text = firstName;
		}
	}

	public void OnLastNameInputChanged()
	{
		string strInput = lastNameInput.text;
		if (string.IsNullOrEmpty(strInput))
		{
			RandomizeLastName(isCowgirl);
		}
		else
		{
			if (isCowgirl)
			{
				m_strNameLastCowgirl = strInput;
			}
			else
			{
				m_strNameLastCowboy = strInput;
			}
		}

		UpdatePosterName();
		if(lastNameText != null)
		{
			lastNameText.text = lastName;
		}
	}

	private void UpdatePosterName()
	{
		if(posterName != null)
		{
			posterName.text = fullname;
		}
	}

	public void RandomizeSliders()
	{
		// The control points must be filled before slider values are set, because each value
		// change triggers OnSliderChanged, which reads them. Each point lies between
		// rewardBezier.x and rewardBezier.y.
		m_aG = new float[sliders.Length * 3];
		for(int i = 0; i < m_aG.Length; i++)
		{
			m_aG[i] = UnityEngine.Random.Range(rewardBezier.x, rewardBezier.y);
		}

		foreach (Slider slider in sliders)
		{
			slider.value = UnityEngine.Random.Range(slider.minValue, slider.maxValue);
		}

		for(int i = 0, c = sliderLabels.Length; i < c; ++i)
        {
			string strKey;

			// Keys are 1-based, so for example label 0 builds "%cc_slider1% %cc_measure%".
			if (i == (c - 1))
			{
				strKey = "%cc_slider" + (1 + i) + "%"; // doesn't have the measurements
			}
			else
			{
				strKey = "%cc_slider" + (1 + i) + "% %cc_measure%";
			}

			Text text = sliderLabels[i];
			text.text = MCommand.MadlibString(strKey);
		}
	}

	public void OnPlayButton()
	{
		// Both buttons do nothing when no delegate is assigned.
		if (onPlayButton != null)
		{
			this.onPlayButton();
		}
	}

	public void OnBackButton()
	{
		if (onBackButton != null)
		{
			onBackButton.Invoke();
		}
	}
}
