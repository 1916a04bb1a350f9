/*
 * Sways an object around its starting local position on two independent sine waves, one for x and
 * one for y, each ranging ±maxDrift. With driftPeriod.x 4 and phaseShift.x 0, the x offset is
 * maxDrift at t = 1 and back to zero at t = 2.
 */
using UnityEngine;

public class UIDrift : MonoBehaviour
{
	public float maxDrift = 10;
	public Vector2 driftPeriod = Vector2.one;
	public Vector2 phaseShift = Vector3.zero;

	Vector3 m_posBase;

	void Start()
	{
		m_posBase = transform.localPosition;
	}

	void Update()
	{
		float t = Time.time;
		Vector3 posNew = m_posBase;
		posNew.x += Mathf.Sin(2 * Mathf.PI * (phaseShift.x + (t / driftPeriod.x))) * maxDrift;
		posNew.y += Mathf.Sin(2 * Mathf.PI * (phaseShift.y + (t / driftPeriod.y))) * maxDrift;
		transform.localPosition = posNew;
	}
}
