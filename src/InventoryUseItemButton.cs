/*
 * A button that passes its stored script string to onClick when clicked; caption reads and writes
 * the linked Text.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class InventoryUseItemButton : MonoBehaviour {
	public Action<string> onClick;

	[SerializeField] private Text captionText;

	public string caption {
		get {
			return captionText.text;
		}

		set {
			captionText.text = value;
		}
	}

	public string script { get; set; }

	void Awake() {
		Button btn = GetComponent<Button>();
		btn.onClick.AddListener(OnClick);
	}

	void OnClick() {
		if (onClick != null) {
			onClick(script);
		}
	}
}
