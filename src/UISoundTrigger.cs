/*
 * Plays the configured UISound through the shared SoundPlayer.
 */
using UnityEngine;

public class UISoundTrigger : MonoBehaviour
{
	public UISound sound;

	public void PlayUISound()
	{
		SoundPlayer.instance.PlayUISound(sound);
	}
}
