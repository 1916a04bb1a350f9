/*
 * Plays sounds borrowed from SoundPlayer as children of this object and hands each back once it
 * has stopped. Sources that follow the world clock are resumed when the world is unpaused and are
 * left alone while it is paused.
 */
using System.Collections.Generic;
using UnityEngine;

public class SoundSource : MonoBehaviour
{
	public void PlaySoundPositional(string strName, Vector2 pitchRange)
	{
		PlaySoundPositional(strName, 1f, 1f + pitchRange.Rand(), true);
	}

	public void PlaySoundPositional(string strName, float gVolume, float gPitch, bool fPauseWithWorldClock)
	{
		AudioSource asrc = SoundPlayer.instance.AsrcGetPositional(strName, 256f);
		if (asrc == null) {
			return;
		}
		m_aryAsrc.Add(asrc);
		asrc.transform.SetParent(transform, false);
		asrc.loop = false;
		asrc.volume = gVolume;
		asrc.pitch = gPitch;
		asrc.ignoreListenerPause = !fPauseWithWorldClock;
		asrc.Play();
	}

	public void StopSounds()
	{
		for (int iAsrc = 0; iAsrc < m_aryAsrc.Count; iAsrc++) {
			m_aryAsrc[iAsrc].Stop();
		}
	}

	private void Update()
	{
		bool isPaused = ClockState.IsPaused(ClockState.Clock.World);
		// Walks backwards so that RemoveAt leaves the indexes still to be visited unchanged.
		for (int iAsrc = m_aryAsrc.Count - 1; iAsrc >= 0; iAsrc--) {
			AudioSource asrc = m_aryAsrc[iAsrc];
			if (!asrc.ignoreListenerPause) {
				// if this is world-paused then skip it
				if (isPaused) {
					continue;
				}
				// otherwise, resume the source if we are no longer world-paused
				if (m_fPaused) {
					asrc.UnPause();
					continue;
				}
			}
			if (asrc.isPlaying) {
				continue;
			}
			SoundPlayer.instance.ReleasePositional(asrc);
			m_aryAsrc.RemoveAt(iAsrc);
		}
		m_fPaused = isPaused;
	}

	private bool m_fPaused = false;
	private List<AudioSource> m_aryAsrc = new List<AudioSource>();
}
