/*
 * Represents one active effect in the tray: its icon, a stack count badge and a tooltip link.
 */
using UnityEngine;
using UnityEngine.UI;

public class EffectTrayButton : MonoBehaviour
{
	public Image iconImage;
	public Text countText;
	public GameObject countObject;

	/// <summary>
	/// Starts at -1 so the first count assigned differs and the badge visibility gets set.
	/// </summary>
	private int m_n = -1;

	public Sprite icon
	{
		get { return iconImage.sprite; }
		set { iconImage.sprite = value; }
	}

	public int count
	{
		get { return m_n; }
		set
		{
			if( value == m_n ) {
				return;
			}
			m_n = value;
			// Counts of one or less hide the badge; only stacks of two or more show a number.
			if( m_n <= 1 ) {
				countObject.SetActive( false );
			} else {
				countText.text = m_n.ToString();
				countObject.SetActive( true );
			}
		}
	}

	public string effectid
	{
		get;
		set;
	}

	public string tooltipText
	{
		set
		{
			Link link = GetComponentInChildren< Link >();
			if( link != null ) {
				link.href = "literal:" + value;
			}
		}
	}
}
