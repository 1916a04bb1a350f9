/*
 * Shows one shared tooltip for whichever UI element asks, placing it beside that element's
 * rectangle and keeping it inside this object's rect. Static calls forward to the single live
 * instance and do nothing without one. A tooltip is keyed by its text key and its limits
 * rectangle: show resolves the key into text, hide clears it when either matches, and update
 * applies only when the rectangle matches the one showing.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class Tooltip : MonoBehaviour
{
	public Text tipText;
	public RectTransform tipRect;
	
	string m_str;
	Rect m_rectLimits;

	public static Tooltip instance { get; private set; }

	public static void ShowTip(string strText, Rect rectLimits)
	{
		if (instance == null)
			return;

		instance.SetTipAt(strText, rectLimits);
	}

	public static void HideTip(string strText, Rect rectLimits)
	{
		if (instance == null)
			return;

		instance.ClearTip(strText, rectLimits);
	}

	public static void UpdateTip(string strText, Rect rectLimits)
	{
		if (instance == null)
			return;

		instance.UpdateTipInternal(strText, rectLimits);
	}

	/// <summary>
	/// Turns a key into display text: "ench:x" joins the lines of bucket "ench_x" with newlines,
	/// "literal:x" returns x, and any other prefix, or a missing bucket, gives null. strKey must
	/// not be null.
	/// </summary>
	public static string StrResolveTooltip(string strKey)
	{
		const string PREFIX_ENCH = "ench:";
		const string PREFIX_LITERAL = "literal:";

		if (strKey.StartsWith(PREFIX_ENCH))
		{
			string strEnch = strKey.Substring(PREFIX_ENCH.Length);
			string strBucket = "ench_" + strEnch;

			MBucket bucket = ModelManager.GetBucket(strBucket);

			if (bucket != null)
			{
				string strTooltip = string.Join("\n", bucket.lines.ToArray());
				return strTooltip;
			}
			return null;
		}
		else if (strKey.StartsWith(PREFIX_LITERAL))
		{
			string strTooltip = strKey.Substring(PREFIX_LITERAL.Length);
			return strTooltip;
		}

		return null;
	}

	void Awake()
	{
		instance = this;
		Hide();
	}

	void OnDestroy()
	{
		instance = null;
	}

	void Hide()
	{
		gameObject.SetActive(false);
		m_str = null;
		m_rectLimits = Rect.zero;
	}

	void Show()
	{
		gameObject.SetActive(true);
	}

	void SetTipAt(string str, Rect rectLimits)
	{
		if (string.IsNullOrEmpty(str))
		{
			Hide();
			return;
		}

		// When hidden, both the text and the position count as new, so a re-shown tip is always
		// resolved and placed again.
		bool fWasActive = gameObject.activeSelf;
		bool fNewStr = !fWasActive || str != m_str;
		bool fNewLimits = !fWasActive || rectLimits != m_rectLimits;
		if (!fNewStr && !fNewLimits)
			return; // nothing to do
		
		if (fNewStr)
		{
			string strText = StrResolveTooltip(str);
			if (string.IsNullOrEmpty(strText))
			{
				// A key that resolves to nothing hides the tip instead of showing an empty box.
				Hide();
				return;
			}

			tipText.text = strText;
		}

		Show();
		m_str = str;
		m_rectLimits = rectLimits;

		if (fNewLimits)
		{
			// Forces layout so tipRect.rect has its size for the new text before it is used for
			// clamping.
			Canvas.ForceUpdateCanvases();

			RectTransform rtThis = transform as RectTransform;
			Rect rectThis = rtThis.rect;
			Vector2 pivotTip = tipRect.pivot;
			RectTransform ui = rtThis.root as RectTransform;

			float yCenterScreen = ui.TransformPoint(ui.rect.center).y;
			// A rectangle in the lower half of the screen gets its tip at its top-left corner
			// growing upward (pivot y 0); otherwise the tip hangs down from its bottom-left corner
			// (pivot y 1).
			bool fBelow = rectLimits.center.y < yCenterScreen;

			Vector2 vecTip;
			if (fBelow)
			{
				vecTip = new Vector2(rectLimits.min.x, rectLimits.max.y);
				pivotTip.y = 0;
			}
			else
			{
				vecTip = rectLimits.min;
				pivotTip.y = 1;
			}

			Rect rectRaw = tipRect.rect;
			Vector2 vecMargin;
			vecMargin.x = rectRaw.size.x * 0.5f;
			vecMargin.y = 0;

			// Converts the chosen corner into this object's local space, where rectThis and
			// tipRect's local position both live.
			vecTip = rtThis.InverseTransformPoint(vecTip);

			vecTip += vecMargin;
			vecMargin.y = fBelow ? rectRaw.height : 0;
			// Clamps the tip inside rectThis, inset by half the tip width on each side and by the
			// tip height on the bottom edge when fBelow, or on the top edge otherwise.
			vecTip = Vector2.Max(rectThis.min + vecMargin, vecTip);
			vecMargin.y = fBelow ? 0 : rectRaw.height;
			vecTip = Vector2.Min(rectThis.max - vecMargin, vecTip);

			tipRect.pivot = pivotTip;
			tipRect.localPosition = vecTip;
			m_rectLimits = rectLimits;
		}
	}

	void ClearTip(string strText, Rect rectLimits)
	{
		// Either match is enough, so a hide from the element that owns the tip clears it even if
		// its text changed.
		if (m_rectLimits == rectLimits || m_str == strText)
			Hide();
	}

	void UpdateTipInternal(string strText, Rect rectLimits)
	{
		if (m_rectLimits == rectLimits)
			SetTipAt(strText, rectLimits);
	}
}
