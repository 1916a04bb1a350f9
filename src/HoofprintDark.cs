/*
 * Hoofprint variant that starts its own fade-away after a random delay of fadeDelayMin to
 * fadeDelayMax seconds on the Dialog clock.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class HoofprintDark : Hoofprint
{
	public float fadeDelayMin = 1f;
	public float fadeDelayMax = 1.5f;

	double m_tTriggerFade = 0.0;

	private void Awake()
	{
		m_tTriggerFade = ClockState.T( ClockState.Clock.Dialog ) + UnityEngine.Random.Range( fadeDelayMin, fadeDelayMax );
	}

	protected override void Update()
	{
		if( m_tTriggerFade >= 0 && ClockState.T( ClockState.Clock.Dialog ) >= m_tTriggerFade ) {
			// Setting -1 makes the trigger fire once.
			m_tTriggerFade = -1;
			FadeAway( -1f );
		}
		base.Update();
	}
}
