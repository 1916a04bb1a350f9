using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A dialog's option row for a line the player says (sayoption): a button with the line.
/// </summary>
public class OptionSay : MonoBehaviour
{
	public Button button;
	public WolText text;
}
