/*
 * Declares no members; its only effect is requiring a CanvasGroup on its object.
 */
using UnityEngine;

[RequireComponent( typeof( CanvasGroup ) )]
public class HideUI : MonoBehaviour
{
}
