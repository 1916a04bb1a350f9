using UnityEngine;

/// <summary>
/// Puts the TextMesh on this object under FontSwitcher's control, as WolText does for UI text.
/// </summary>
public class WolTextMesh : MonoBehaviour
{
	TextMesh m_textmesh;
	int m_sizeBase;

	void Awake()
	{
		m_textmesh = GetComponent<TextMesh>();
		// The base size is captured once, so repeated SetFont calls apply offsets to it instead of
		// stacking.
		m_sizeBase = m_textmesh.fontSize;
		FontSwitcher.AddTextMesh(this);
	}

	void OnDestroy()
	{
		FontSwitcher.RemoveTextMesh(this);
	}

	public void SetFont(Font font, int sizeOffset)
	{
		m_textmesh.font = font;
		m_textmesh.fontSize = m_sizeBase + sizeOffset;
	}
}
