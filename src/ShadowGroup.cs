/*
 * Groups shadow casters so they are all pressed onto this object's plane and share one light
 * height. Each group gets an increasing id in Awake and is listed in groups while enabled. Casters
 * join by id, and Project, called from elsewhere, projects every member.
 */
using System.Collections.Generic;
using UnityEngine;

public class ShadowGroup : MonoBehaviour
{
    public const int GROUPID_INVALID = -1;

    public static List<ShadowGroup> groups = new List<ShadowGroup>();

    private static int s_groupidNext;

    private int m_groupid;
    private float m_yMaxPrev;
    private List<ShadowCaster> m_aryShadow = new List<ShadowCaster>();

    /// <summary>
    /// Does nothing if no enabled group has that id.
    /// </summary>
    public static void AddShadowToGroup(ShadowCaster shadow, int groupid)
    {
        for (int i = 0; i < groups.Count; i++)
        {
            ShadowGroup group = groups[i];
            if (group.m_groupid == groupid)
            {
                group.AddShadow(shadow);
                return;
            }
        }
    }

    public static void RemoveShadowFromGroup(ShadowCaster shadow, int groupid)
    {
        for (int i = 0; i < groups.Count; i++)
        {
            ShadowGroup group = groups[i];
            if (group.m_groupid == groupid)
            {
                group.RemoveShadow(shadow);
                return;
            }
        }
    }

    private void Awake()
    {
        m_groupid = s_groupidNext++;
    }

    private void OnEnable()
    {
        groups.Add(this);
    }

    private void OnDisable()
    {
        groups.Remove(this);
    }

    private void OnDestroy()
    {
        groups.Remove(this);
    }

    public void AddShadow(ShadowCaster shadow)
    {
        if (!m_aryShadow.Contains(shadow))
        {
            m_aryShadow.Add(shadow);
        }
        shadow.groupid = m_groupid;
    }

    public void RemoveShadow(ShadowCaster shadow)
    {
        if (m_aryShadow.Contains(shadow))
        {
            m_aryShadow.Remove(shadow);
        }
        // The caster's id is cleared only if it still names this group, so a caster already moved
        // to another group keeps its new id.
        if (shadow.groupid == m_groupid)
        {
            shadow.groupid = GROUPID_INVALID;
        }
    }

    public void Project(Vector3 posLight)
    {
        if (m_aryShadow.Count == 0)
        {
            return;
        }

        // Uses the members' highest point from earlier calls so the light stays above them.
        if (WestOfLoathing.DONT_SHADOW_UPWARD)
        {
            posLight.y = Mathf.Max(posLight.y, m_yMaxPrev + WestOfLoathing.MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER);
        }

        // The remembered height sinks with world time and is raised again below by each caster's
        // yMax, so it follows the members downward gradually.
        m_yMaxPrev -= ClockState.Dt(ClockState.Clock.World) * WestOfLoathing.SHADOW_GROUP_Y_MAX_SINK_RATE;

        Vector4 vecPlane = transform.forward;
        // The plane is dot(forward, p) = w through this object's position; for example, forward
        // (0,0,1) at z = 5 gives w = 5.
        vecPlane.w = Vector3.Dot((Vector3)vecPlane, transform.position);

        for (int i = 0; i < m_aryShadow.Count; i++)
        {
            ShadowCaster shadow = m_aryShadow[i];
            shadow.Project(posLight, vecPlane);
            m_yMaxPrev = Mathf.Max(m_yMaxPrev, shadow.yMax);
        }
    }
}
