using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A dialog's option row for a line the player says with an icon beside it (sayoption with an
/// icon argument): a button, the icon and the line.
/// </summary>
public class OptionsIconAndSay : MonoBehaviour
{
	public Button button;
	public Image icon;
	public WolText text;
}
