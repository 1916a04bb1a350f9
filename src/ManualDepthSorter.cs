/*
 * Sets this object's Renderer to an inspector-chosen sorting layer and order whenever the static
 * UpdateAll runs over all sorters registered in Start.
 */
using UnityEngine;
using System.Collections.Generic;

public class ManualDepthSorter : MonoBehaviour
{
	public DepthSortingElement.DepthGroup	depthGroup;
	public int								orderInGroup;

	Renderer		m_rend;
	
	/// <summary>
	/// Created by the first Start; UpdateAll returns at once while it is null or empty.
	/// </summary>
	static List< ManualDepthSorter >	s_aryMds;

	void Start()
	{
		if (s_aryMds == null)
		{
			s_aryMds = new List<ManualDepthSorter>();
		}

		s_aryMds.Add( this );

		m_rend = GetComponent<Renderer>();
	}

	void OnDestroy()
	{
		if (s_aryMds != null)
		{
			s_aryMds.Remove( this );
        }
    }

	public static void UpdateAll()
	{
		if (s_aryMds == null)
		{
			return;
		}

		// A destroyed entry is overwritten by the one at the live end and the count shrinks, so
		// RemoveRange later cuts the trailing slots.
		int		cmdsAlive = s_aryMds.Count;
		if (cmdsAlive == 0)
		{
			return;
		}
		
		// process all with fixups
		for (int imds = cmdsAlive-1; imds >= 0; --imds)
		{
			ManualDepthSorter	mds = s_aryMds[imds];

			if (mds == null)
			{
				// destroyed, take from the end
				s_aryMds[imds] = s_aryMds[cmdsAlive-1];
				--cmdsAlive;
			}

			mds.OnUpdate();
		}

		// purge any nulls remaining at the end of list
		if (cmdsAlive < s_aryMds.Count)
		{
			s_aryMds.RemoveRange( cmdsAlive, s_aryMds.Count-cmdsAlive );
		}
	}

	public void OnUpdate()
	{
		if (m_rend != null)
		{
			m_rend.sortingOrder = orderInGroup;
			m_rend.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[ (int)depthGroup ];
		}
	}
}
