/*
 * Fills a journal view by running the "journal" script once in Start. Each SAY command becomes a
 * new Text under contentParent, and other commands are only logged. isAvailable is always false.
 */
using UnityEngine;
using UnityEngine.UI;

public class Journal : MonoBehaviour {
	public delegate void del_onClose();

	public static bool isAvailable {
		get {
			return false;
		}
	}

	public Transform contentParent;
	public Text sayPrefab;

	public del_onClose onClose;

	public void CloseButton() {
		if (onClose != null) {
			onClose();
		}
	}

	void Start() {
		using (var ectx = new ScriptContext("journal", MPlayer.instance, Waa.instance.waa, null, false)) {
			ectx.handleCommand = HandleCommand;
			ectx.Run();
		}
	}

	bool HandleCommand(MEvalContext ectx, MCommand cmd) {
		switch (cmd.op) {
		case MCommand.Op.SAY: {
				Text text = (Text)Object.Instantiate(sayPrefab);
				text.transform.SetParent(contentParent, false);
				string strText = cmd.StrArgSay();
				text.text = strText;
				break;
			}
		default:
			Debug.Log("Unhandled script command [" + cmd + "] in journal");
			break;
		}

		// Returns true for every command, including the ones that are only logged.
		return true;
	}
}
