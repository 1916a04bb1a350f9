using UnityEngine;
using System;

/// <summary>
/// Game clocks derived from Unity's unscaled frame time. Clocks are ordered from Realtime up to
/// World, and each clock's rate is multiplied by every clock after it, so pausing Dialog also stops
/// World.
/// </summary>
public class ClockState : MonoBehaviour {
    public enum Clock {
        World,
        Dialog,
        Console,
        Realtime
    }
        

    public bool DEBUG_LOG_SHORT_FRAMES = false;

    /// <summary>
    /// Frames longer than this are treated as stalls and replaced with NOMINAL_DT.
    /// </summary>
    const double MAX_DT = 0.1;
    const double NOMINAL_DT = 0.016666666666666666;
    const double DT_COMPLAINT_INTERVAL = 1;
    public double MINIMUM_DT = 1.0 / 480.0;

    double[] m_aT = null;   // the current clock value
    double[] m_adT = null;  // the last delta-T
    double[] m_ardT = null; // the current ratio of unity time to clock time. Higher numbers 
    double[] m_ardTCalc = null; // temp buffer used to track calculated ratio after dependencies
    int[] m_aCPause = null; // pause count for the respective clock
    /// <summary>
    /// Time credited to a frame shorter than MINIMUM_DT is subtracted from the next frame, so total
    /// time stays close to real time.
    /// </summary>
    double m_dTRealDebt = 0; // how much real time we owe for having converted to higher framerate.
    double m_dTLastDeltaTimeComplaint = DT_COMPLAINT_INTERVAL;

    static ClockState s_cs = null;

    int m_cDeltaTimeComplaintSkipped = 0;

    /// <summary>
    /// Created on first access and never saved with the scene; OnDestroy clears it so the next
    /// access makes a new one.
    /// </summary>
    public static ClockState instance
    {
        get
        {
            if (s_cs == null) {
                var goClock = new GameObject("Clock");
                goClock.hideFlags = HideFlags.DontSave;
                s_cs = goClock.AddComponent<ClockState>();
            }
            return s_cs;
        }
    }

    void Awake() {
        int c = System.Enum.GetNames(typeof(Clock)).Length;
        m_aT = new double[c];
        m_adT = new double[c];
        m_ardT = new double[c];
        m_ardTCalc = new double[c];
        m_aCPause = new int[c];
        for(int iT = 0; iT < c; iT++) {
            m_aT[iT] = 0;
            m_adT[iT] = 0;
            m_ardT[iT] = 1.0;
            m_ardTCalc[iT] = 1.0;
            m_aCPause[iT] = 0;
        }
    }


    private void OnDestroy() {
        s_cs = null;
    }

    void Update() {
        // Removes the time credited in the previous frame before checking against the limits.
        double rdT = ((double)Time.unscaledDeltaTime) - m_dTRealDebt;

        if(rdT < MINIMUM_DT) {
            // we're running faster than our min-time, so 
            // we need to absorb some of our extra speed to avoid potentially
            // degenerate cases.
            if(m_dTLastDeltaTimeComplaint >= DT_COMPLAINT_INTERVAL) {
                m_dTLastDeltaTimeComplaint = 0;
                m_cDeltaTimeComplaintSkipped = 0;
            } else {
                m_cDeltaTimeComplaintSkipped++;
            }

            // record our debt
            m_dTRealDebt = MINIMUM_DT - (rdT < 0 ? 0 : rdT);
            rdT = MINIMUM_DT;
        } else {
            m_dTRealDebt = 0;
        }

        if(rdT > MAX_DT) {
            // we're going slower than our max-time, so our frame time will stick out.
            // (generally this would be because of some event stalling the system, like a load).
            // so we just go on normal time as if the frame time is based on our game framerate,
            // it'll just skip a bit.
            rdT = NOMINAL_DT;
        }

        double rdtCur = 1.0;    // clock-relative-dT (relative to unity time) 
        // Walks from the last clock to the first so each clock's rate includes the factors of the
        // clocks after it.
        for (int iT = m_aT.Length - 1; iT >= 0; --iT) {
            // user ratio multiels
            rdtCur *= m_aCPause[iT] > 0 ? 0.0 : m_ardT[iT];

            // apply the appropriate change to the time for the clock
            double dTClock = rdT * rdtCur;
            m_aT[iT] += dTClock;
            m_adT[iT] = dTClock;
            m_ardTCalc[iT] = rdtCur;
        }

        // Unity's own time scale follows the World clock, so physics and animation stop when World
        // is paused.
        Time.timeScale = (float) Rdt(Clock.World);
    }

    public static double T(Clock c = Clock.World) {
        return instance.m_aT[(int)c];
    }

    public static float Dt(Clock c = Clock.World) {
        return (float) instance.m_adT[(int)c];
    }

    public static void PushPause(Clock c = Clock.World) {
        instance.m_aCPause[(int)c]++;
    }

    public static void PopPause(Clock c = Clock.World) {
        // Unlike Blur.Pop this does not clamp at zero, so an extra Pop leaves a negative count and
        // the clock runs until the count goes back above zero.
        instance.m_aCPause[(int)c]--;
    }

    public static void SetClockRatio(double rdT, Clock c = Clock.World) {
        // Stored ratio takes effect on the next Update, once it has been combined with the clocks
        // after it.
        instance.m_ardT[(int)c] = rdT;
    }

    public static double Rdt(Clock c = Clock.World) {
        return instance.m_ardTCalc[(int)c];
    }

    /// <summary>
    /// Compares against a tiny epsilon instead of zero because the computed rate is a product of
    /// doubles.
    /// </summary>
    public static bool IsPaused(Clock c = Clock.World) {
        return Rdt(c) <= 0.00000001;
    }
}
