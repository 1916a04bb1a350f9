/*
 * Checks audio: the shipped data's music, ambience and menu sounds on the sound player's sources
 * and the mixer. It then calls SoundLoader's private disk readers on a hand-written WAV file and a
 * copied OGG file in fresh temp folders.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SoundTests
{
	// The sound player's source that holds the named clip.
	static AudioSource Source(string strClip)
	{
		// Returns the first source whose clip has that name, or null when none does.
		foreach (AudioSource asrc in SoundPlayer.instance.GetComponents<AudioSource>())
			if (asrc.clip != null && asrc.clip.name == strClip)
				return asrc;
		return null;
	}

	// The shipped data's sounds: the first area's music and wind, the menus' UI sounds through the
	// options' sfx volume, a command's sound, and the trail's own music.
	[Fact]
	public void TheMenusPlayTheirUISoundsAtTheOptionsVolumeAndEachAreaItsMusic()
	{
		int cError = Debug.errorCount;
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		StartTests.NewGame(host);
		Assert.True(Source("ranch").isPlaying);
		Assert.True(Source("wind").isPlaying);

		SaveTests.Run(host, "key Escape");
		Assert.Equal("SFX", Source("menu_open").outputAudioMixerGroup.name);
		GameObject.Find("sfx_volume").GetComponent<Slider>().value = 50;
		SaveTests.Run(host, "close");
		Assert.NotNull(Source("click"));
		float dB;
		// -6.02 dB is 20·log10(0.5), the gain of a half-scale level, checked within 0.01.
		WestOfLoathing.instance.audioMixer.GetFloat("SFX_level", out dB);
		Assert.Equal(-6.02f, dB, 0.01f);
		SaveTests.Run(host, "key I");
		Assert.Equal("SFX", Source("bag_open").outputAudioMixerGroup.name);
		SaveTests.Run(host, "key I");

		SaveTests.Run(host, "saddlebag");
		Assert.NotNull(Source("item_get"));
		SaveTests.Travel(host);
		// One more frame after arrival before the trail's music is checked to play and the wind to
		// have stopped.
		host.Frame();
		Assert.True(Source("trail").isPlaying);
		Assert.False(Source("wind").isPlaying);
		Assert.Equal(cError, Debug.errorCount);
	}

	// SoundLoader's readers of files on disk; SndForName finds clips in Resources only.
	static AudioClip LoadFromDisk(string strMethod, string strPath)
	{
		// Reflection reaches the private instance readers by name and calls them with "tone" and
		// the path.
		MethodInfo mi = typeof(SoundLoader).GetMethod(strMethod, BindingFlags.Instance | BindingFlags.NonPublic);
		return (AudioClip)mi.Invoke(SoundLoader.instance, new object[] { "tone", strPath });
	}

	static string TempDir()
	{
		// A GUID in "N" form (32 hex digits) gives each test its own folder.
		string dir = Path.Combine(Path.GetTempPath(), "sound-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	[Fact]
	public void AWavFileLoadsToAClipAndAMissingOneToNone()
	{
		string dir = TempDir();
		string path = Path.Combine(dir, "tone.wav");
		// 16-bit PCM, 2 channels, 22050 Hz, 3 frames.
		using (var w = new BinaryWriter(File.Create(path))) {
			w.Write(Encoding.ASCII.GetBytes("RIFF"));
			// The RIFF size counts everything after it: "WAVE" (4), the fmt chunk with its header
			// (8 + 16) and the data chunk with its header (8 + 12).
			w.Write(4 + 24 + 20);
			w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			w.Write(16);
			w.Write((short)1);
			w.Write((short)2);
			w.Write(22050);
			// The byte rate is 22050 × 4, the block align of 2 channels × 2 bytes written next.
			w.Write(22050 * 4);
			w.Write((short)4);
			w.Write((short)16);
			w.Write(Encoding.ASCII.GetBytes("data"));
			w.Write(12);
			// Six samples, interleaved left and right, make the 3 frames; dividing by 32768 gives
			// the floats expected below, such as 16384 to 0.5.
			foreach (short n in new short[] { 16384, -16384, 0, 8192, -32768, 4096 })
				w.Write(n);
		}

		AudioClip clip = LoadFromDisk("SndLoadWAVFromDisk", path);
		Assert.Equal(new[] { 3, 2, 22050 }, new[] { clip.samples, clip.channels, clip.frequency });
		var data = new float[6];
		clip.GetData(data, 0);
		Assert.Equal(new[] { 0.5f, -0.5f, 0f, 0.25f, -1f, 0.125f }, data);
		Assert.Null(LoadFromDisk("SndLoadWAVFromDisk", Path.Combine(dir, "missing.wav")));
	}

	[Fact]
	public void AnOggFileBesideTheWavNameLoadsToAClipAndAMissingOneToNone()
	{
		string dir = TempDir();
		// tests/tone.ogg: a 440 Hz tone, 0.5 s, 2 channels, 8000 Hz (sox -n -r 8000 -c 2 -C -1 tone.ogg synth 0.5 sine 440 vol 0.8).
		File.Copy(Path.Combine(AppContext.BaseDirectory, "tone.ogg"), Path.Combine(dir, "tone.ogg"));

		AudioClip clip = LoadFromDisk("SndLoadOGGFromDisk", Path.Combine(dir, "tone.wav"));
		// 0.5 s at 8000 Hz is 4000 samples per channel, read back as 8000 interleaved floats.
		Assert.Equal(new[] { 4000, 2, 8000 }, new[] { clip.samples, clip.channels, clip.frequency });
		var data = new float[4000 * 2];
		clip.GetData(data, 0);
		float gMax = 0;
		foreach (float g in data)
			gMax = Math.Max(gMax, Math.Abs(g));
		// The 0.8 volume peak is allowed ±0.1 for lossy encoding.
		Assert.InRange(gMax, 0.7f, 0.9f);
		Assert.Null(LoadFromDisk("SndLoadOGGFromDisk", Path.Combine(dir, "missing.wav")));
	}
}
