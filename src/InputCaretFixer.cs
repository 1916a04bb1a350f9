/*
 * Moves an InputField's caret object by offset the first time the field is selected.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class InputCaretFixer : MonoBehaviour, ISelectHandler
{
	public Vector2 offset;

	private bool m_fAlreadyFixed;

	public void OnSelect( BaseEventData eventData )
	{
		if( m_fAlreadyFixed ) {
			return;
		}

		RectTransform rtf = transform.Find( name + " Input Caret" ) as RectTransform;
		// If the caret child is not there yet, the flag stays clear and a later select tries
		// again.
		if( rtf == null ) {
			return;
		}
		m_fAlreadyFixed = true;

		rtf.Translate( offset );
	}
}
