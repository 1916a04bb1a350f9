// Engine stand-in: audio. Clips hold their samples, sources keep their settings and play state,
// the mixer keeps its exposed values; nothing is heard. A source that is not looping stops once
// its clip's length has gone by (in unscaled time).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
	public class AudioClip : Object
	{
		float[] m_data = new float[0];
		int m_samples, m_channels = 1, m_frequency = 44100;

		internal AudioClip() { }

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool _3D, bool stream)
		{
			return Create(name, lengthSamples, channels, frequency, stream);
		}
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			var clip = new AudioClip();
			clip.name = name;
			clip.m_samples = lengthSamples;
			clip.m_channels = channels;
			clip.m_frequency = frequency;
			clip.m_data = new float[lengthSamples * channels];
			return clip;
		}

		public int samples { get { return m_samples; } }
		public int channels { get { return m_channels; } }
		public int frequency { get { return m_frequency; } }
		public float length { get { return m_frequency > 0 ? m_samples / (float)m_frequency : 0f; } }

		/// data is interleaved by channel; offsetSamples counts sample frames.
		public bool SetData(float[] data, int offsetSamples)
		{
			int i = offsetSamples * m_channels;
			Array.Copy(data, 0, m_data, i, Math.Max(0, Math.Min(data.Length, m_data.Length - i)));
			return true;
		}
		public bool GetData(float[] data, int offsetSamples)
		{
			int i = offsetSamples * m_channels;
			Array.Copy(m_data, i, data, 0, Math.Max(0, Math.Min(data.Length, m_data.Length - i)));
			return true;
		}
	}

	public class AudioSource : Behaviour
	{
		bool m_fPlaying;
		float m_tEnd;

		public AudioClip clip;
		public float volume = 1f;
		public float pitch = 1f;
		public bool loop;
		public bool playOnAwake = true;
		public bool ignoreListenerPause;
		public float maxDistance = 500f;
		public AudioMixerGroup outputAudioMixerGroup;

		public bool isPlaying { get { return m_fPlaying && clip != null && (loop || Time.unscaledTime < m_tEnd); } }

		public void Play()
		{
			m_fPlaying = true;
			m_tEnd = Time.unscaledTime + (clip != null ? clip.length : 0f);
		}
		public void Stop() { m_fPlaying = false; }
		/// Nothing pauses a source here (AudioListener.pause only keeps its value), so nothing resumes.
		public void UnPause() { }
	}

	public class AudioListener : Behaviour
	{
		public static bool pause;
	}
}

namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object
	{
		internal AudioMixerGroup() { }
	}

	public class AudioMixerSnapshot : Object
	{
		internal AudioMixerSnapshot() { }
		public void TransitionTo(float timeToReach) { }
	}

	/// No mixer asset is shipped: every group and snapshot asked for by name exists, and every exposed
	/// value reads back what was last set (0 dB before that).
	public class AudioMixer : Object
	{
		readonly Dictionary<string, float> m_values = new Dictionary<string, float>();
		readonly Dictionary<string, AudioMixerGroup> m_groups = new Dictionary<string, AudioMixerGroup>();
		readonly Dictionary<string, AudioMixerSnapshot> m_snapshots = new Dictionary<string, AudioMixerSnapshot>();

		internal AudioMixer() { }

		public AudioMixerGroup[] FindMatchingGroups(string subPath)
		{
			AudioMixerGroup g;
			if (!m_groups.TryGetValue(subPath, out g)) m_groups[subPath] = g = new AudioMixerGroup { name = subPath };
			return new AudioMixerGroup[] { g };
		}
		public AudioMixerSnapshot FindSnapshot(string name)
		{
			AudioMixerSnapshot s;
			if (name == null) return null;
			if (!m_snapshots.TryGetValue(name, out s)) m_snapshots[name] = s = new AudioMixerSnapshot { name = name };
			return s;
		}
		public bool SetFloat(string name, float value) { m_values[name] = value; return true; }
		public bool GetFloat(string name, out float value) { m_values.TryGetValue(name, out value); return true; }
	}
}
