/*
 * Plays a sound once, after SetSound enables it, as soon as the nearest parent CanvasGroup is more
 * than visibilityThreshold opaque (or there is no such group) and the dialog clock has reached the
 * minimum play time, then disables itself.
 */
using UnityEngine;

public class UIPlaySoundWhenFirstVisible : MonoBehaviour
{
	public float visibilityThreshold = 0.5f;
	CanvasGroup m_cgroup;
	string m_strSound;
	double m_tPlayMin;

	void Awake()
	{
		enabled = false;
	}

	public void SetSound(string strSound, double tPlayMin = -1)
	{
		enabled = true;
		m_strSound = strSound;
		m_cgroup = GetComponentInParent<CanvasGroup>();
		// The default -1 lets the sound play on the first visible frame.
		m_tPlayMin = tPlayMin;
	}

	void Update()
	{
		if (m_cgroup == null || m_cgroup.alpha > visibilityThreshold)
		{
			double t = ClockState.T(ClockState.Clock.Dialog);

			if (t >= m_tPlayMin)
			{
				SoundPlayer.instance.PlaySound(m_strSound);
				enabled = false;
			}
		}
	}
}
