/*
 * Draws a beam between two points as a row of sprite chunks laid along the line. After Trigger,
 * Update advances the far edge of a visible window toward the end at travelSpeed; once duration
 * has passed, it advances the near edge too, so the beam retracts. Chunks that leave the window
 * move to a fade-out list and are destroyed once their alpha drops to about zero. Each frame,
 * FadeChunk cycles every live chunk's sprite once per lifetime and sets its alpha. All timing uses
 * the world clock from ClockState.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class BeamEmitter2 : MonoBehaviour {
  public string[] spriteNames;
  public Sprite[] sprites;
  /// <summary>
  /// Target chunk length: count is max(1, round(length / spacing)), and the length is then split
  /// evenly. For example, length 230 and spacing 100 give 2 chunks of 115, each stretched to x
  /// scale 1.15.
  /// </summary>
  public float spacing = 100;
  // if negative or zero, then will spawn up to end immediately
  public float travelSpeed = -1;
  // negative corresponds to continuous
  public float duration = 1;
  /// <summary>
  /// Period of each chunk's sprite cycle; within every cycle, alpha fades over the last fadeOutTime
  /// seconds.
  /// </summary>
  public float lifetime = 0.1f;
  public float fadeInTime;
  public float fadeOutTime;
  public float fadeOutTimeFinal;
  public enum AnimType {None, Random, Ordered};
  public AnimType animationType = AnimType.None;
  public bool triggerOnSpawn = true;
  public bool unspawnOnUntrigger;
  /// <summary>
  /// A value type, so Update copies each one out, changes it through FadeChunk by ref, and writes
  /// it back into its list.
  /// </summary>
  struct Chunk {
    public int index;
    public SpriteRenderer sprend;
    public double lastSpawnTime;
    public int spriteIndex;
  }

  bool m_fTriggered;
  bool m_fWasTriggered;

  /// <summary>
  /// World time of the last Trigger; m_sStartCur and m_sEndCur are distances from start that bound
  /// the visible part of the beam.
  /// </summary>
  double m_tStarted = -1;
  float m_sStartCur, m_sEndCur;
  List<Chunk> m_aryChunk = new List<Chunk>();
  List<Chunk> m_aryChunkFadeOut = new List<Chunk>();

  public Transform startTransform;
  public Vector3 startPosition;
  public Transform endTransform;
  public Vector3 endPosition;

  /// <summary>
  /// In this object's local space; with startTransform set, startPosition is read as local to that
  /// transform and converted.
  /// </summary>
  public Vector3 start {
    get {
      if (startTransform == null) {
        return startPosition;
      } else {
        return transform.InverseTransformPoint(startTransform.TransformPoint(startPosition));
      }
    }
  }

  public Vector3 end {
    get {
      if (endTransform == null) {
        return endPosition;
      } else {
        return transform.InverseTransformPoint(endTransform.TransformPoint(endPosition));
      }
    }
  }

  /// <summary>
  /// Stays true after Untrigger while any chunk is still shown or fading, so Update keeps running
  /// until the beam has faded.
  /// </summary>
  public bool isRunning {
    get {
      return m_fTriggered || 
        (m_aryChunk.Count > 0) ||
        (m_aryChunkFadeOut.Count > 0);
    }
  }

  public bool hitEnd { get; private set; }

  /// <summary>
  /// fadeOutTimeFinal falls back to the fadeOutTime read just before it, so these two reads must
  /// stay in this order; any unknown animation string gives None.
  /// </summary>
  public void Init(MParticleSystem mpsys) {
    if (mpsys == null) {
      return;
    }

    spriteNames = mpsys.GetArray("spriteNames").ToArray();
    spacing = mpsys.GetFloat("spacing", 10f);
    travelSpeed = mpsys.GetFloat("speed", 100f);
    duration = mpsys.GetFloat("duration", 1f);
    lifetime = mpsys.GetFloat("lifetime", 1f);
    fadeInTime = mpsys.GetFloat("fadeInTime", 0f);
    fadeOutTime = mpsys.GetFloat("fadeOutTime", 0f);
    fadeOutTimeFinal = mpsys.GetFloat("fadeOutTimeFinal", fadeOutTime);

    string animType = mpsys.GetString("animation", null);
    if (animType == "ordered") {
      animationType = AnimType.Ordered;
    } else if (animType == "random") {
      animationType = AnimType.Random;
    } else {
      animationType = AnimType.None;
    }

    triggerOnSpawn = mpsys.GetBool("triggerOnSpawn", triggerOnSpawn);
    unspawnOnUntrigger = mpsys.GetBool("unspawnOnUntrigger", unspawnOnUntrigger);
  }

  // Use this for initialization
  void Start () {
    // Sprites assigned directly win over spriteNames.
    if (sprites == null || sprites.Length == 0) {
      if (spriteNames != null && spriteNames.Length > 0) {
        sprites = new Sprite [spriteNames.Length];
        for (int i = 0; i < spriteNames.Length; i += 1) {
          sprites [i] = SpriteLoader.SpriteParticleForName (spriteNames [i]);
        }
      }
    }

    if (triggerOnSpawn) {
      Trigger();
    }
  }

  public void Trigger() {
    // Triggering again while active does not restart the beam or reset its window.
    if (m_fTriggered) {
      return;
    }
    m_fTriggered = true;
    m_fWasTriggered = true;
    hitEnd = false;
    m_tStarted = ClockState.T (ClockState.Clock.World);
    m_sStartCur = 0;
    m_sEndCur = 0;
  }

  public void Untrigger() {
    m_fTriggered = false;
  }

  // Update is called once per frame
  void Update () {
    // Without sprites, a trigger reports hitEnd at once and ends.
    if (sprites == null || sprites.Length == 0) {
      if (m_fTriggered) {
        hitEnd = true;
        Untrigger();
      }
      return;
    }

    if (!isRunning) {
      return;
    }

    var dt = ClockState.Dt (ClockState.Clock.World);
    var start = this.start;
    var end = this.end;

    var offsetvec = end - start;
    var length = offsetvec.magnitude;

    // A non-positive speed makes the step unbounded, so each edge reaches the end in a single
    // frame.
    float moveBy = (travelSpeed > 0 ? travelSpeed * dt : float.MaxValue);

    if (length - m_sEndCur <= moveBy) {
      m_sEndCur = length;
      hitEnd = true;
    } else {
      m_sEndCur += moveBy;
    }
    var tCur = ClockState.T (ClockState.Clock.World);
    // A duration of zero or less never moves the near edge, so the beam stays until the window
    // empties some other way.
    if (duration > 0 && tCur - m_tStarted >= duration) {
      if (length - m_sStartCur <= moveBy) {
        m_sStartCur = length;
      } else {
        m_sStartCur += moveBy;
      }
    }

    var count = Mathf.Max(1, Mathf.RoundToInt(length / spacing));
    var chunkLength = length / count;
    var tiledScale = new Vector3(chunkLength / spacing, 1, 1);

    // rotation for chunks is the same no matter what
    var rotation = new Vector3 (
                     Waa.instance != null ? Waa.instance.cameraTilt - transform.eulerAngles.x : 0,
                     0,
                     Mathf.Atan2(offsetvec.y, offsetvec.x) * Mathf.Rad2Deg);

    // Position of the chunks is _only_ dependent on the two endpoints (we don't apply movement)
    // so we don't care about updating unless one of the endpoints moves.
    bool moveChunks = (startTransform != null || endTransform != null);

    // Window of chunk indices; with chunkLength 115, start 0 and end 200, chunks 0 and 1 are live.
    var iChunkMin = Mathf.FloorToInt (m_sStartCur / chunkLength);
    var iChunkMax = Mathf.CeilToInt (m_sEndCur / chunkLength);
    // trim
    for (int i = m_aryChunk.Count-1; i >= 0; i -= 1) {
      var index = m_aryChunk[i].index;
      if (index < iChunkMin || index >= iChunkMax) {
        m_aryChunkFadeOut.Add (m_aryChunk [i]);
        m_aryChunk.RemoveAt (i);
      }
    }
    moveChunks = true;
    for (int iChunk = iChunkMin; iChunk < iChunkMax; iChunk += 1) {
      var u = iChunk * chunkLength;

      var setup = moveChunks;

      Chunk ch;
      // A chunk's list slot is iChunk - iChunkMin; if that slot is past the list's end, a new
      // chunk is created and appended.
      if (iChunk - iChunkMin >= m_aryChunk.Count) {
        GameObject chgo = new GameObject ("chunk_" + iChunk);
        chgo.AddComponent (typeof(SpriteRenderer));
        chgo.transform.SetParent (transform, false);
        ch = new Chunk ();
        ch.index = iChunk;
        ch.lastSpawnTime = tCur;
        switch (animationType) {
          default:
          case AnimType.None:
            ch.spriteIndex = UnityEngine.Random.Range (0, sprites.Length);
            break;
          case AnimType.Random:
            ch.spriteIndex = UnityEngine.Random.Range (0, sprites.Length);
            break;
          case AnimType.Ordered:
            // Ordered starts each chunk at its own index so neighbouring chunks show successive
            // sprites.
            ch.spriteIndex = iChunk % sprites.Length;
            break;
        }

        ch.sprend = chgo.GetComponent<SpriteRenderer> ();
        ch.sprend.sprite = sprites[ch.spriteIndex];
        m_aryChunk.Add (ch);
      } else {
        ch = m_aryChunk [iChunk - iChunkMin];
      }
      if (setup) {
        // Places the chunk at the middle of its span as a fraction of length; chunk 1 of a 230
        // beam centres at 172.5, that is start + offset * 0.75. Max(1, length) avoids dividing by
        // zero.
        ch.sprend.transform.localPosition =  (start + (offsetvec * (u + (chunkLength * 0.5f))) / Mathf.Max(1, length));
        ch.sprend.transform.localEulerAngles = rotation;
        ch.sprend.transform.localScale = tiledScale;
      }

      FadeChunk (ref ch, tCur, unspawn:false);
      m_aryChunk [iChunk - iChunkMin] = ch;
    }

    for (int iChunk = m_aryChunkFadeOut.Count-1; iChunk >= 0; iChunk -= 1) {
      var ch = m_aryChunkFadeOut [iChunk];
      if (FadeChunk (ref ch, tCur, unspawn:true)) {
        m_aryChunkFadeOut.RemoveAt (iChunk);
      } else {
        m_aryChunkFadeOut [iChunk] = ch;
      }
    }

    // The window is empty once the near edge reaches length, which ends the trigger.
    if (m_aryChunk.Count == 0) {
      m_fTriggered = false;
    }
    // Destroys the whole emitter only after a trigger and once every chunk has faded out.
    if (!isRunning && unspawnOnUntrigger && m_fWasTriggered) {
      Destroy (this.gameObject);
    }
	}

  private bool FadeChunk (ref Chunk chunk, double tCur, bool unspawn) {
    // Returns true only for a fading chunk whose GameObject it has just destroyed.
    var age = (float)(tCur - chunk.lastSpawnTime);

    if (!unspawn && age >= this.lifetime) {
      // Steps by one lifetime, not to tCur, so the cycle keeps its phase; at most one step is
      // taken per call.
      chunk.lastSpawnTime += this.lifetime;
      age = (float)(tCur - chunk.lastSpawnTime);

      switch (animationType) {
        default:
        case AnimType.None:
          break;
        case AnimType.Ordered:
          chunk.spriteIndex = (chunk.spriteIndex + 1) % sprites.Length;
          chunk.sprend.sprite = sprites [chunk.spriteIndex];
          break;
        case AnimType.Random:
          // Adds 1 to Length-1 (Range's upper bound is exclusive), so with several sprites the new
          // one always differs from the current one.
          chunk.spriteIndex = (chunk.spriteIndex + UnityEngine.Random.Range (1, sprites.Length)) % sprites.Length;
          chunk.sprend.sprite = sprites [chunk.spriteIndex];
          break;
      }
    }

    float fade;
    if (unspawn) {
      // Turns the current alpha back into remaining fade time and takes off this frame; a=0.5 with
      // fadeOutTimeFinal 0.4 gives 0.2s, minus dt 0.05 leaves 0.15, so alpha becomes 0.375.
      var a = chunk.sprend.color.a;
      var fadeTotalTime = a * fadeOutTimeFinal;
      fadeTotalTime -= ClockState.Dt (ClockState.Clock.World);
      fade = fadeTotalTime / fadeOutTimeFinal;
    } else {
      // For example, lifetime 1, fadeOutTime 0.2 and age 0.9 give 0.5.
      fade = (lifetime - age) / fadeOutTime;
    }
    // Alpha is the lowest of the fade-in ramp, the fade-out and 1; with fadeInTime 0 and a
    // positive age the float division gives infinity, so the ramp has no effect.
    var a1 = Mathf.Min (1, Mathf.Min (age / fadeInTime, fade));

    if (unspawn && a1 <= 0.0001f) {
      Destroy (chunk.sprend.gameObject);
      return true;
    }

    chunk.sprend.color = chunk.sprend.color.WithAlpha (a1);
    return false;
  }
}
