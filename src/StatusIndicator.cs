/*
 * Shows a status effect's icon and numeric value on a sprite and a text mesh, updating each only
 * when its value changes.
 */
using UnityEngine;

public class StatusIndicator : MonoBehaviour
{
	public SpriteRenderer iconRenderer;
	public TextMesh valueText;

	string m_strEffect;
	int m_nValue;

	public string statusEffect
	{
		get { return m_strEffect; }
		set
		{
			// The comparison ignores case. An effect unknown to `StatusEffects` keeps the previous
			// icon.
			if (string.Compare(m_strEffect, value, true) == 0)
			{
				return;
			}
			m_strEffect = value;
			StatusEffectInfo info = StatusEffects.GetInfo(m_strEffect);
			if (info != null)
			{
				iconRenderer.sprite = SpriteLoader.SpriteParticleForName(info.spriteName, -1f);
			}
		}
	}

	public int statusValue
	{
		get { return m_nValue; }
		set
		{
			// `m_nValue` starts at 0, so setting 0 first leaves the text as authored.
			if (m_nValue == value)
			{
				return;
			}
			m_nValue = value;
			if (valueText != null)
			{
				valueText.text = m_nValue.ToString();
			}
		}
	}
}
