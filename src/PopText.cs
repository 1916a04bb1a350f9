/*
 * Floating combat text pinned to a world point. `Trigger` stamps the time and group and stacks the
 * text above the live texts of the same group. `LateUpdate` then bounces and fades it, and
 * destroys it after `lifeTime` world seconds. A static map from group number to instances counts
 * the live texts for stacking, and the shadow copy gets the text with colour tags stripped.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class PopText : MonoBehaviour
{
	public Text foreground;
	public Text shadow;

	Vector3 m_posTrigger;
	float m_dYIndex;
	double m_tTrigger;
	float m_dVy;
	float m_vY;
	float m_dY;
	int m_cBounce;
	public float bounceTime = 0.25f;
	public float bounceHeight = 30f;
	public float bounceDecay = 0.5f;
	public int bounceCount = 2;
	public float lifeTime = 1f;

	int m_nGroup = -1;

	static Regex RE_RICHTEXT_COLOR = new Regex(@"<\s*color[^>]*>([^<]*)</\s*color\s*>");

	static Dictionary<int, List<PopText> > s_mpNgroupAryPoptext = new Dictionary<int, List<PopText> >();

	/// <summary>
	/// Repeatedly replaces the first matching colour tag pair with its inner text until nothing
	/// matches. For example, "&lt;color=red&gt;12&lt;/color&gt; dmg" becomes "12 dmg". Because the
	/// inner text may not contain '&lt;', nested pairs are removed innermost first over successive
	/// passes.
	/// </summary>
	public static string StrStripRichText(string strIn)
	{
		string strOut = strIn;
		for(;;)
		{
			Match m = RE_RICHTEXT_COLOR.Match(strOut);
			if (m == null || m.Length == 0) { break; }
			strOut = strOut.Substring(0, m.Index) + strOut.Substring(m.Groups[1].Index, m.Groups[1].Length) + strOut.Substring(m.Index + m.Length);
		}
		return strOut;
	}

	public string text
	{
		get { return foreground.text; }
		set
		{
			foreground.text = value;
			// The shadow drops colour markup so it keeps its own colour instead of copying the
			// foreground tints.
			shadow.text = StrStripRichText(value);
		}
	}

	static void RememberPoptext(int nGroup, PopText poptext)
	{
		// Negative groups, including the -1 default, are never stored, so texts without a group
		// never stack.
		if (nGroup < 0) { return; }
		List<PopText> aryPoptext;
		if (!s_mpNgroupAryPoptext.TryGetValue(nGroup, out aryPoptext))
		{
			aryPoptext = new List<PopText>();
			s_mpNgroupAryPoptext[nGroup] = aryPoptext;
		}
		aryPoptext.Add(poptext);
	}

	static void ForgetPoptext(int nGroup, PopText poptext)
	{
		List<PopText> aryPoptext;
		if (!s_mpNgroupAryPoptext.TryGetValue(nGroup, out aryPoptext)) { return; }
		aryPoptext.Remove(poptext);
	}

	static int CPoptextCur(int nGroup)
	{
		List<PopText> aryPoptext;
		if (!s_mpNgroupAryPoptext.TryGetValue(nGroup, out aryPoptext)) { return 0; }
		// Destroyed or inactive entries are pruned first, so the count reflects only live texts.
		for (int i = aryPoptext.Count - 1; i >= 0; i--)
		{
			if (aryPoptext[i] != null && aryPoptext[i].isActiveAndEnabled) { continue; }
			aryPoptext.RemoveAt(i);
		}
		return aryPoptext.Count;
	}

	public void Trigger(Vector3 posWorld, string str, int nGroup)
	{
		transform.SetParent(UI.instance.transform, false);
		m_tTrigger = ClockState.T(ClockState.Clock.World);
		m_posTrigger = posWorld;
		int cCur = CPoptextCur(nGroup);
		// Each live text in the group pushes this one up by one text height; two live texts of
		// height 30 put it 60 higher.
		m_dYIndex = cCur * foreground.rectTransform.rect.height;
		text = str;
		// Gravity is derived from `bounceHeight` and `bounceTime`. The defaults 30 and 0.25 give
		// 1920 and a launch speed of 240, so the first arc lasts 0.25 s and peaks at 15.
		m_dVy = bounceHeight / (bounceTime * bounceTime * 0.25f);
		m_vY = bounceTime * 0.5f * m_dVy;
		m_dY = 0f;
		m_cBounce = 0;
		m_nGroup = nGroup;
		RememberPoptext(nGroup, this);
	}

	void LateUpdate()
	{
		float t = (float)(ClockState.T(ClockState.Clock.World) - m_tTrigger);
		if (t >= lifeTime)
		{
			ForgetPoptext(m_nGroup, this);
			Destroy(gameObject);
			return;
		}
		Camera cam = Camera.current;
		if (cam == null)
		{
			cam = Camera.main;
			if (cam == null)
			{
				return;
			}
		}
		float uT = t / lifeTime;
		// Fade out over the last 20% of the lifetime
		float aAlpha = Mathf.Min(1f, 1f - (uT - 0.8f) * 5f);
		Color col = foreground.color;
		col.a = aAlpha;
		foreground.color = col;
		col = shadow.color;
		col.a = aAlpha;
		shadow.color = col;
		// Bounce up and decay a couple of times
		if (m_cBounce < bounceCount)
		{
			float dt = ClockState.Dt(ClockState.Clock.World);
			m_vY -= m_dVy * dt;
			float dY = m_vY * dt;
			m_dY += dY;
			// Dropping below zero counts as a bounce. The height and velocity are reflected and
			// scaled by `bounceDecay` (0.5 halves them), and the final allowed bounce pins the
			// text at rest.
			if (m_dY < 0)
			{
				m_cBounce++;
				if (m_cBounce == bounceCount)
				{
					m_dY = 0f;
					m_vY = 0f;
					m_dVy = 0f;
				}
				else
				{
					m_dY = -m_dY * bounceDecay;
					m_vY = -m_vY * bounceDecay;
				}
			}
		}
		// The screen position is recomputed from the stored world point every frame, so the text
		// follows camera movement.
		Vector3 posScreen = RectTransformUtility.WorldToScreenPoint(Camera.main, m_posTrigger);
		posScreen.y += m_dY + m_dYIndex;
		transform.position = posScreen;
	}
}
