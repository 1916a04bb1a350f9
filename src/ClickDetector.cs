/*
 * Forwards pointer clicks to a UnityEvent set in the inspector, and ignores clicks made while the
 * pointer was dragging.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ClickDetector : MonoBehaviour, IPointerClickHandler
{
	[System.Serializable]
	public class ClickEvent : UnityEvent
	{ }

	[SerializeField]
	private ClickEvent m_OnClick = new ClickEvent();

	public ClickEvent onClick
	{
		get { return m_OnClick; }
	}

	public void OnPointerClick(PointerEventData ped)
	{
		if (ped.dragging)
		{
			return;
		}

		m_OnClick.Invoke();
	}
}
