/*
 * Parses a map bucket into a background setting, conditional background sprite swaps, rectangular
 * obstacles and named nodes, and caches parsed maps by id. Each line is "property:args", with args
 * split by MCommand.SplitArgs; any property name that is not a known keyword becomes a node id.
 * MapFind is the only way to build a map, and it drops the whole cache whenever ModelManager's
 * load count changes, so maps are reparsed after a reload.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MMap
{
	public struct Node
	{
		public string id;
		public int x;
		public int y;
		public string waaid;
		public string icon;
		public string text;
		public string region;
		public bool isMovable;

		/// <summary>
		/// Returned by NodeForLocation when no node matches; its null id is what marks "not found".
		/// </summary>
		static public Node Nil;

		static Node()
		{
			Nil.id = null;
			Nil.x = 0;
			Nil.y = 0;
			Nil.waaid = null;
			Nil.icon = null;
			Nil.text = null;
			Nil.region = null;
			Nil.isMovable = false;
		}
	}

	struct BackgroundReplacement
	{
		public string spriteOrig;
		public string expr;
		public string spriteReplace;
	}

	public struct Obstacle
	{
		public int xMin;
		public int yMin;
		public int xMax;
		public int yMax;
	}

	/// <summary>
	/// Checked in order by StrBackground; later matching entries override earlier ones.
	/// </summary>
	List<BackgroundReplacement> m_aryBgrep = new List<BackgroundReplacement>();

	private MMap(MBucket bucket)
	{
		id = bucket.id;
		nodes = new List<Node>();
		obstacles = new List<Obstacle>();

		for (int i=0 ; i<bucket.lines.Count ; i++)
		{
			string [] aryBits;
			string strPropVal;
			string strLine = bucket.lines[i];
			int i0 = strLine.IndexOf(':');
			// Lines with no colon, or a colon in the first position, have no property name and are
			// skipped.
			if (i0 <= 0)
			{
				continue;
			}
			string strProp = strLine.Substring(0, i0);
			strPropVal = strLine.Substring(i0 + 1);
			aryBits = MCommand.SplitArgs(strPropVal);
			if (strProp == "background")
			{
				background = aryBits[0].Trim();
				// Only exactly three args make a scrolling map; any other count falls back to a
				// fixed 1 by 1 map. Int32.Parse throws on a non-numeric size.
				if (aryBits.Length == 1)
				{
					isScrolling = false;
					width = 1;
					height = 1;
				}
				else if (aryBits.Length == 3)
				{
					isScrolling = true;
					width = Int32.Parse(aryBits[1]);
					height = Int32.Parse(aryBits[2]);
				}
				else
				{
					isScrolling = false;
					width = 1;
					height = 1;
				}
			}
			else if (strProp == "travelwaa")
			{
				waaidTravel = aryBits[0].Trim();
			}
			else if (strProp == "replace")
			{
				// Needs at least three args: original sprite, condition expression, replacement
				// sprite; extra args are ignored.
				if (aryBits.Length != 3 && aryBits.Length < 3)
				{
					continue;
				}
				BackgroundReplacement bgrep;
				bgrep.spriteOrig = aryBits[0].Trim();
				bgrep.expr = aryBits[1];
				bgrep.spriteReplace = aryBits[2].Trim();
				m_aryBgrep.Add(bgrep);
			}
			else if (strProp == "obstacle")
			{
				if (aryBits.Length != 4 && aryBits.Length < 4)
				{
					continue;
				}
				Obstacle o;
				// Any coordinate that fails to parse drops the whole obstacle.
				if (!Int32.TryParse(aryBits[0], out o.xMin))
				{
					continue;
				}
				if (!Int32.TryParse(aryBits[1], out o.yMin))
				{
					continue;
				}
				if (!Int32.TryParse(aryBits[2], out o.xMax))
				{
					continue;
				}
				if (!Int32.TryParse(aryBits[3], out o.yMax))
				{
					continue;
				}

				// Corners may be given in either order: "10,5,2,8" is stored as x 2..10, y 5..8.
				if (o.xMin > o.xMax)
				{
					int t = o.xMin;
					o.xMin = o.xMax;
					o.xMax = t;
				}
				if (o.yMin > o.yMax)
				{
					int t = o.yMin;
					o.yMin = o.yMax;
					o.yMax = t;
				}

				obstacles.Add(o);
			}
			else
			{
				// A node's args are positional: x, y, waaid, icon, text, region; a missing or
				// non-numeric x or y becomes 0 and missing strings stay null.
				int cSubPart = aryBits.Length;

				Node node;
				node.id = strProp;
				if (cSubPart < 1)
				{
					node.x = 0;
				}
				else if (!Int32.TryParse(aryBits[0], out node.x))
				{
					node.x = 0;
				}
				if (cSubPart < 2)
				{
					node.y = 0;
				}
				else if (!Int32.TryParse(aryBits[1], out node.y))
				{
					node.y = 0;
				}
				node.waaid = (cSubPart > 2) ? aryBits[2] : null;
				node.icon = (cSubPart > 3) ? aryBits[3] : null;
				node.text = (cSubPart > 4) ? aryBits[4] : null;
				node.region = (cSubPart > 5) ? aryBits[5] : null;
				// Negative x and y together mark a movable node rather than a real position.
				node.isMovable = (node.x < 0 && node.y < 0);
				nodes.Add(node);
			}
		}
	}

	static int s_loadCountLast = -1;
	static List<MMap> s_aryMap = null;

	public static MMap MapFind(string strId)
	{
		// A changed load count discards all cached maps before the lookup, so none from an earlier
		// load is returned.
		if (s_loadCountLast != ModelManager.Instance.loadCount)
		{
			s_aryMap = null;
		}
		else if (s_aryMap != null)
		{
			for (int i=0 ; i<s_aryMap.Count ; i++)
			{
				MMap map = s_aryMap[i];
				if (map.id == strId)
				{
					return map;
				}
			}
		}

		// Missing buckets are not cached, so each later call for that id tries the bucket again.
		var bucket = ModelManager.GetBucket(strId);
		if (bucket == null)
		{
			return null;
		}

		MMap mapNew = new MMap(bucket);
		if (s_aryMap == null)
		{
			s_aryMap = new List<MMap>();
		}
		s_aryMap.Add(mapNew);
		s_loadCountLast = ModelManager.Instance.loadCount;

		return mapNew;
	}

	public string id
	{
		get; 
		private set;
	}

	public string background
	{
		get; 
		private set;
	}

	/// <summary>
	/// The sprite name is the background plus a 1-based index, so "forest" with iStr 0 gives
	/// "forest1"; replacements are matched against that full name.
	/// </summary>
	public string StrBackground(int iStr)
	{
		string strSprite = this.background + (iStr + 1);
		string strSpriteReplace = null;
		for (int i=0 ; i<m_aryBgrep.Count ; i++)
		{
			var bgrep = m_aryBgrep[i];
			if (bgrep.spriteOrig != strSprite)
			{
				continue;
			}
			// A replacement applies only while its expression evaluates to non-zero, so the sprite
			// can change as game state changes.
			if (MExpression.Evaluate(m_aryBgrep[i].expr) == 0)
			{
				continue;
			}
			strSpriteReplace = m_aryBgrep[i].spriteReplace;
		}

		return (strSpriteReplace != null) ? strSpriteReplace : strSprite;
	}

	public List<Node> nodes
	{
		get;
		private set;
	}

	public bool isScrolling
	{
		get;
		private set;
	}

	public int width
	{
		get;
		private set;
	}

	public int height
	{
		get;
		private set;
	}

	public string waaidTravel
	{
		get;
		private set;
	}

	public List<Obstacle> obstacles
	{
		get;
		private set;
	}

	public string NodeIdFromWaaid(string waaid)
	{
		foreach (Node nodeMap in this.nodes)
		{
			if (nodeMap.waaid == waaid)
			{
				return nodeMap.id;
			}
		}

		return null;
	}

	public Node NodeForLocation(string strLocation)
	{
		foreach (Node nodeMap in this.nodes)
		{
			if (nodeMap.id == strLocation)
			{
				return nodeMap;
			}
		}

		// Callers detect a miss by checking the returned node's id for null.
		return Node.Nil;
	}
}
