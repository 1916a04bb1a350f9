using System.Collections.Generic;
using UnityEngine;


//	A canvas with this behavior will mimic the sorting order of a given renderer

public class CanvasSelfDepthSorter : MonoBehaviour
{
	public Renderer parent;
	public int orderOffset = 0;
	Canvas m_canvas;

	/// <summary>
	/// Static registry shared by every sorter.
	/// </summary>
	static List<CanvasSelfDepthSorter> s_aryCsds;

	void Start()
	{
		if (s_aryCsds == null)
			s_aryCsds = new List<CanvasSelfDepthSorter>();

		s_aryCsds.Add(this);
		m_canvas = GetComponent<Canvas>();
	}

	void OnDestroy()
	{
		if (s_aryCsds != null)
			s_aryCsds.Remove(this);
	}

	/// <summary>
	/// Walks backwards so a null entry can be replaced by the tail element and trimmed afterwards.
	/// </summary>
	public static void UpdateAll()
	{
		//	Update all canvasses for depth sorting
		if (s_aryCsds == null)
			return;
		int cCsd = s_aryCsds.Count;
		if (cCsd == 0)
			return;
		
		for (int i = cCsd-1; i >= 0; --i)
		{
			CanvasSelfDepthSorter csd = s_aryCsds[i];
			if (csd == null)
			{
				// swap that bad boy out
				s_aryCsds[i] = s_aryCsds[cCsd-1];
				--cCsd;
			}

			csd.OnUpdate();
		}
		
		// Removes the tail slots freed by the swaps.
		if (cCsd < s_aryCsds.Count)
			s_aryCsds.RemoveRange(cCsd, s_aryCsds.Count - cCsd);
	}

	public void OnUpdate()
	{
		if (m_canvas != null && parent != null)
		{
			m_canvas.sortingOrder = parent.sortingOrder + orderOffset;
			m_canvas.sortingLayerID = parent.sortingLayerID;
		}
	}
}
