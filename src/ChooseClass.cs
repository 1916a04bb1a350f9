/*
 * Shows class-choice buttons until the player has a "class" key. A button stores its number under
 * tempClassFlag and runs the confirm script. While the key exists and no dialog is triggered,
 * Update invokes onChose every frame and hides the buttons.
 */
using System;
using UnityEngine;

public class ChooseClass : MonoBehaviour {
	public GameObject classButtons;

	public Action onChose;

    public string tempClassFlag = "classchoice";
    public string confirmScriptName = "cre_confirmclass";
	
	public void OnClassButton(int classchoice)
	{
		if(MPlayer.instance == null)
		{
			return;
		}

        MPlayer.instance.SetInt(tempClassFlag, classchoice);
		ScriptContext ctxDecide = new ScriptContext(confirmScriptName, MPlayer.instance, (MWaa)null, (MData)null, false);
        ctxDecide.Run();
	}

	public void Update()
	{
		bool isShowing = true;
		if (Dialog.instance.isTriggered)
		{
			isShowing = false;
		}
		else if(MPlayer.instance != null && MPlayer.instance.HasKey("class"))
		{
			if (onChose != null)
			{
				onChose();
			}
			isShowing = false;
		}

		if(classButtons.activeSelf != isShowing)
		{
			classButtons.SetActive(isShowing);
		}
	}
}
