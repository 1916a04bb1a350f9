/*
 * Shows frames per second averaged over the last history frames of real time.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class FpsReporter : MonoBehaviour
{
	public Text displayText;
	public int history = 10;

	private List< float > m_aryDt = new List< float >();
	private float m_dTSum;

	private void Awake()
	{
		if( displayText == null ) {
			displayText = GetComponentInChildren< Text >();
		}
	}

	private void Update()
	{
		float dt = ClockState.Dt( ClockState.Clock.Realtime );
		history = Mathf.Max( 1, history );
		// history is clamped to at least 1, and the oldest times are dropped from the running sum
		// until a slot is free.
		while( m_aryDt.Count >= history ) {
			m_dTSum -= m_aryDt[0];
			m_aryDt.RemoveAt( 0 );
		}
		m_dTSum += dt;
		m_aryDt.Add( dt );
		if( displayText != null ) {
			// Frame count divided by summed time: 10 frames totalling 0.2 s show fps: 50.00.
			displayText.text = System.String.Format( "fps: {0:f2}", ( m_aryDt.Count/m_dTSum ) );
		}
	}
}
