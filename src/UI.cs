/*
 * Gives global access to the main UI canvas and its speech-bubble and world-tray parents through a
 * static instance that the first awakened UI claims and clears only itself on destroy. The static
 * accessors dereference the instance and need one to exist; ExecuteInEditMode makes this work in
 * the editor as well.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class UI : MonoBehaviour
{
	public Sprite[] dialogCorners;
	public Transform speechBubble;
	public Transform worldTray;

	public static Transform uiParent { get { return instance.transform; } }
	public static Transform speechBubbleParent { get { return instance.speechBubble; } }
	public static Transform worldTrayParent { get { return instance.worldTray; } }

	public static UI instance { get; private set; }

	void Awake()
	{
		if (instance == null)
		{
			instance = this;
		}
	}

	void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}
}
