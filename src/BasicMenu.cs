/*
 * Relays a named UI button press to whichever handler subscribed.
 */
using System;
using UnityEngine;

public class BasicMenu : MonoBehaviour
{
	public Action<string> onButton;

	public void OnButton(string strName)
	{
		if (onButton != null) {
			onButton(strName);
		}
	}
}
