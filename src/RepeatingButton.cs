/*
 * Extends Button to fire onRepeat while held: first after RepeatStartTime, then every
 * RepeatInterval, measured in Time.realtimeSinceStartup. A negative m_tNextRepeat means the button
 * is not held.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class RepeatingButton : Button
{
    public float RepeatStartTime = 1f;
    public float RepeatInterval  = 0.25f;

    [SerializeField]
    private RepeatEvent m_OnRepeat = new RepeatEvent();

    private float m_tNextRepeat = -1f;

    #region Properties

    public RepeatEvent onRepeat { get { return m_OnRepeat; } }

    #endregion

    protected override void OnEnable()
    {
        base.OnEnable();
        // Resetting here stops repeats from resuming after the button is re-enabled.
        m_tNextRepeat = -1f;
    }

    public override void OnPointerDown(PointerEventData ped)
    {
        m_tNextRepeat = Time.realtimeSinceStartup + RepeatStartTime;
        base.OnPointerDown(ped);
    }

    public override void OnPointerUp(PointerEventData ped)
    {
        base.OnPointerUp(ped);
        m_tNextRepeat = -1f;
    }

    void Update()
    {
        if (m_tNextRepeat < 0f)
            return;
        float t = Time.realtimeSinceStartup;
        if (t >= m_tNextRepeat)
        {
            // The next repeat is scheduled from now, so at most one invoke happens per frame.
            // Example: a press at t=0 fires at 1.0, 1.25, 1.5 and so on.
            m_tNextRepeat = t + RepeatInterval;
            onRepeat.Invoke();
        }
    }

    #region Classes

    [Serializable]
    public class RepeatEvent : UnityEvent { }

    #endregion
}
