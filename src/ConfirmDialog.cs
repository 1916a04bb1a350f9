/*
 * Fills a yes/no dialog's texts and reports the choice through onConfirm. A null or empty no-label
 * hides the no button, and Init never shows it again.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class ConfirmDialog : MonoBehaviour {
    public Text titleText;
    public Text messageText;
    public Text yesText;
	public Text noText;
    public GameObject noButton;

    public Action<bool> onConfirm;

    public void Init(string strTitle, string strMessage, string strYes, string strNo)
    {
        titleText.text = strTitle;
        messageText.text = strMessage;
		yesText.text = strYes;
		noText.text = strNo;

		if(string.IsNullOrEmpty(strNo))
        {
			noButton.SetActive(false);
		}
	}

	public void Confirm(bool f)
	{
		if(onConfirm != null)
        {
			onConfirm(f);
		}
	}
}
