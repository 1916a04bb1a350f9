/*
 * Keeps the camera at its start position plus the current shake offset, and freezes it while world
 * time does not advance.
 */
using UnityEngine;

public class CameraCombat : MonoBehaviour {

	Vector3 m_posBase;
	CameraShake m_camshake = new CameraShake();

	// Use this for initialization
	void Start () {
		m_posBase = transform.position;
	}
	
	void LateUpdate () {
		float dT = ClockState.Dt(ClockState.Clock.World);
		if (dT <= 0f)
			return;

		transform.position = m_posBase + m_camshake.DposUpdateShake();
	}
}
