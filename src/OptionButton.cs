using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A dialog's option row: a button with its caption. image is the button's art, which the silent
/// movie dialog gives its fade-to-white material.
/// </summary>
public class OptionButton : MonoBehaviour
{
	public Button button;
	public WolText text;
	public Image image;
}
