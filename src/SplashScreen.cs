using UnityEngine;

/// <summary>
/// The splash shown while the game starts: it fades in while shown and out when hidden.
/// </summary>
public class SplashScreen : MonoBehaviour
{
	public float fadeTime = 0.25f;

	float m_alpha;

	public bool show { get; set; }
	public bool isFullyOn { get { return m_alpha >= 1.0f; } }
	public bool isFullyOff { get { return m_alpha <= 0.0f; } }

	void Update()
	{
		m_alpha = Mathf.Clamp01(m_alpha + (show ? 1.0f : -1.0f) * Time.unscaledDeltaTime / fadeTime);
	}
}
