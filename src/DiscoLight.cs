/*
 * Supplies count rotating beams timed from the world clock since Awake, each cycling through fade
 * in, on, fade out and off, offset by phaseMultiplier seconds per beam.
 */
using UnityEngine;

public class DiscoLight : LightSource {

  public Texture texture;
  public Vector2 pivot;

  public int rotateSpeed;
  public int count = 1;
  public float beamWidth = 10;
  public float phaseMultiplier = 1;
  public float onTime;
  public float fadeInTime = 0.5f;
  public float fadeOutTime = 0.5f;
  public float offTime;

  double m_tStart;

  public void Awake() {
    m_tStart = ClockState.T(ClockState.Clock.World);
  }

  public override int LightCount() { return count; }

  public override LightInfo Light(int iLight) {
    float t = (float)(ClockState.T(ClockState.Clock.World) - m_tStart);
    float pd = fadeInTime + onTime + fadeOutTime + offTime;

    LightInfo info;
    info.texture = texture;
    info.pivot = pivot;
    // Beams are spread evenly: count 4 starts them at 0, 90, 180 and 270 degrees.
    info.angle = t * rotateSpeed + 360f * iLight / count;
    float tLight = t + iLight * phaseMultiplier;
    tLight /= pd;
    // Wraps the time into one period: with pd 2, a time of 5.5 becomes 1.5.
    tLight -= Mathf.Floor(tLight);
    tLight *= pd;
    // With fades of 0.5, on 1 and off 0, a wrapped time of 0.25 gives alpha 0.5.
    info.alpha = Mathf.Min(1.0f, Mathf.Min(tLight / fadeInTime, (pd - offTime - tLight) / fadeOutTime));
    info.width = beamWidth;
    return info;
  }
}
