/*
 * Sets the static instance on Awake; after its script runs it closes if the context exited, or
 * otherwise adds a closing OK button when no options exist.
 */
using UnityEngine;
using UnityEngine.UI;

public class InventoryPopup : Dialog {
	public static InventoryPopup instance { get; private set; }

	private void Awake() {
		instance = this;
	}

	protected override void OnTrigger() {
	}

	protected override void OnUntrigger() {
	}

	protected override void OnPostRunScript() {
		if (m_context != null && m_context.isExited) {
			ForceUntrigger();
			return;
		}

		if (!hasOptions) {
			AddButton(optionPrefab, "ok", () => {
				ForceUntrigger();
			}, "OK");
		}
	}
}
