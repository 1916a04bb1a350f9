/*
 * Dialog shown at the top of the screen that disables UI keys while triggered, pushing and popping
 * the disable once per trigger, and hides its content parent whenever a script run leaves it with
 * no children.
 */
using UnityEngine;
using UnityEngine.UI;

public class TopTitlePopup : Dialog
{
	public static TopTitlePopup instance { get; private set; }

	void Awake()
	{
		instance = this;
	}

	protected override void OnTrigger()
	{
		// Checked before the base marks the dialog triggered, so the push happens once and pairs
		// with the single pop in OnUntrigger.
		if (!isTriggered)
		{
			Controls.PushDisableUIKeys();
			m_fNoGutters = true;
		}
	}

	protected override void OnUntrigger()
	{
		if (isTriggered)
		{
			Controls.PopDisableUIKeys();
		}
	}

	protected override void OnPostRunScript()
	{
		if (isTriggered && contentParent != null)
		{
			contentParent.gameObject.SetActive(contentParent.childCount > 0);
		}

		base.OnPostRunScript();
	}
}
