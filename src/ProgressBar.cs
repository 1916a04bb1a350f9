/*
 * Animates a bar's width toward target at a rate of one full 0..1 range per fillTime, using the
 * Dialog clock.
 */
using UnityEngine;

public class ProgressBar : MonoBehaviour
{
    public RectTransform bar;
    public int inset;

    /// <summary>
    /// The setter resizes the bar immediately.
    /// </summary>
    public float currentValue
    {
        get{ return cur; }
        set{ cur = value; SetValue(cur); }
    }

    public float fillTime = 1.0f;

    [SerializeField] float cur = 0.5f;
    public float target = 0.5f;

    void Update()
    {
        // The Max and Min clamps stop exactly at target instead of overshooting it.
        if (currentValue > target)
        {
            float un = currentValue - ClockState.Dt(ClockState.Clock.Dialog) / fillTime;
            currentValue = Mathf.Max(un, target);
            return;
        }
        else if (currentValue < target)
        {
            float un = currentValue + ClockState.Dt(ClockState.Clock.Dialog) / fillTime;
            currentValue = Mathf.Min(un, target);
            return;
        }
    }

    /// <summary>
    /// Example: a parent 200 wide with inset 5 and u 0.5 gives a width of 95. Values outside 0..1
    /// are clamped first.
    /// </summary>
    void SetValue(float u)
    {
        if (bar == null)
            return;

        RectTransform rt = bar.parent as RectTransform;
        if (rt == null)
            return;

        u = Mathf.Clamp01(u);
        float wMax = rt.rect.size.x;
        if (inset > 0)
            wMax -= inset * 2;
        float w = wMax * u;

        bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, w);
    }
}
