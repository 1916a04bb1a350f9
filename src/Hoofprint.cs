/*
 * Base class for a hoofprint image that, once FadeAway is called, fades its alpha to zero on the
 * Dialog clock and then destroys itself.
 */
using UnityEngine;
using UnityEngine.UI;

public class Hoofprint : MonoBehaviour
{
	public float fadeAwayTime = 2f;
	private Image m_image;
	/// <summary>
	/// Negative until FadeAway runs; Update only fades once it is set.
	/// </summary>
	private double m_tStartFadeAway = -1;
	private float m_dTFade;
	private Color m_colBaseFadeAway;

	protected Image image {
		get {
			if( m_image == null ) {
				m_image = GetComponentInChildren< Image >();
			}
			return m_image;
		}
	}

	protected bool fadingAway { get; private set; }

	public virtual void FadeAway( float dT = -1f )
	{
		if( fadingAway ) {
			return;
		}
		fadingAway = true;

		if( image != null ) {
			m_colBaseFadeAway = image.color;
		}

		m_tStartFadeAway = ClockState.T(ClockState.Clock.Dialog);
		m_dTFade = ( dT >= 0 ) ? dT : fadeAwayTime;
	}

	private Color ColFade()
	{
		float dt = (float)( ClockState.T(ClockState.Clock.Dialog) - m_tStartFadeAway );
		// Fraction of alpha left: with a 2 s fade, 0.5 s in and base alpha 0.8, it is 0.75 and
		// alpha becomes 0.6; the floor avoids dividing by a zero duration.
		float frac = Mathf.Clamp01( 1.0f - dt / Mathf.Max( m_dTFade, 0.000001f ) );

		Color col = m_colBaseFadeAway;
		col.a = col.a * frac;
		return col;
	}

	protected virtual void Update()
	{
		if( m_tStartFadeAway >= 0 && image != null ) {
			Color col = ColFade();
			image.color = col;

			if( col.a == 0.0f ) {
				Destroy( gameObject );
			}
		}
	}
}
