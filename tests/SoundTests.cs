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
		foreach (AudioSource asrc in SoundPlayer.instance.GetComponents<AudioSource>())
			if (asrc.clip != null && asrc.clip.name == strClip)
				return asrc;
		return null;
	}

	[Fact]
	public void ScriptAndUISoundsPlayTheirClipByNameAtTheOptionsVolume()
	{
		GameHost host = StartTests.NewHost();
		host.RunUntilSettled();
		int cError = Debug.errorCount;
		ModelManager.Instance.Parse(@"{""scripts"": {""sound_test"": {
			""start"": [[""SOUND"", ""gunshot,0.5,1.5""]], ""bell"": [[""PLAYSOUND"", ""bell,0.25""]]}},
			""buckets"": {""uisounds"": [""buttonclick:click,0.75""]}}");
		ModelManager.Instance.IncrementLoadCount();
		MPlayer.instance.sfxLevel = 50;
		host.Frame();
		float dB;
		WestOfLoathing.instance.audioMixer.GetFloat("SFX_level", out dB);
		Assert.Equal(-6.02f, dB, 0.01f);
		MPlayer.instance.sfxLevel = 100;

		new ScriptContext("sound_test", MPlayer.instance, Waa.instance.waa, null, false).Run();
		AudioSource asrc = Source("gunshot");
		Assert.Equal(0.5f, asrc.volume);
		Assert.Equal(1.5f, asrc.pitch);
		new ScriptContext("sound_test", "bell", MPlayer.instance, Waa.instance.waa, null, false).Run();
		Assert.Equal(0.25f, Source("bell").volume);

		var go = new GameObject("click_me", typeof(Button), typeof(UISoundTrigger));
		go.GetComponent<Button>().onClick.AddListener(go.GetComponent<UISoundTrigger>().PlayUISound);
		Assert.True(host.Command("click_me"));
		Assert.Equal(0.75f, Source("click").volume);
		Assert.Equal(cError, Debug.errorCount);
	}

	// SoundLoader's readers of files on disk; SndForName finds clips in Resources only.
	static AudioClip LoadFromDisk(string strMethod, string strPath)
	{
		MethodInfo mi = typeof(SoundLoader).GetMethod(strMethod, BindingFlags.Instance | BindingFlags.NonPublic);
		return (AudioClip)mi.Invoke(SoundLoader.instance, new object[] { "tone", strPath });
	}

	static string TempDir()
	{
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
			w.Write(4 + 24 + 20);
			w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			w.Write(16);
			w.Write((short)1);
			w.Write((short)2);
			w.Write(22050);
			w.Write(22050 * 4);
			w.Write((short)4);
			w.Write((short)16);
			w.Write(Encoding.ASCII.GetBytes("data"));
			w.Write(12);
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
		Assert.Equal(new[] { 4000, 2, 8000 }, new[] { clip.samples, clip.channels, clip.frequency });
		var data = new float[4000 * 2];
		clip.GetData(data, 0);
		float gMax = 0;
		foreach (float g in data)
			gMax = Math.Max(gMax, Math.Abs(g));
		Assert.InRange(gMax, 0.7f, 0.9f);
		Assert.Null(LoadFromDisk("SndLoadOGGFromDisk", Path.Combine(dir, "missing.wav")));
	}
}
