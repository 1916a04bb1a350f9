/*
 * Runs a character creator operated by shooting targets. Start subscribes OnHitShootable to every
 * NamedShootable and target rail under Waa.instance. Each hit id changes gender, animal, names or
 * meat reward, opens a name prompt, or ends the screen through onFinished (true for play, false
 * for back). UpdateInfo copies the current name and reward into the UI after each change, Update
 * rebuilds the portrait when a change flags it, and toggling isActivated slides the camera with a
 * coroutine.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

public class CharacterCreatorShootingGallery : MonoBehaviour
{
	const string PROMPT_STYLE = "prompt_charactername";

	static string[] s_aStrRicochet = new string[]{
		"rico01",
		"rico02",
		"rico03",
		"rico04",
		"rico05",
		"rico06",
		"rico07",
		"rico08",
	};

	[Serializable] public struct AnimalInfo
	{
		public string animal;
		public string girlNames;
		public string boyNames;
	}
	public AnimalInfo[] animalNames;
	public string lastNameBucket = "%cc_cowboylastname%";
	public string firstNamePrompt;
	public string lastNamePrompt;
	public DialogPrompt promptPrefab;
	public Text firstNameText;
	public Text lastNameText;
	public DigitSprites reward;
	public PortraitBuilder portrait;
	public int minMeatReward = 500;
	public int maxMeatReward = 1250;
	public int minDuckReward = 1;
	public int maxDuckReward = 15;
	public int minBullseyeReward = 10;
	public int maxBullseyeReward = 30;
	public float minCameraMoveSpeed = 1f;
	public ShootingGalleryTargetRail railRewardNotification;
	public int meatRewardNotificationThreshold = 2000;
	public ShootingGalleryTargetRail.Target[] rewardNotificationTargets;
	public Action<bool> onFinished;

	IEnumerator m_ienMoveCamera;
	int m_iAnimal;
	Gender m_gender;
	/// <summary>
	/// First names per animalNames entry, indexed by m_iAnimal; allocated on the first re-roll.
	/// </summary>
	string[] m_aStrNameGirl;
	string[] m_aStrNameBoy;
	string m_strNameLastCowgirl;
	string m_strNameLastCowboy;
	int m_meatReward;
	DialogPrompt m_promptCur;
	bool m_fPortraitNeedsUpdating = true;

	bool m_fActivated;

	public int duckReward
	{
		get
		{
			// Unity's int Random.Range excludes the maximum, so the defaults give 1 to 14.
			return UnityEngine.Random.Range(minDuckReward, maxDuckReward);
		}
	}

	public int bullseyeReward
	{
		get
		{
			return UnityEngine.Random.Range(minBullseyeReward, maxBullseyeReward);
		}
	}

	public bool isCowgirl
	{
		get
		{
			return m_gender == Gender.Cowgirl;
		}
	}

	public string fullName
	{
		get
		{
			return firstName + " " + lastName;
		}
	}

	public string firstName
	{
		get
		{
			return (m_gender != Gender.Cowgirl) ? m_aStrNameBoy[m_iAnimal] : m_aStrNameGirl[m_iAnimal];
		}
	}

	public string lastName
	{
		get
		{
			return (m_gender != Gender.Cowgirl) ? m_strNameLastCowboy : m_strNameLastCowgirl;
		}
	}

	public int meatReward
	{
		get
		{
			return m_meatReward;
		}
	}

	public string animal
	{
		get
		{
			// Entry 0 reports no animal; it is the entry the gender buttons select.
			return (m_iAnimal >= 1) ? animalNames[m_iAnimal].animal : null;
		}
	}

	void Start()
	{
		NamedShootable[] aNamedShootables = Waa.instance.GetComponentsInChildren<NamedShootable>();
		if (aNamedShootables != null)
		{
			for (int i = 0; i < aNamedShootables.Length; ++i)
			{
				aNamedShootables[i].onHit += OnHitShootable;
			}
		}

		ShootingGalleryTargetRail[] aRails = Waa.instance.GetComponentsInChildren<ShootingGalleryTargetRail>();
		if (aRails != null)
		{
			for (int i = 0; i < aRails.Length; ++i)
			{
				aRails[i].onHitTarget += OnHitShootable;
			}
		}

		Randomize();
	}

	void RandomizeName()
	{
		ChooseNewRandomNames();
		UpdateInfo();
	}

	void Randomize()
	{
		ChooseNewRandomNames();
		m_gender = UnityEngine.Random.Range(0,2) == 0 ? Gender.Cowgirl : Gender.Cowboy;

		m_meatReward = UnityEngine.Random.Range(minMeatReward, maxMeatReward);

		UpdateInfo();
	}

	void ChooseNewRandomNames()
	{
		// The arrays are sized once from animalNames, and every call re-rolls all entries,
		// overwriting names typed in the prompt.
		if (m_aStrNameBoy == null)
		{
			m_aStrNameBoy = new string[animalNames.Length];
			m_aStrNameGirl = new string[animalNames.Length];
		}

		for (int i = 0; i < animalNames.Length; ++i)
		{
			m_aStrNameBoy[i] = MCommand.MadlibString(animalNames[i].boyNames);
			m_aStrNameGirl[i] = MCommand.MadlibString(animalNames[i].girlNames);
		}

		m_strNameLastCowgirl = MCommand.MadlibString(lastNameBucket);
		// Both last names are rolled separately, so switching gender shows a different surname.
		m_strNameLastCowboy = MCommand.MadlibString(lastNameBucket);
	}

	void UpdateInfo()
	{
		firstNameText.text = firstName;
		lastNameText.text = lastName;
		reward.number = m_meatReward;
	}

	bool isActivated
	{
		get
		{
			return m_fActivated;
		}

		set
		{
			// Only a real change moves the camera: to x 1024 when activated, back to 256 when not.
			if (value == m_fActivated)
				return;

			m_fActivated = value;

			if (m_fActivated)
			{
				MoveCamera(1024f);
			}
			else
			{
				MoveCamera(256f);
			}
		}
	}

	public void Activate()
	{
		isActivated = true;
	}

	void Update()
	{
		if (!isActivated)
			return;

		if (ClockState.IsPaused(ClockState.Clock.World))
			return;

		if (Controls.ui.GetKeyDown(KeyCode.Escape))
			GoBack();

		if (m_fPortraitNeedsUpdating)
		{
			m_fPortraitNeedsUpdating = false;
			if (portrait != null)
			{
				// Rebuilt at most once per frame however many hits flagged it, then set to the
				// creator's gender.
				portrait.ConfigureFromData(null);
				//	If new gender, change it
				portrait.SetGender(m_gender);
			}
		}
	}

	void MoveCamera(float xGoal)
	{
		if (m_ienMoveCamera != null)
		{
			// Stops the previous slide so two coroutines never drive the camera at once.
			StopCoroutine(m_ienMoveCamera);
		}

		m_ienMoveCamera = IenMoveCamera(xGoal);
		StartCoroutine(m_ienMoveCamera);
	}

	IEnumerator IenMoveCamera(float xGoal)
	{
		Camera cam = Waa.instance.GetComponentInChildren<Camera>();
		if (cam == null)
			yield break;

		Vector3 posCur = cam.transform.position;
		while(Mathf.Abs(posCur.x - xGoal) > minCameraMoveSpeed)
		{
			yield return new WaitForEndOfFrame();
			float dT = ClockState.Dt(ClockState.Clock.World);
			// Remaining distance shrinks to 10% per second of world time; 768 units away with a
			// 0.5 s frame leaves about 243.
			float xNext = xGoal + (posCur.x - xGoal) * Mathf.Pow(0.1f, dT);
			if (Mathf.Abs(posCur.x - xNext) < minCameraMoveSpeed)
			{
				//	If we're averaging within 1 pixel per second, just move a minimum of 1 pixel/s
				xNext = posCur.x + minCameraMoveSpeed * Mathf.Sign(xNext - posCur.x);
			}

			posCur.x = xNext;
			cam.transform.position = posCur;
		}

		// The loop stops once within minCameraMoveSpeed of the goal, so the camera snaps the rest
		// of the way.
		posCur.x = xGoal;
		cam.transform.position = posCur;

		yield return null;
	}

	void OnHitShootable(string strId)
	{
		Debug.Log("Shootable [" + strId + "] hit");
		// Every hit, including unknown ids, plays one of the eight ricochet sounds.
		SoundPlayer.instance.PlaySound(s_aStrRicochet[UnityEngine.Random.Range(0, s_aStrRicochet.Length)]);

		if (strId != null)
		{
			switch(strId)
			{
			case "play":
				onFinished(true);
				break;

			case "back":
				GoBack();
				break;

			case "dice":
				Randomize();
				// The dice also re-roll gender, so the portrait must be rebuilt.
				m_fPortraitNeedsUpdating = true;
				break;

			case "female":
				m_gender = Gender.Cowgirl;
				// Choosing a gender resets the animal to entry 0 and re-rolls the names.
				m_iAnimal = 0;
				m_fPortraitNeedsUpdating = true;
				RandomizeName();
				break;

			case "male":
				m_gender = Gender.Cowboy;
				m_iAnimal = 0;
				m_fPortraitNeedsUpdating = true;
				RandomizeName();
				break;

			case "duck":
				m_meatReward += duckReward;
				break;

			case "bullseye":
				m_meatReward += bullseyeReward;
				break;

			case "firstname":
				PromptCharacterName(true);
				break;

			case "lastname":
				PromptCharacterName(false);
				break;

			default:
				bool fPass = false;
				for (int i = 0; i < animalNames.Length; ++i)
				{
					if (strId == animalNames[i].animal)
					{
						fPass = true;
						m_iAnimal = i;
						RandomizeName();
						break;
					}
				}

				if (!fPass)
				{
					//	Failing all else, check for default meat shots
					int iDefault;
					// Any other numeric id is a meat shot that adds its value, so "250" adds 250
					// and a negative id subtracts.
					if (int.TryParse(strId, out iDefault))
					{
						m_meatReward += iDefault;
					}
				}
				break;
			}
		}

		if (meatReward >= meatRewardNotificationThreshold)
		{
			// The reference check keeps the rail from being forced again on every later hit while
			// the reward stays above the threshold.
			if (railRewardNotification != null && railRewardNotification.specialTargetSequence != rewardNotificationTargets)
			{
				railRewardNotification.specialTargetSequence = rewardNotificationTargets;
				railRewardNotification.ForceSpecialTargetNext();
			}
		}
		else if (railRewardNotification != null && railRewardNotification.specialTargetSequence == rewardNotificationTargets)
		{
			// Below the threshold the sequence is cleared only while it is still the notification
			// one, leaving any other sequence in place.
			railRewardNotification.specialTargetSequence = null;
		}

		UpdateInfo();
	}

	void GoBack()
	{
		isActivated = false;
		onFinished(false);
	}

	void PromptCharacterName(bool fFirst)
	{
		// Only one prompt at a time; m_promptCur is cleared when the prompt is filled.
		if (m_promptCur != null)
			return;

		DialogPrompt promptChild = (DialogPrompt)Instantiate(promptPrefab);
		promptChild.transform.SetParent(UI.uiParent,false);

		promptChild.Configure(PROMPT_STYLE);
		promptChild.defaultOutput = fFirst ? firstName : lastName;
		promptChild.text = fFirst ? firstNamePrompt : lastNamePrompt;
		promptChild.onFilled += (strResponse) =>
		{
			// m_gender and m_iAnimal are read when the answer arrives, so the name goes to the
			// character selected at that moment.
			if (fFirst)
			{
				switch(m_gender)
				{
				case Gender.Cowgirl:
					m_aStrNameGirl[m_iAnimal] = strResponse;
					break;

				default:
				case Gender.Cowboy:
					m_aStrNameBoy[m_iAnimal] = strResponse;
					break;
				}
			}
			else
			{
				switch(m_gender)
				{
				default:
				case Gender.Cowgirl:
					m_strNameLastCowgirl = strResponse;
					break;

				case Gender.Cowboy:
					m_strNameLastCowboy = strResponse;
					break;
				}
			}

			UpdateInfo();

			m_promptCur = null;
		};

		m_promptCur = promptChild;
	}
}
