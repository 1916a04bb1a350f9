/*
 * Dropdown that plays the button-select sound when its list opens, as the blocker is created, and
 * again when it closes and the blocker is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

public class WolDropdown : Dropdown
{
	protected override GameObject CreateBlocker(Canvas rootCanvas)
	{
		SoundPlayer.ButtonSelect();
		return base.CreateBlocker(rootCanvas);
	}

	protected override void DestroyBlocker(GameObject gobj)
	{
		base.DestroyBlocker(gobj);
		SoundPlayer.ButtonSelect();
	}
}
