/*
 * Keeps a renderer's sorting layer and order tied to a parent renderer, plus an offset. Instances
 * register in a static list in Start, and UpdateAll, which must be called from elsewhere, walks
 * the list and copies the parent's values onto each.
 */
using System.Collections.Generic;
using UnityEngine;

public class SelfDepthSorter : MonoBehaviour
{
    public Renderer parent;
    public int orderOffset;

    private Renderer m_rend;
    private static List<SelfDepthSorter> s_arySds;

    private void Start()
    {
        if (s_arySds == null)
        {
            s_arySds = new List<SelfDepthSorter>();
        }
        s_arySds.Add(this);
        m_rend = GetComponent<Renderer>();
    }

    private void OnDestroy()
    {
        s_arySds.Remove(this);
    }

    public static void UpdateAll()
    {
        if (s_arySds == null)
        {
            return;
        }

        int count = s_arySds.Count;
        if (count == 0)
        {
            return;
        }

        for (int i = count - 1; i >= 0; i--)
        {
            SelfDepthSorter sorter = s_arySds[i];
            if (sorter == null)
            {
                // A destroyed entry is overwritten by the last live entry, which the backward walk
                // has already visited, and the dead tail is trimmed after the loop.
                s_arySds[i] = s_arySds[count - 1];
                count--;
                continue;
            }
            sorter.OnUpdate();
        }

        if (count < s_arySds.Count)
        {
            s_arySds.RemoveRange(count, s_arySds.Count - count);
        }
    }

    public void OnUpdate()
    {
        if (m_rend != null && parent != null)
        {
            m_rend.sortingOrder = parent.sortingOrder + orderOffset;
            m_rend.sortingLayerID = parent.sortingLayerID;
        }
    }
}
