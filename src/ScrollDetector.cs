/*
 * Forwards pointer scroll events to a UnityEvent with the scroll delta first and the pointer
 * position second.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ScrollDetector : MonoBehaviour, IScrollHandler
{
    [SerializeField]   private ScrollEvent m_OnScroll = new ScrollEvent();

    #region Properties

    public ScrollEvent onScroll { get { return m_OnScroll; } }

    #endregion

    public void OnScroll(PointerEventData ped)
    {
        m_OnScroll.Invoke(ped.scrollDelta, ped.position);
    }

    #region Classes

    [Serializable]
    public class ScrollEvent : UnityEvent<Vector2, Vector2> { }

    #endregion
}
