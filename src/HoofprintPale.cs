/*
 * Hoofprint variant that flickers its alpha slightly down and back up, pausing a random delay
 * between fades, until a fade-away takes over.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class HoofprintPale : Hoofprint
{
	public float fadeDelayMin = 1f;
	public float fadeDelayMax = 1.5f;
	public float fadeTime = 0.5f;
	public float fadeDelta = 0.1f;

	private Color m_colBase;
	double m_tStartFade;
	bool m_fFadeOut;

	void Awake()
	{
		if( image != null ) {
			m_colBase = image.color;
		}
		m_tStartFade = ClockState.T( ClockState.Clock.Dialog ) + UnityEngine.Random.Range( fadeDelayMin, fadeDelayMax );
		m_fFadeOut = true; // we start visible? we start fading out.
	}

	private Color ColFade()
	{
		// get fade percent 0-1
		double t = ClockState.T( ClockState.Clock.Dialog );
		// Catches up over any number of finished fades, adding a fresh random pause and flipping
		// direction for each, so a long frame gap keeps the cycle in order.
		while( t > m_tStartFade + fadeTime ) {
			m_tStartFade += fadeTime;
			m_tStartFade += UnityEngine.Random.Range( fadeDelayMin, fadeDelayMax );
			m_fFadeOut = !m_fFadeOut;
		}
		float dt = (float)( t - m_tStartFade );
		float fraction = Mathf.Clamp01( dt / Mathf.Max( fadeTime, 0.000001f ) );
		if( m_fFadeOut ) {
			fraction = 1.0f - fraction;
		}

		// apply
		Color col = m_colBase;
		// With base alpha 1 and fadeDelta 0.1, alpha runs from 0.9 at fraction 0 to 1 at fraction
		// 1.
		col.a *= Mathf.Lerp( col.a - fadeDelta, col.a, fraction );
		return col;
	}

	protected override void Update()
	{
		base.Update();

		// Once fading away, the base Update owns the color.
		if( fadingAway ) {
			return;
		}
		if( image != null ) {
			image.color = ColFade();
		}
	}
}
