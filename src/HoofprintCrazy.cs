/*
 * Hoofprint variant that starts at a random angle and, with probability spinProbability, keeps
 * spinning at a random rate.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class HoofprintCrazy : Hoofprint
{
	public Transform hoofprintTransform;
	public Vector2 startAngleRange;

	[Range( 0f, 1f )]
	public float spinProbability;
	public Vector2 spinRateRange;

	bool m_fSpin;
	float m_wSpin;

	void Start()
	{
		m_fSpin = UnityEngine.Random.Range( 0f, 1f ) < spinProbability;
		// The sign of a random value in -1..1 picks the spin direction, and likewise the start
		// angle's sign below.
		m_wSpin = UnityEngine.Random.Range( spinRateRange.x, spinRateRange.y ) * Mathf.Sign( UnityEngine.Random.Range( -1f, 1f ) );
		SetAngle( UnityEngine.Random.Range( startAngleRange.x, startAngleRange.y ) * Mathf.Sign( UnityEngine.Random.Range( -1f, 1f ) ) );
	}

	private void SetAngle( float deg )
	{
		Vector3 vec = hoofprintTransform.localEulerAngles;
		vec.z = deg;
		hoofprintTransform.localEulerAngles = vec;
	}

	protected override void Update()
	{
		base.Update();

		if( m_fSpin ) {
			float deg = hoofprintTransform.localEulerAngles.z;
			// Advances the z angle by rate times the Dialog clock delta, so the rate is in degrees
			// per second.
			SetAngle( deg + ClockState.Dt( ClockState.Clock.Dialog ) * m_wSpin );
		}
	}
}
