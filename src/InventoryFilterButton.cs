/*
 * Shows one inventory filter as a button: setting filter swaps in its icon, and each click passes
 * this button to onClick when a listener is set.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class InventoryFilterButton : MonoBehaviour {
	public Image frameImage;
	public Image iconImage;

	public Inventory.FilterDesc filter {
		get {
			return m_fd;
		}

		set {
			m_fd = value;

			iconImage.sprite = m_fd.icon;
		}
	}

	public Action<InventoryFilterButton> onClick;

	void Awake() {
		GetComponent<Button>().onClick.AddListener(OnClick);
	}

	void OnClick() {
		if (onClick != null) {
			onClick(this);
		}
	}

	//
	// PRIVATE PROPERTIES
	//

	private Inventory.FilterDesc m_fd;
}
