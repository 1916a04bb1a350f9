/*
 * Computes a decaying camera shake offset; the most recently constructed instance is published in
 * the static instance property.
 */
using UnityEngine;

public class CameraShake
{
	public const float defaultShakeScale = 20f;
    public const float defaultShakeDuration = .5f;
    public const float defaultShakeFrequency = 8f;

    public static CameraShake instance { get; private set; }

    public CameraShake()
	{
		instance = this;
	}

	Vector2 m_vecShake;
	double m_tEndShake;
	float m_gScaleShakePerS;

	public void Shake(float gScale, float dT, ShakeStyle shakes)
	{
        if (dT < 0.03f)
            return;

        switch(shakes)
		{
		case ShakeStyle.Anywhere:
			{
				float zAng = Random.Range(-Mathf.PI, Mathf.PI);
				m_vecShake = new Vector2(Mathf.Cos(zAng), Mathf.Sin(zAng));
			}
			break;
		case ShakeStyle.Horizontal:
			m_vecShake = Vector2.right;
			break;
		case ShakeStyle.Vertical:
			m_vecShake = Vector2.up;
			break;
		}

		// Scale per second of duration, so the amplitude falls linearly from gScale at the start
		// to 0 at the end; gScale 20 over 0.5 s gives 40 per remaining second.
		m_gScaleShakePerS = gScale / dT;

		m_tEndShake = ClockState.T(ClockState.Clock.World) + dT;
	}

	public Vector3 DposUpdateShake()
	{
		double t = ClockState.T(ClockState.Clock.World);
		if (t < m_tEndShake)
		{
			float dT = (float)(m_tEndShake - t);	// Time remaining

			float mgVecShake = m_gScaleShakePerS * dT;

			// Phase comes from the remaining time, giving 8 oscillations per second. With 1/32 s
			// left of a 20-unit, 0.5 s shake, the offset is 20*0.03125/0.5*sin(π/2) = 1.25.
			float za = dT * defaultShakeFrequency * Mathf.PI * 2f;
			return m_vecShake * mgVecShake * Mathf.Sin(za);
		}
		return Vector3.zero;
	}
}
