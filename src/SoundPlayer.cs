/*
 * Plays all game audio through one shared player that owns four groups of sources: sixteen pooled
 * one-shot sources, four looped ambient slots, two music sources that crossfade, and positional
 * sources made from a prefab. Handles reserve a pooled source, and every release is queued,
 * including one from a handle's finalizer, so sources rejoin the pool only in the next LateUpdate.
 * LateUpdate also rebuilds the command and UI sound tables when the model load count changes,
 * advances sound sequences, and fades out music that is no longer current. It then sets the mixer
 * snapshot, volumes and pitch. A pushed audio rate scales pitch and disables sound effects when it
 * is above 2.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Profiling;

public class SoundPlayer : MonoBehaviour {
  // Mixer stuff:
  const string MIXER_GROUP_SFX = "SFX";
  const string MIXER_GROUP_MUSIC = "Music";
  const string MIXER_LEVEL_SFX = "SFX_level";
  const string MIXER_LEVEL_MUSIC = "music_level";
  const string MIXER_PITCH_SHIFT = "pitch_shift";
  const string DEFAULT_MIXER_SNAPSHOT = "default";

  const string COMMAND_SOUNDS_BUCKET = "commandsounds";
  const string MIN_COMMAND_SOUND_INTERVAL = "mintimebetweensounds";

  const string UI_SOUNDS_BUCKET = "uisounds";

  /// <summary>
  /// Set at the end of Awake by the player that finished initialising, so the getter finds an
  /// instance right after it creates one.
  /// </summary>
  static SoundPlayer s_soundplayer;  // singleton instance

  //! Sources of handles collected by the GC, released on the next LateUpdate.
  static readonly List<AudioSource> s_aryAsrcFinalized = new List<AudioSource>();

  /// <summary>
  /// True only for a player made by the instance getter. A player whose Awake runs later replaces
  /// such a player.
  /// </summary>
  bool m_fAutoInstance;

  /// <summary>
  /// Cleared at the end of the first LateUpdate. Until then the music level jumps straight to its
  /// target.
  /// </summary>
  bool m_fFirstUpdate = true;

  //! ADT pool of available audio sources.
  List<AudioSource> m_aryAsrc;

  //! ADT pool of audio sources to release after the current frame completes.
  List<AudioSource> m_aryAsrcRelease;

  //! ADT pool of audio sources to stop and release after the current frame completes.
  List<AudioSource> m_aryAsrcReleaseForceStop;

  /// <summary>
  /// Only takes effect while m_cPushAudioRate is above zero; see audioRate.
  /// </summary>
  float m_gAudioRate = 1f;

  //! List of currently playing sound sequences.
  List<SoundSequence> m_arySndseq = new List<SoundSequence>();

  //! Index: op. Value: the sound that the command makes.
  Dictionary<MCommand.Op, CommandSound> m_mpOpCmdsnd = new Dictionary<MCommand.Op, CommandSound>();

  //! Index: op. Value: the sound that the popup version of the command makes.
  Dictionary<MCommand.Op, CommandSound> m_mpOpCmdsndPopup = new Dictionary<MCommand.Op, CommandSound>();

  //! Index: UI sound. Value: the sound that is played for it.
  Dictionary<UISound, CommandSound> m_mpUisndCmdsnd = new Dictionary<UISound, CommandSound>();

  //! The last frame we loaded a sound list at.
  int m_nLastLoadCount;

  //! The min amount of time between command sounds.
  float m_dTCommandSoundMin;
  /// <summary>
  /// Realtime clock value before which PlayCommandSound stays silent.
  /// </summary>
  double m_tNextCommandSound;

  //! 0 <= x <= MAX_AMBIENT_SOUNDS
  public const int MAX_AMBIENT_SOUNDS = 4;
  /// <summary>
  /// Looped ambient slots, indexed alongside m_aryStrAmbient, which holds the name each slot last
  /// asked for (null while silent).
  /// </summary>
  List<AudioSource> m_aryAsrcAmbient;
  List<string> m_aryStrAmbient;

  /// <summary>
  /// Index m_iAsrcMusicCur is the source of the current track. m_aDtFadeMusic holds each source's
  /// fade-out time, where a negative value means the game's default.
  /// </summary>
  AudioSource[] m_aAsrcMusic;
  string[] m_aStrMusicName;
  int m_iAsrcMusicCur;
  float[] m_aDtFadeMusic;

  //! Number of push audio rate requests; 0 means we're ignoring.
  int m_cPushAudioRate;
  /// <summary>
  /// Incremented when AsrcReserveFree takes a source out of the pool, and decremented by
  /// ReleaseAsrc.
  /// </summary>
  int m_cAsrcReserved;

  const float POSITIONAL_SOUND_FALLOFF_MULTIPLIER = 5f;

  /// <summary>
  /// When no pooled source is idle, new one-shot sounds are dropped. Sources reserved by handles
  /// also shrink the pool.
  /// </summary>
  const int MAX_SOUNDS = 16;
  List<AudioSource> m_aryAsrcPositionalFree = new List<AudioSource>();
  /// <summary>
  /// Cap on idle positional sources kept for reuse. A release beyond it destroys the source's
  /// object.
  /// </summary>
  int MAX_FREE_POSITIONAL_SOUNDS = 32;

  //! SoundPlayer singleton
  public static SoundPlayer instance {
    get {
      // AddComponent runs Awake at once, which registers the new player. The auto flag is set only
      // afterwards, so a scene-placed player can later take over.
      if (s_soundplayer == null) {
        // Unity API vararg templates are a bit crappy here
        GameObject go = new GameObject("sound_player",
            typeof(SoundPlayer), typeof(AudioListener));
        s_soundplayer = go.GetComponent<SoundPlayer>();
        s_soundplayer.m_fAutoInstance = true;
      }
      return s_soundplayer;
    }
  }

  public static void ButtonClick() {
    instance.PlayUISound(UISound.BUTTONCLICK);
  }
  public static void ButtonSelect() {
    instance.PlayUISound(UISound.BUTTONSELECT);
  }
  public static void ButtonDialog() {
    instance.PlayUISound(UISound.BUTTONDIALOG);
  }

  //! Overall rate of all audio.
  public float audioRate {
    get {
      // For example, after PushAudioRate(3) this is 3 until PopAudioRate, and it is 1 when nothing
      // is pushed.
      return m_cPushAudioRate > 0 ? m_gAudioRate : 1;
    }
  }

  //! Are sfx globally disabled on this frame?
  public bool sfxDisabled {
    // Recomputed by RefreshGlobalAudioSettings in Awake, on each model load and every LateUpdate.
    get;
    private set;
  }

  // AudioSource passthrough class that provides access to object-sided
  // configuration options without requiring the user to have direct access
  // to the raw AudioSource. If no owner releases it, it is released
  // when the GC collects it.
  public class SoundHandle {
    /// <summary>
    /// asrc is null when the pool had no idle source, and every member below then does nothing.
    /// </summary>
    public SoundHandle(AudioSource asrc) {
      m_asrc = asrc;
    }

    //! On-drop release catch
    ~SoundHandle() {
      // The finalizer runs on the GC's thread, so it only queues the source under the lock and
      // LateUpdate releases it on the main thread. ReferenceEquals avoids Unity's overloaded null
      // check, which would consult the engine.
      if (!ReferenceEquals(m_asrc, null)) {
        lock (s_aryAsrcFinalized) {
          s_aryAsrcFinalized.Add(m_asrc);
        }
      }
    }

    AudioSource m_asrc;
    //! Returns the audio source to the ADT pool.
    public void Release(bool fForceStop = true) {
      // Nulling m_asrc afterwards keeps a later Release or the finalizer from returning the same
      // source twice.
      if (m_asrc != null) {
        SoundPlayer.instance.ReleaseAsrc(m_asrc, fForceStop);
        m_asrc = null;
      }
    }

    //! True if the sound is a UI sound that should continue to play during
    //! the combat pause state.
    public bool isUI {
      get {
        return m_asrc != null && m_asrc.ignoreListenerPause;
      }
      set {
        if (m_asrc != null) {
          m_asrc.ignoreListenerPause = value;
        }
      }
    }


    //! Plays the sound once.
    public void Play() {
      if (SoundPlayer.instance.sfxDisabled) {
        return;
      }
      if (m_asrc != null) {
        m_asrc.loop = false;
        m_asrc.Play();
      }
    }

    //! Plays the sound over and over.
    public void PlayLooped() {
      if (SoundPlayer.instance.sfxDisabled) {
        return;
      }
      if (m_asrc != null) {
        m_asrc.loop = true;
        m_asrc.Play();
      }
    }

    //! Plays the sound, changing its pitch and rate to match.
    public void PlayShifted(float gShift) {
      if (SoundPlayer.instance.sfxDisabled) {
        return;
      }
      if (m_asrc != null) {
        // For example, a shift of 1.5 at audio rate 2 plays at pitch 3.
        m_asrc.pitch = gShift * SoundPlayer.instance.audioRate;
        m_asrc.loop = false;
        m_asrc.Play();
      }
    }

    //! Volume of the sound.
    public float volume {
      get {
        if (m_asrc == null) {
          return 1;
        }
        return m_asrc.volume;
      }
      set {
        if (m_asrc == null) {
          return;
        }
        m_asrc.volume = value;
      }
    }

    //! Stops playing.
    public void Stop() {
      if (m_asrc != null) {
        m_asrc.Stop();
      }
    }
  }

  /// <summary>
  /// Built from one bucket line. nVariants above zero means a two-digit suffix from 01 to nVariants
  /// is appended to strSnd at play time, and -1 means none was given.
  /// </summary>
  private struct CommandSound {
    public string strSnd;
    public float gVol;
    public float gPitch;
    public int nVariants;
  }

  /// <summary>
  /// tNext is the clock time when the next name is due, and dTOffset is cut from each clip's length
  /// so that clips overlap. fWorldClock picks the world clock over realtime. LateUpdate edits a
  /// copy and writes it back.
  /// </summary>
  private struct SoundSequence {
    public List<string> aryStrSound;
    public float dTOffset;
    public double tNext;
    public int iStrNext;
    public bool fWorldClock;
  }

  void Awake() {
    // An auto-made player leaves the registered one alone. Any other player disables itself unless
    // the registered player is auto, in which case it replaces that player below.
    if (s_soundplayer != null && s_soundplayer != this) {
      if (this.m_fAutoInstance) {
        return;
      }
      if (!s_soundplayer.m_fAutoInstance) {
        enabled = false;
        return;
      }
    }

    AudioMixer audiomix = WestOfLoathing.instance.audioMixer;  // shorthand
    // Expects the mixer to hold a group matching this name, since index 0 is read unchecked.
    AudioMixerGroup amgSfx = audiomix.FindMatchingGroups(MIXER_GROUP_SFX)[0];

    // Initialize our AudioSource pool.
    m_aryAsrc = new List<AudioSource>();
    for (int iSound = 0; iSound < MAX_SOUNDS; ++iSound) {
      AudioSource asrc = gameObject.AddComponent<AudioSource>();
      asrc.playOnAwake = false;
      asrc.outputAudioMixerGroup = amgSfx;
      m_aryAsrc.Add(asrc);
    }

    m_aryAsrcRelease = new List<AudioSource>();
    m_aryAsrcReleaseForceStop = new List<AudioSource>();

    m_aryAsrcAmbient = new List<AudioSource>();
    m_aryStrAmbient = new List<string>();
    for (int iAsrc = 0; iAsrc < MAX_AMBIENT_SOUNDS; ++iAsrc) {
      m_aryStrAmbient.Add(null);

      AudioSource asrc = gameObject.AddComponent<AudioSource>();
      asrc.loop = true;
      asrc.playOnAwake = false;
      asrc.outputAudioMixerGroup = amgSfx;
      // Ambient and music keep playing while LateUpdate pauses the listener for a paused world
      // clock.
      asrc.ignoreListenerPause = true;
      m_aryAsrcAmbient.Add(asrc);
    }

    AudioMixerGroup amgMusic = audiomix.FindMatchingGroups(MIXER_GROUP_MUSIC)[0];
    m_aAsrcMusic = new AudioSource[2];
    m_aStrMusicName = new string[2];
    m_aDtFadeMusic = new float[2];
    for (int iAsrc = 0; iAsrc < m_aAsrcMusic.Length; ++iAsrc) {
      AudioSource asrc = gameObject.AddComponent<AudioSource>();
      asrc.loop = true;
      asrc.playOnAwake = false;
      asrc.outputAudioMixerGroup = amgMusic;
      asrc.ignoreListenerPause = true;
      m_aAsrcMusic[iAsrc] = asrc;
      m_aStrMusicName[iAsrc] = null;
      m_aDtFadeMusic[iAsrc] = -1;
    }

    // Moves each ambient loop still playing on the replaced auto player into the same slot here,
    // so switching players does not cut it.
    if (s_soundplayer != null && s_soundplayer != this) {
      for (int iAsrc = 0; iAsrc < MAX_AMBIENT_SOUNDS; ++iAsrc) {
        AudioSource asrcOld = s_soundplayer.m_aryAsrcAmbient[iAsrc];
        if (asrcOld.clip == null || !asrcOld.isPlaying) {
          continue;
        }

        asrcOld.Stop();

        AudioSource asrc = m_aryAsrcAmbient[iAsrc];
        asrc.clip = asrcOld.clip;
        asrc.Play();
      }

      // The auto-instanced player is replaced by this one.
      s_soundplayer.gameObject.SetActive(false);
    }

    // sfxDisabled must be valid before any play call reads it.
    RefreshGlobalAudioSettings();

    // Register for model state changes.
    Waa.onWaaLoaded += OnWaaLoaded;

    s_soundplayer = this;
  }

  void OnDestroy() {
    Waa.onWaaLoaded -= OnWaaLoaded;
  }

  void OnWaaLoaded(Waa waa) {
    RefreshGlobalAudioSettings();
  }

  /// <summary>
  /// Only the count is kept, and the last rate pushed wins. A single PopAudioRate clears every
  /// push.
  /// </summary>
  public void PushAudioRate(float gRate) {
    ++m_cPushAudioRate;
    m_gAudioRate = gRate;
  }

  public void PopAudioRate() {
    m_cPushAudioRate = 0;
    m_gAudioRate = 1;
  }

  void RefreshGlobalAudioSettings() {
    bool fInCombat = WestOfLoathing.instance.state_machine.HasState("combat");

    // Sfx are disabled at high audio rates, or in combat when the player
    // has turned combat audio off.
    if (audioRate > 2.001f) {
      sfxDisabled = true;
    } else if (fInCombat && MPlayer.instance.combatAudioDisabled) {
      sfxDisabled = true;
    } else {
      sfxDisabled = false;
    }
  }

  static UISound StringToUisnd(string s) {
    UISound uisnd = UISound.NIL;
    try {
      // Matches the enum name after MData.TrimMore and upper-casing. An unknown name throws
      // ArgumentException and maps to NIL, which callers skip.
      uisnd = (UISound)Enum.Parse(typeof(UISound), MData.TrimMore(s).ToUpper());
    } catch (ArgumentException) {
      uisnd = UISound.NIL;
    }
    return uisnd;
  }

  void LateUpdate() {
    // Keep our AudioListener glued to the player.
    PlayerController pc = PlayerController.instance;
    if (pc != null) {
      this.transform.position = pc.transform.position;
    }

    // Finish up released sounds.
    lock (s_aryAsrcFinalized) {
      foreach (AudioSource asrcFinalized in s_aryAsrcFinalized) {
        ReleaseAsrc(asrcFinalized, true);
      }
      s_aryAsrcFinalized.Clear();
    }
    // Sources rejoin the pool only here, one frame after release. Those that were not
    // force-stopped may still be playing, and AsrcFindFree skips them until they are idle.
    for (int iAsrc = m_aryAsrcReleaseForceStop.Count - 1; iAsrc >= 0; --iAsrc) {
      AudioSource asrc = m_aryAsrcReleaseForceStop[iAsrc];
      asrc.Stop();
      asrc.loop = false;
      m_aryAsrc.Add(asrc);
    }
    m_aryAsrcReleaseForceStop.Clear();
    for (int iAsrc = m_aryAsrcRelease.Count - 1; iAsrc >= 0; --iAsrc) {
      AudioSource asrc = m_aryAsrcRelease[iAsrc];
      asrc.loop = false;
      m_aryAsrc.Add(asrc);
    }
    m_aryAsrcRelease.Clear();

    // Maintain the command sound associations.
    if (m_nLastLoadCount != ModelManager.Instance.loadCount) {
      m_nLastLoadCount = ModelManager.Instance.loadCount;
      m_mpOpCmdsnd.Clear();
      m_mpOpCmdsndPopup.Clear();
      m_mpUisndCmdsnd.Clear();
      MBucket bucket = ModelManager.GetBucket(COMMAND_SOUNDS_BUCKET);
      if (bucket != null) {
        foreach (string s in bucket.lines) {
          string[] aryStrTok = s.Split(new char[] { ':', ',' });
          if (aryStrTok.Length > 1) {
            if (aryStrTok[0] == MIN_COMMAND_SOUND_INTERVAL) {
              // If the value does not parse, TryParse sets the interval to 0, so command sounds
              // are not throttled.
              float.TryParse(aryStrTok[1], out m_dTCommandSoundMin);
            } else {
              MCommand.Op op = MCommand.StringToOp(aryStrTok[0]);
              if (op != MCommand.Op.INVALID) {
                bool fPopup = false;

                int iStrTok = 1;
                if (aryStrTok[iStrTok].Trim() == "popup") {
                  fPopup = true;
                  ++iStrTok;
                }
                // A line holding only the popup token has no sound name and is skipped.
                if (iStrTok < aryStrTok.Length) {
                  CommandSound csnd;
                  csnd.strSnd = aryStrTok[iStrTok++].Trim();
                  // A token that fails to parse still uses up its position, so later fields stay
                  // aligned.
                  if (aryStrTok.Length <= iStrTok || !float.TryParse(aryStrTok[iStrTok++], out csnd.gVol)) {
                    csnd.gVol = 1;
                  }
                  if (aryStrTok.Length <= iStrTok || !float.TryParse(aryStrTok[iStrTok++], out csnd.gPitch)) {
                    csnd.gPitch = 1;
                  }
                  if (aryStrTok.Length <= iStrTok || !int.TryParse(aryStrTok[iStrTok++], out csnd.nVariants)) {
                    csnd.nVariants = -1;
                  }

                  // A later line for the same op overwrites an earlier one.
                  if (fPopup) {
                    m_mpOpCmdsndPopup[op] = csnd;
                  } else {
                    m_mpOpCmdsnd[op] = csnd;
                  }
                }
              }
            }
          }
        }
      }

      // The same field layout, without the popup token, keyed by UISound names.
      bucket = ModelManager.GetBucket(UI_SOUNDS_BUCKET);
      if (bucket != null) {
        foreach (string s in bucket.lines) {
          string[] aryStrTok = s.Split(new char[] { ':', ',' });
          if (aryStrTok.Length > 1) {
            UISound uisnd = StringToUisnd(aryStrTok[0]);
            if (uisnd != UISound.NIL) {
              int iStrTok = 1;
              if (iStrTok < aryStrTok.Length) {
                CommandSound csnd;
                csnd.strSnd = aryStrTok[iStrTok++].Trim();
                if (aryStrTok.Length <= iStrTok || !float.TryParse(aryStrTok[iStrTok++], out csnd.gVol)) {
                  csnd.gVol = 1;
                }
                if (aryStrTok.Length <= iStrTok || !float.TryParse(aryStrTok[iStrTok++], out csnd.gPitch)) {
                  csnd.gPitch = 1;
                }
                if (aryStrTok.Length <= iStrTok || !int.TryParse(aryStrTok[iStrTok++], out csnd.nVariants)) {
                  csnd.nVariants = -1;
                }

                m_mpUisndCmdsnd[uisnd] = csnd;
              }
            }
          }
        }
      }
    }


    RefreshGlobalAudioSettings();

    // Play any appropriate sounds from the sequence sound map.
    // Iterate backwards so we can remove finished sequences as we go.
    for (int iSndseq = m_arySndseq.Count - 1; iSndseq >= 0; --iSndseq) {
      SoundSequence sndseq = m_arySndseq[iSndseq];

      // World-clock sequences wait while the world clock is paused.
      if (sndseq.fWorldClock && ClockState.IsPaused(ClockState.Clock.World)) {
        continue;
      }
      
      double tNow = (sndseq.fWorldClock
          ? ClockState.T(ClockState.Clock.World)
          : ClockState.T(ClockState.Clock.Realtime));

      if (tNow < sndseq.tNext) {
        continue;
      }

      // Plays at most one name per frame, and skips names with no clip without waiting. A 2.0 clip
      // with offset 0.5 makes the next name due 1.5 later.
      while (sndseq.iStrNext < sndseq.aryStrSound.Count) {
        string s = sndseq.aryStrSound[sndseq.iStrNext++];

        AudioClip snd = SoundLoader.instance.SndForName(s);
        if (snd == null) {
          continue;
        }
        PlaySoundInternal(s, snd, 1, 1, sndseq.fWorldClock);

        // Counted from the previous due time rather than tNow, so a frame that runs late does not
        // push back the rest of the sequence.
        sndseq.tNext += Mathf.Max(snd.length - sndseq.dTOffset, 0);
        break;
      }

      if (sndseq.iStrNext >= sndseq.aryStrSound.Count) {
        // Sequence ended: release it.
        sndseq.aryStrSound = null;
        m_arySndseq.RemoveAt(iSndseq);
      } else {
        // The struct copy must be written back, or the advanced index and time would be lost.
        m_arySndseq[iSndseq] = sndseq;
      }
    }

    // Musics crossfade, fade out the ones we're not using that are currently playing.
    for (int iAsrc = 0; iAsrc < m_aAsrcMusic.Length; ++iAsrc) {
      // Only sources that are no longer current fade here, and the new track starts at full volume
      // in SetMusic.
      if (iAsrc == m_iAsrcMusicCur) {
        continue;
      }
      AudioSource asrc = m_aAsrcMusic[iAsrc];
      if (!asrc.isPlaying) {
        continue;
      }
      float dTFade = m_aDtFadeMusic[iAsrc];
      if (dTFade < 0) {
        dTFade = WestOfLoathing.instance.musicFadeTime;
      }

      float volume;
      // Fade times under 0.015 stop the track at once. Otherwise FadeTo gets frame time over fade
      // time, e.g. 0.016 / 2 = 0.008.
      if (dTFade < 0.015f) {
        volume = 0;
      } else {
        float x = ClockState.Dt(ClockState.Clock.Realtime) / dTFade;
        volume = asrc.volume.FadeTo(0, x);
      }

      // A faded source is stopped and its clip cleared, which SetMusic reads as already silent.
      if (volume < 0.000001f) {
        asrc.Stop();
        asrc.clip = null;
      } else {
        asrc.volume = volume;
      }
    }

    bool fWorldPaused = ClockState.IsPaused(ClockState.Clock.World);

    // One-shot sounds tied to the world clock pause with it. Sources that ignore the listener
    // pause keep playing.
    AudioListener.pause = fWorldPaused;

    AudioMixer audiomix = WestOfLoathing.instance.audioMixer;
    string snapshot = Waa.mixerSnapshot;
    AudioMixerSnapshot ams = audiomix.FindSnapshot(snapshot);
    // If the snapshot is not found, the default is tried instead. With neither found, the mixer
    // keeps its current snapshot.
    if (ams == null && snapshot != DEFAULT_MIXER_SNAPSHOT) {
      // Fall back to default snapshot
      ams = audiomix.FindSnapshot(DEFAULT_MIXER_SNAPSHOT);
    }

    if (ams != null) {
      ams.TransitionTo(WestOfLoathing.DEFAULT_MIXER_FADE_TIME);
    }

    // Adjust mixer volumes
    float volSfx = MPlayer.instance.sfxLevel * 0.01f;
    // Turns a percentage into decibels: 50 gives about -6.02 and 100 gives 0. A level of 0 gives
    // negative infinity, which the clamp raises to zeroVolume.
    volSfx = Mathf.Log10(volSfx) * 20;
    float kVol = Mathf.Clamp(volSfx, WestOfLoathing.instance.zeroVolume, 0);
    audiomix.SetFloat(MIXER_LEVEL_SFX, kVol);

    float volMusicPrev;
    if (audiomix.GetFloat(MIXER_LEVEL_MUSIC, out volMusicPrev)) {
      // While paused outside the options menu, cap the music at the UI
      // music volume; full volume otherwise
      bool fOptionsOpen = WestOfLoathing.instance.state_machine.HasState("options");
      float kMax;
      // While the world is paused and options are closed, music is capped at the UI music volume
      // instead of 0 dB.
      if (fWorldPaused && !fOptionsOpen) {
        kMax = WestOfLoathing.instance.uiMusicVolume;
      } else {
        kMax = 0;
      }

      float volMusic = MPlayer.instance.musicLevel * 0.01f;
      volMusic = Mathf.Log10(volMusic) * 20;
      kVol = Mathf.Clamp(volMusic, WestOfLoathing.instance.zeroVolume, kMax);

      // Don't fade up on initial load (so music starts asap)
      // Or if the options menu is open
      float x;
      if (m_fFirstUpdate || fOptionsOpen) {
        x = kVol;
      } else {
        // The level moves from its current mixer value toward the target, at volumeFadeRate per
        // second of realtime.
        x = WestOfLoathing.instance.volumeFadeRate * ClockState.Dt(ClockState.Clock.Realtime);
        x = volMusicPrev.FadeTo(kVol, x);
      }
      audiomix.SetFloat(MIXER_LEVEL_MUSIC, x);
    }

    // Compensate the mixer pitch for the audio rate
    audiomix.SetFloat(MIXER_PITCH_SHIFT, 1f / Mathf.Max(0.5f, audioRate));

    m_fFirstUpdate = false;
  }

  void LogSounds() {
  }

  /// <summary>
  /// Leaves the source in the pool, so it only stays busy while playing. Returns null when every
  /// pooled source is playing.
  /// </summary>
  AudioSource AsrcFindFree() {
    foreach (AudioSource asrc in m_aryAsrc) {
      if (!asrc.isPlaying) {
        return asrc;
      }
    }
    LogSounds();
    return null;
  }

  /// <summary>
  /// Removes the source from the pool, so no one-shot can take it until a release and the next
  /// LateUpdate return it.
  /// </summary>
  AudioSource AsrcReserveFree() {
    for (int i = 0; i < m_aryAsrc.Count; ++i) {
      AudioSource asrc = m_aryAsrc[i];
      if (!asrc.isPlaying) {
        m_aryAsrc.RemoveAt(i);
        m_cAsrcReserved++;
        return asrc;
      }
    }
    LogSounds();
    return null;
  }

  /// <summary>
  /// Only queues the source; it rejoins the pool in the next LateUpdate.
  /// </summary>
  void ReleaseAsrc(AudioSource asrc, bool fForceStop = true) {
    if (asrc != null) {
      m_cAsrcReserved--;
      if (fForceStop) {
        m_aryAsrcReleaseForceStop.Add(asrc);
      } else {
        m_aryAsrcRelease.Add(asrc);
      }
    }
  }

  public void PlaySound(string strName) {
    PlaySound(strName, 1, 1, true);
  }

  //! Plays a sound with the given pitch.
  public void PlaySoundShifted(string strName, float gPitch) {
    PlaySound(strName, 1, gPitch, true);
  }

  public void PlaySoundUI(string strName) {
    PlaySound(strName, 1, 1, false);
  }

  /// <summary>
  /// fPauseWithWorldClock false lets the sound keep playing while the listener is paused.
  /// </summary>
  public void PlaySound(string strName, float gVolume, float gPitch, bool fPauseWithWorldClock) {
    if (String.IsNullOrEmpty(strName)) {
      // Empty or null sound strings should simply be ignored.
      return;
    }

    AudioClip clip = SoundLoader.instance.SndForName(strName);
    PlaySoundInternal(strName, clip, gVolume, gPitch, fPauseWithWorldClock);
  }

  void PlaySoundInternal(string strName, AudioClip snd, float gVolume, float gPitch, bool fPauseWithWorldClock) {
    if (snd == null || sfxDisabled) {
      return;
    }

    AudioSource asrc = AsrcFindFree();
    if (asrc == null) {
      return;
    }

    asrc.clip = snd;
    asrc.loop = false;
    asrc.volume = gVolume;
    asrc.pitch = gPitch * audioRate;
    asrc.ignoreListenerPause = !fPauseWithWorldClock;
    asrc.Play();
  }

  /// <summary>
  /// The list is stored by reference, and its first name is due at once, so it plays on the next
  /// LateUpdate.
  /// </summary>
  public void PlaySoundSequence(List<string> aryStrSound, float dTOffset, bool fPauseWithWorldClock) {
    SoundSequence sndseq;
    sndseq.aryStrSound = aryStrSound;
    sndseq.dTOffset = dTOffset;
    sndseq.fWorldClock = fPauseWithWorldClock;
    sndseq.tNext = (fPauseWithWorldClock
        ? ClockState.T(ClockState.Clock.World)
        : ClockState.T(ClockState.Clock.Realtime));
    sndseq.iStrNext = 0;
    m_arySndseq.Add(sndseq);
  }

  public void PlayCommandSound(MCommand.Op op, bool isPopup) {
    double tNow = ClockState.T(ClockState.Clock.Realtime);
    if (tNow < m_tNextCommandSound) {
      // Too soon to play a command sound.
      return;
    }

    CommandSound csnd;
    // Popup calls try the popup table first and fall back to the regular one. An op found in
    // neither table returns without starting the interval.
    if (!(isPopup && m_mpOpCmdsndPopup.TryGetValue(op, out csnd)) &&
        !m_mpOpCmdsnd.TryGetValue(op, out csnd)) {
      return;
    }

    string strSnd = csnd.strSnd;
    if (csnd.nVariants > 0) {
      // Random.Range's upper bound is exclusive, so 3 variants give a suffix of 01 to 03, e.g.
      // "hit02".
      strSnd = string.Format("{0}{1:00}", strSnd, UnityEngine.Random.Range(0, csnd.nVariants) + 1);
    }

    // Don't mark as already played if there was an error looking it up.
    m_tNextCommandSound = tNow + m_dTCommandSoundMin;

    // Popup sounds ignore the listener pause, while other command sounds pause with the world.
    PlaySound(strSnd, csnd.gVol, csnd.gPitch, !isPopup);
  }

  public void PlayUISound(UISound uisnd) {
    CommandSound csnd;
    if (!m_mpUisndCmdsnd.TryGetValue(uisnd, out csnd)) {
      return;
    }

    string strSnd = csnd.strSnd;
    if (csnd.nVariants > 0) {
      strSnd = string.Format("{0}{1:00}", strSnd, UnityEngine.Random.Range(0, csnd.nVariants) + 1);
    }

    PlaySound(strSnd, csnd.gVol, csnd.gPitch, false);
  }

  /// <summary>
  /// The volume always applies, but the clip restarts only when the name changes. While effects are
  /// disabled, the name is treated as null, which silences the slot.
  /// </summary>
  public void SetAmbientSound(int iAsrc, string strName, float uVolume) {
    if (iAsrc < 0 || iAsrc >= m_aryStrAmbient.Count) {
      return;
    }

    if (sfxDisabled) {
      strName = null;
    }

    AudioSource asrc = m_aryAsrcAmbient[iAsrc];
    asrc.volume = uVolume;

    if (m_aryStrAmbient[iAsrc] == strName) {
      return;
    }

    asrc.Stop();

    m_aryStrAmbient[iAsrc] = strName;

    if (String.IsNullOrEmpty(strName)) {
      return;
    }

    AudioClip snd = SoundLoader.instance.SndForName(strName);
    if (snd == null) {
      return;
    }

    asrc.clip = snd;
    // The pitch follows the audio rate only when the clip starts.
    asrc.pitch = audioRate;
    asrc.Play();
  }

  /// <summary>
  /// A new track goes to the other source and becomes current, leaving the old one to fade in
  /// LateUpdate. An empty name switches to a stopped source, so the old track fades to silence.
  /// </summary>
  public void SetMusic(string strMusic, float uVolume, float dTFade) {
    if (String.IsNullOrEmpty(strMusic)) {
      if (m_aAsrcMusic[m_iAsrcMusicCur].clip == null) {
        // Already silent, don't need to change anything
        return;
      }
    } else if (m_aStrMusicName[m_iAsrcMusicCur] == strMusic) {
      // Already playing, just change volume.
      m_aAsrcMusic[m_iAsrcMusicCur].volume = uVolume;
      m_aDtFadeMusic[m_iAsrcMusicCur] = dTFade;
      return;
    }

    // With two sources, 0 becomes 1 and 1 becomes 0.
    m_iAsrcMusicCur = (m_iAsrcMusicCur + 1) % m_aAsrcMusic.Length;
    m_aStrMusicName[m_iAsrcMusicCur] = strMusic;
    m_aDtFadeMusic[m_iAsrcMusicCur] = dTFade;
    AudioSource asrc = m_aAsrcMusic[m_iAsrcMusicCur];

    asrc.Stop();

    if (String.IsNullOrEmpty(strMusic)) {
      return;
    }

    AudioClip snd = SoundLoader.instance.SndForName(strMusic);
    if (snd == null) {
      return;
    }

    asrc.clip = snd;
    asrc.volume = uVolume;
    asrc.pitch = 1;
    asrc.Play();
  }

  /// <summary>
  /// The caller owns the handle until Release. The clip may be null if the name is unknown, and the
  /// handle holds null when no source was idle.
  /// </summary>
  public SoundHandle SndhCreate(string strName) {
    AudioClip snd = SoundLoader.instance.SndForName(strName);

    AudioSource asrc = AsrcReserveFree();
    if (asrc != null) {
      asrc.clip = snd;
      asrc.pitch = audioRate;
      asrc.ignoreListenerPause = false;
      asrc.volume = 1;
    }

    return new SoundHandle(asrc);
  }

  /// <summary>
  /// Reuses the most recently freed source or instantiates the prefab, and the caller returns it
  /// with ReleasePositional. A range of 4 sets maxDistance to 20, and a negative range keeps the
  /// current value.
  /// </summary>
  public AudioSource AsrcGetPositional(string strName, float sRange = -1) {
    if (sfxDisabled) {
      return null;
    }

    AudioClip clip = SoundLoader.instance.SndForName(strName);
    if (clip == null) {
      return null;
    }

    AudioSource asrc;
    if (m_aryAsrcPositionalFree.Count > 0) {
      asrc = m_aryAsrcPositionalFree[m_aryAsrcPositionalFree.Count - 1];
      m_aryAsrcPositionalFree.RemoveAt(m_aryAsrcPositionalFree.Count - 1);
    } else {
      asrc = Instantiate<AudioSource>(WestOfLoathing.instance.positionalAudioPrefab);
    }
    asrc.clip = clip;
    if (sRange >= 0) {
      asrc.maxDistance = sRange * POSITIONAL_SOUND_FALLOFF_MULTIPLIER;
    }
    AudioMixer audiomix = WestOfLoathing.instance.audioMixer;
    AudioMixerGroup amgSfx = audiomix.FindMatchingGroups(MIXER_GROUP_SFX)[0];
    asrc.outputAudioMixerGroup = amgSfx;

    asrc.pitch = audioRate;

    return asrc;
  }

  public void ReleasePositional(AudioSource asrc) {
    if (asrc == null) {
      return;
    }
    // Once 32 idle sources are kept, a released source's whole object is destroyed instead.
    if (m_aryAsrcPositionalFree.Count >= MAX_FREE_POSITIONAL_SOUNDS) {
      Destroy(asrc.gameObject);
      return;
    }

    // Back to the pool we go!
    asrc.Stop();
    asrc.clip = null;
    // Parenting under the player keeps pooled sources out of the scene objects that used them.
    asrc.transform.SetParent(this.transform, false);
    m_aryAsrcPositionalFree.Add(asrc);
  }
}
