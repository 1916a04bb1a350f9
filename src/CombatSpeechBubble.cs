/*
 * Shows a screen-space speech bubble that follows a world transform and destroys itself once
 * `timeout` world-clock seconds have passed since it was triggered. `Trigger` adds a line of text,
 * moves the bubble under the shared UI bubble parent and starts tracking the transform.
 * `LateUpdate` then re-projects the tracked point every frame and flips the bubble to the left or
 * right of that point, depending on where it falls relative to the parent's origin. A static list
 * holds the live bubbles so `DestroyAll` can remove them in one call.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class CombatSpeechBubble : MonoBehaviour
{
	public Transform textParent;
	public Text textPrefab;
	public Transform background;
	public float timeout = 5f;
	public int sideSwitchSlack = 20;

	double m_tTrigger;
	Transform m_xfmTrack;
	Vector3 m_dPosWorld;
	Vector3 m_dPos;
	bool m_fRightSide;

	/// <summary>
	/// `Awake` adds each bubble and `OnDestroy` removes it, so the list tracks bubbles that have
	/// not been destroyed yet.
	/// </summary>
	static List<CombatSpeechBubble> s_arySpeechbub = new List<CombatSpeechBubble>();

	public static void DestroyAll()
	{
		for (int iBub = s_arySpeechbub.Count - 1; iBub >= 0; iBub--)
		{
			CombatSpeechBubble bub = s_arySpeechbub[iBub];
			Destroy(bub.gameObject);
		}
		// `Destroy` is deferred to the end of the frame, so the list is cleared here rather than
		// waiting for each `OnDestroy` to remove its entry.
		s_arySpeechbub.Clear();
	}

	void Awake()
	{
		s_arySpeechbub.Add(this);
	}

	void OnDestroy()
	{
		s_arySpeechbub.Remove(this);
	}

	public void ClearText()
	{
		while (textParent.childCount > 0)
		{
			Transform child = textParent.GetChild(0);
			// Detaching first lowers `childCount` at once; `Destroy` alone is deferred, so without
			// this the loop would never see the count drop.
			child.SetParent(null, false);
			Destroy(child.gameObject);
		}
	}

	public void AddText(string strText)
	{
		Text textNew = Instantiate<Text>(textPrefab);
		textNew.text = strText;
		textNew.transform.SetParent(textParent);
	}

	public void Trigger(Transform xfmWorld, string str)
	{
		Trigger(xfmWorld, str, Vector3.zero);
	}

	public void Trigger(Transform xfmWorld, string str, Vector3 dPosWorld)
	{
		AddText(str);
		m_dPosWorld = dPosWorld;
		// The bubble's starting local position is kept as an offset from the projected screen
		// point. It is read before reparenting with `worldPositionStays` false.
		m_dPos = transform.localPosition;
		transform.SetParent(UI.speechBubbleParent, false);
		m_xfmTrack = xfmWorld;
		m_tTrigger = ClockState.T(ClockState.Clock.World);
		UpdatePosition(true);
	}

	void LateUpdate()
	{
		if (ClockState.T(ClockState.Clock.World) > m_tTrigger + timeout)
		{
			Destroy(gameObject);
			return;
		}
		UpdatePosition(false);
	}

	void UpdatePosition(bool fFirstTime)
	{
		if (m_xfmTrack == null)
		{
			return;
		}
		Vector3 posWorld = m_xfmTrack.position + m_dPosWorld;
		Vector3 posScreen = RectTransformUtility.WorldToScreenPoint(Camera.main, posWorld);
		Vector3 posParent = transform.parent.InverseTransformPoint(posScreen);
		// This is hysteresis around the parent's origin. On the first placement the split is at x
		// = 0. Afterwards a right-side bubble must move below -20 to switch left, and a left-side
		// one must reach 20 to switch right. With slack 20, a right-side bubble at x = -10 stays
		// right.
		float uRightThreshold = fFirstTime ? 0f : m_fRightSide ? -sideSwitchSlack : sideSwitchSlack;
		if (posParent.x < uRightThreshold)
		{
			SetSide(false);
		}
		else
		{
			SetSide(true);
		}
		transform.localPosition = posParent + m_dPos;
	}

	void SetSide(bool fRight)
	{
		// `m_fRightSide` starts false, so the prefab's own layout counts as the left arrangement.
		// The offset, padding, background scale and pivot are mirrored together so they stay
		// consistent with each other.
		if (m_fRightSide == fRight) { return; }
		m_fRightSide = fRight;
		m_dPos.x = -m_dPos.x;
		VerticalLayoutGroup layout = GetComponent<VerticalLayoutGroup>();
		int cch = layout.padding.left;
		layout.padding.left = layout.padding.right;
		layout.padding.right = cch;
		Vector3 vecScale = background.localScale;
		vecScale.x = -vecScale.x;
		background.localScale = vecScale;
		RectTransform rtrans = transform as RectTransform;
		Vector2 posPivot;
		posPivot.x = m_fRightSide ? 1f : 0f;
		posPivot.y = rtrans.pivot.y;
		rtrans.pivot = posPivot;
	}
}
