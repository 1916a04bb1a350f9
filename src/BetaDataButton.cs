/*
 * Shows one of three child objects by polling the model loader each frame: busy while a
 * remote-version check or reload runs, active when remote JSON, asset or sfx data is newer,
 * inactive otherwise. When the state changes, it rewrites the visible object's link href from a
 * format string filled with the local and remote version text.
 */
using UnityEngine;

public class BetaDataButton : MonoBehaviour
{
	public GameObject activeObject;
	public GameObject inactiveObject;
	public GameObject busyObject;
	public string activeTooltip;
	public string inactiveTooltip;
	public string busyTooltip;

	enum State
	{
		Nil,
		Busy,
		Inactive,
		Active,
	}
	/// <summary>
	/// Starts as Nil, so the first Update always gets past SetState's change check.
	/// </summary>
	State m_state;

	void Update()
	{
		if (ModelLoader.Instance.isCheckingRemoteVersion || ModelLoader.Instance.isReloading) {
			SetState(State.Busy);
		}
		else if (ModelLoader.Instance.isRemoteJsonNewer || ModelLoader.Instance.isRemoteAssetsNewer || ModelLoader.Instance.isRemoteSfxNewer) {
			SetState(State.Active);
		}
		else {
			SetState(State.Inactive);
		}
	}

	void UpdateTooltip(GameObject gobjRoot, string strFormat)
	{
		if (gobjRoot == null) {
			return;
		}
		Link link = gobjRoot.GetComponentInChildren<Link>();
		if (link == null) {
			return;
		}
		string strVersion;
		ModelLoader.VersionData ver = ModelLoader.Instance.versionRemote;
		strVersion = ver.StrDisplay();
		string strLocalVersion = ModelLoader.Instance.VerHighestLocal().StrDisplay();
		// {0} in the format gets the highest local version and {1} gets the remote one.
		link.href = string.Format(strFormat, strLocalVersion, strVersion);
	}

	void SetState(State state)
	{
		// Toggling objects and rewriting the link happen only on a change, not every frame.
		if (m_state == state) {
			return;
		}
		m_state = state;
		if (activeObject != null) {
			activeObject.SetActive(m_state == State.Active);
		}
		if (inactiveObject != null) {
			inactiveObject.SetActive(m_state == State.Inactive);
		}
		if (busyObject != null) {
			busyObject.SetActive(m_state == State.Busy);
		}
		switch (m_state) {
		case State.Busy: UpdateTooltip(busyObject, busyTooltip); break;
		case State.Active: UpdateTooltip(activeObject, activeTooltip); break;
		case State.Inactive: UpdateTooltip(inactiveObject, inactiveTooltip); break;
		}
	}

	public void RefreshServerVersion()
	{
		ModelLoader.Instance.AsyncGetRemoteVersion();
	}

	public void ReloadData()
	{
		WestOfLoathing.instance.state_machine.Push(new ReloadState(TFN.Nil, TFN.Nil, TFN.Nil));
	}
}
