/*
 * Loads audio clips by name from the Resources sounds or music folders and keeps them in an
 * ObjectCache that Checkpoint ages and Flush empties. Two private helpers build clips from OGG or
 * WAV files on disk.
 */
using UnityEngine;

public class SoundLoader
{
	public static SoundLoader instance
	{
		get
		{
			if (s_soundloader == null) {
				s_soundloader = new SoundLoader();
			}
			return s_soundloader;
		}
	}

	public static void Flush()
	{
		instance.m_cacheAc.Clear();
	}

	public static void Checkpoint()
	{
		instance.m_cacheAc.Checkpoint();
	}

	// Find a sound anywhere in the resources/sounds or resources/music directory
	public AudioClip SndForName(string strName)
	{
		// The trimmed name without ".wav" serves as both the cache key and the resource path, so
		// "hit.wav " and "hit" share one entry.
		strName = strName.Trim();
		strName = strName.Replace(".wav", string.Empty);
		AudioClip ac;

		if (m_cacheAc.FTryGetFromCache(strName, out ac)) {
			return ac;
		}

		ac = Resources.Load<AudioClip>("sounds/" + strName);
		if (ac == null) {
			ac = Resources.Load<AudioClip>("music/" + strName);
		}
		// A missing clip is not cached, so each later request for it retries both Resources.Load
		// calls.
		if (ac == null) {
			return null;
		}
		m_cacheAc.AddToCache(strName, ac);
		return ac;
	}

	private AudioClip SndLoadOGGFromDisk(string strBase, string strPath)
	{
		string strPathOgg = strPath.Replace(".wav", ".ogg");
		if (!System.IO.File.Exists(strPathOgg)) {
			return null;
		}

		using (System.IO.FileStream fs = new System.IO.FileStream(strPathOgg, System.IO.FileMode.Open)) {
			OggSharp.PCMChunk pcm = OggSharp.OggDecoder.Decode(fs);
			if (pcm.Bytes == null) {
				return null;
			}
			float[] data = new float[pcm.Bytes.Length / 2];
			for (int i = 0; i < data.Length; i++) {
				byte b0 = pcm.Bytes[i * 2 + 0];
				byte b1 = pcm.Bytes[i * 2 + 1];
				// Each sample is built from two little-endian bytes, with the low 7 bits of the
				// second byte as the high part; for example, bytes 16 and 1 give 16 + 1*256 = 272,
				// which is scaled to 272/32768.
				int n = b0 + (b1 & 127) * 256;
				if ((b1 & 128) != 0) {
					// negative sign
					n = -(n ^ 32767);
				}
				float g = n / 32768.0f;
				data[i] = g;
			}

			// data holds the channels interleaved, so its length divided by the channel count
			// gives the sample count per channel.
			AudioClip ac = AudioClip.Create(strBase, data.Length / pcm.Channels, pcm.Channels, pcm.Rate, false);
			ac.SetData(data, 0);
			return ac;
		}
	}

	private AudioClip SndLoadWAVFromDisk(string strBase, string strPath)
	{
		Wav wav = Wav.Load(strPath);
		if (wav == null) {
			return null;
		}
		AudioClip ac = AudioClip.Create(strBase, wav.sampleCount, wav.channels, wav.frequency, false);
		ac.SetData(wav.data, 0);
		return ac;
	}

	private static SoundLoader s_soundloader = null;
	private ObjectCache<AudioClip> m_cacheAc = new ObjectCache<AudioClip>();
}
