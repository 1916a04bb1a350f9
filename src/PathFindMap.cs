using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Singleton search state for a best-first search over edges rather than nodes. A node counts as
/// closed once its sCur drops below float.MaxValue, and each query clears and rebuilds the graph.
/// </summary>
public class PathFindMap {
	#region menu

	private static PathFindMap s_pfm;
	private List<Obstacle> m_aryObs;
	private List<Node> m_aryNode = new List<Node>();
	private Dictionary<int, int> m_mpHashInode = new Dictionary<int, int>();
	private List<Edge> m_aryEdge = new List<Edge>();
	private Dictionary<int, int> m_mpHashIedge = new Dictionary<int, int>();
	private HashSet<int> m_setIedgeUnreached = new HashSet<int>();
	private List<int> m_aryIedgeOpen = new List<int>();
	private Vector2 m_posGoal;

	public static PathFindMap instance {
		get {
			if (s_pfm == null) {
				s_pfm = new PathFindMap ();
			}
			return s_pfm;
		}
	}

	public static void SetObstacles (List<Obstacle> aryObs) {
		instance.m_aryObs = aryObs;
	}

	public static List<Vector2> AryposFindPath (Vector2 posStart, Vector2 posGoal) {
		return instance.FindPath (posStart, posGoal);
	}

	// adjust so agent has clear line of sight to each point along path
	// return how far the points were moved in all
	public static float GAdjustPath (List<Vector2> aryPos) {
		return instance.AdjustPath (aryPos);
	}

	public static float GAdjustPath (List<Vector3> aryPos) {
		return instance.AdjustPath (aryPos);
	}

	public static void DrawGizmos (Transform xfmContext) {
		instance.DrawGizmosInternal (xfmContext);
	}
		
	#endregion

	#region internal

	List<Vector2> FindPath (Vector2 posStart, Vector2 posGoal) {
		// Must be set before any InodeAdd, because each node's sHeur is fixed from m_posGoal when
		// the node is created.
		m_posGoal = posGoal; // needed for node creation

		// clear cache
		m_aryNode.Clear ();
		m_aryEdge.Clear ();
		m_mpHashInode.Clear ();
		m_mpHashIedge.Clear ();
		m_setIedgeUnreached.Clear ();
		m_aryIedgeOpen.Clear ();

		// start node is closed by fiat with zero path length, over euclidean distance
		int iNodeStart = InodeAdd (posStart);
		// Node is a struct, so the copy is edited and written back. An sCur of 0 marks the start
		// as closed.
		Node nodeStart = m_aryNode[iNodeStart];
		nodeStart.sCur = 0f;
		m_aryNode [iNodeStart] = nodeStart;

		// goal node is never "really" closed/expanded.
		int iNodeGoal = InodeAdd (posGoal);

		// open edges from start node (actually, there's just one, direct to the goal)
		AddEdge (iNodeStart, iNodeGoal);
		// Edges only become openable once they are in the unreached set, so AddEdge has to come
		// first.
		OpenEdgesFrom (iNodeStart);

		// step: check next edge in open list
		int cIter = 0;
		for (;;) {
			// After 1000 iterations the goal may still be unclosed, in which case null is
			// returned.
			if (++cIter > 1000) {
				Debug.Log ("PathFindMap iterated 1000 times without ending...");
				break;
			}
			// if we've closed the goal node, we're done. goal has infinite path length until it is reached and closed
			Node nodeGoal = m_aryNode[iNodeGoal];
			if (nodeGoal.sCur < float.MaxValue)
				break; // found path
			if (m_aryIedgeOpen.Count == 0)
				break; // no path found
			// Re-sorted on every pass because closing nodes changes the sCur behind each estimate.
			// The last entry has the smallest estimate.
			SortOpenEdges ();
			int iEdge = m_aryIedgeOpen[m_aryIedgeOpen.Count-1];
			m_aryIedgeOpen.RemoveAt (m_aryIedgeOpen.Count-1);
			Edge edge = m_aryEdge[iEdge];

			// closed dest node? edge's path is longer than path already found
			Node nodeTo = m_aryNode [edge.iNodeTo];
			// The first closing of a node is final. Later edges into it are discarded unexamined.
			if (nodeTo.sCur < float.MaxValue)
				continue;

			// maze line of sight? (agent and endpoints have zero extent)
			Node nodeFrom = m_aryNode [edge.iNodeFrom];
			int iObs = IobsTestLineSegment (nodeFrom.pos, nodeTo.pos);
			if (iObs < 0) {
				// yes, close the dest node on this edge
				// record edge used to reach it so agent can navigate edge path
				Node nodeFrom2 = m_aryNode [edge.iNodeFrom];
				Node nodeTo2 = m_aryNode [edge.iNodeTo];
				nodeTo2.sCur = nodeFrom2.sCur + edge.s;
				nodeTo2.iEdgeTo = iEdge;
				m_aryNode [edge.iNodeTo] = nodeTo2;

				// close goal node on test line? we are done!
				if (edge.iNodeTo == iNodeGoal)
					break;

				// open edges from this closed node (usually just two, to each of the two closest corners of the blocking obstacle)
				OpenEdgesFrom (edge.iNodeTo);

			} else {
				// edge is strongly blocked
				edge.fBlocked = true;
				// Edge is a struct, so the flag only sticks once it is written back.
				m_aryEdge [iEdge] = edge;

				// start iteration at the target(open) node of this edge
				// it might not be a corner of the blocking obstacle
				int iNodeFromT = edge.iNodeFrom;

				// the logic below converges on the endpoints of one of the two silhouette paths from the closed node to the goal
				for (;;) {
					// from this closed node, add closest of four silhouette edges firmed by the four corners of the blocking obstacle
					AddSilhouetteEdges (iObs, iNodeFromT, edge.iNodeTo);
					// Silhouette edges are added toward both the blocked destination and the goal,
					// starting from each closed node back to the start. The start's iEdgeTo is -1,
					// which ends the walk.
					AddSilhouetteEdges (iObs, iNodeFromT, iNodeGoal);
					// open edge from last closed node that leads target node toward goal
					OpenEdgesFrom (iNodeFromT);
					// get the open edge that leads to this target node; do we have a closed node?
					Node nodeT = m_aryNode[iNodeFromT];
					if (nodeT.iEdgeTo < 0)
						break;
					// converge one iteration along the mistaken way
					Edge edgePrev = m_aryEdge [nodeT.iEdgeTo];
					iNodeFromT = edgePrev.iNodeFrom;
				}
			}
		}

		Node nodeGoal2 = m_aryNode[iNodeGoal];
		if (nodeGoal2.sCur == float.MaxValue)
			return null; // failed to reach goal

		// build node path
		List<Vector2> aryPos = new List<Vector2> ();
		// Follows the iEdgeTo back-pointers from the goal. The start node has -1 and ends the
		// list.
		int iNode = iNodeGoal;
		for (;;) {
			Node node = m_aryNode [iNode];
			aryPos.Add (node.pos);
			int iEdgePath = node.iEdgeTo;
			if (iEdgePath < 0)
				break;
			Edge edge = m_aryEdge [iEdgePath];
			iNode = edge.iNodeFrom;
		}
		// Reversed so the list runs from start to goal.
		aryPos.Reverse ();

		return aryPos;
	}

	/// <summary>
	/// Returns the existing node for an identical position. On a hash collision with a different
	/// position, a new node is added and the map then points to the newer node.
	/// </summary>
	int InodeAdd (Vector2 pos, int iObs=-1, int iPosObs=-1) {
		int hash = pos.GetHashCode ();
		int inode;
		if (m_mpHashInode.TryGetValue (hash, out inode) && m_aryNode [inode].pos == pos)
			return inode;
		
		Node node = new Node {
			pos = pos,
			iObs = iObs,
			iPosObs = iPosObs,
			iEdgeTo = -1,
			sCur = float.MaxValue,
			sHeur = (m_posGoal - pos).magnitude,
		};

		inode = m_aryNode.Count;
		m_aryNode.Add (node);
		m_mpHashInode [hash] = inode;
		return inode;
	}

	void AddEdge (int iNodeFrom, int iNodeTo) {
		// Key is from*10000+to, so 3→17 gives 30017. A repeated pair is ignored, and new edges
		// wait in the unreached set until opened.
		int hash = iNodeFrom * 10000 + iNodeTo;
		if (m_mpHashIedge.ContainsKey (hash))
			return;
		Edge edge = new Edge { 
			iNodeFrom = iNodeFrom,
			iNodeTo = iNodeTo,
			s = (m_aryNode[iNodeTo].pos - m_aryNode[iNodeFrom].pos).magnitude,
			fBlocked = false,
		};
		int iEdge = m_aryEdge.Count;
		m_aryEdge.Add (edge);
		m_mpHashIedge [hash] = iEdge;
		m_setIedgeUnreached.Add (iEdge);
	}

	void SortOpenEdges () {
		// sort descending; first is longest estimated length; last is shortest estimated length
		m_aryIedgeOpen.Sort ((int iEdge0, int iEdge1) => {
			if (iEdge0 == iEdge1)
				return 0;
			Edge e0 = m_aryEdge[iEdge0];
			Edge e1 = m_aryEdge[iEdge1];
			// Estimate is path so far plus edge length plus straight-line remainder. For example,
			// 3 + 4 + 5 = 12.
			float b0 = m_aryNode[e0.iNodeFrom].sCur + e0.s + m_aryNode[e0.iNodeTo].sHeur;
			float b1 = m_aryNode[e1.iNodeFrom].sCur + e1.s + m_aryNode[e1.iNodeTo].sHeur;
			return b1.CompareTo (b0);
		});
	}

	// return index of ob struck by ray (posFrom outside obs to posLim) or -1 else
	int IobsTestLineSegment (Vector2 pos0, Vector2 pos1) {
		float u;
		int iObs;
		if (FTryClipSegment (pos0, pos1, out u, out iObs))
			return iObs;
		return -1;
	}

	/// <summary>
	/// Returns the entry point into the first obstacle hit, or pos1 when the segment is clear.
	/// Vector2.Lerp clamps u, so a negative u yields pos0.
	/// </summary>
	Vector2 PosClipSegment (Vector2 pos0, Vector2 pos1) {
		float u;
		int iObs;
		if (FTryClipSegment (pos0, pos1, out u, out iObs))
			return Vector2.Lerp (pos0, pos1, u);
		return pos1;
	}

	// clip the segment backwards to beyond the first obstacle it clips
	// return true if any obstacle is clipped, beyond u in (0,1)
	bool FTryClipSegment (Vector2 pos0, Vector2 pos1, out float uBest, out int iObsBest) {
		// 2 lies beyond any accepted hit, so every hit below 1 replaces it.
		uBest = 2f;
		iObsBest = -1;

		Vector2 d = pos1 - pos0;
		float dx = d.x, dy = d.y;
		// Near-zero dy means a horizontal segment, and near-zero dx a vertical one. The matching
		// branch below then avoids the infinite component of dInv.
		bool fDegenerateX = Mathf.Abs (dy) < 1e-6f;
		bool fDegenerateY = Mathf.Abs (dx) < 1e-6f;
		// if segment is approximately a point, do not clip any obs
		if (fDegenerateX && fDegenerateY)
			return false;

		Vector2 dInv;
		dInv.x = 1f / d.x;
		dInv.y = 1f / d.y;

		Vector2 posLim0 = Vector2.Min (pos0, pos1);
		Vector2 posLim1 = Vector2.Max (pos0, pos1);

		for (int iObs = 0; iObs < m_aryObs.Count; iObs++) {
			// The reject uses >= and <=, so a segment that only touches or runs along an
			// obstacle's side is not blocked. This lets corner-to-corner silhouette edges pass.
			Obstacle ob = m_aryObs [iObs];

			// trivial reject: obstacle entirely outside box formed ray points
			if (ob.min.x >= posLim1.x || ob.min.y >= posLim1.y || ob.max.x <= posLim0.x || ob.max.y <= posLim0.y)
				continue;

			// the comparisons below are done in the frame where ray origin is pos0 and ray direction is (1,1)
			// pt = p0 + u * d
			// u0 = (p - p0) / d (where d is painstakingly braodcast one or the other)

			Vector2 posOb0 = Vector2.Scale (ob.min - pos0, dInv);
			Vector2 posOb1 = Vector2.Scale (ob.max - pos0, dInv);

			// vertical obstacle side: one ordinate of both corners and "d" the segment is zero
			if (fDegenerateY) {
				// ray may start in edge of obstacle
				if (pos0.x <= ob.min.x || pos0.x >= ob.max.x)
					continue;
				// ordinate on obstacle start remains negative until ray enters obstacle's slab, then clips
				float u = Mathf.Min (posOb0.y, posOb1.y);
				// segment ends before obstacle. (may start on the edge)
				if (u >= 1f)
					continue;
				// obstacle lies behind segment start
				if (Mathf.Max (posOb0.y, posOb1.y) <= 0f)
					continue;
				// closest so far
				if (u < uBest) {
					uBest = u;
					iObsBest = iObs;
				}

				// horizontal obstacle side
			} else if (fDegenerateX) {
				// Strict inequalities mean a segment lying on the obstacle's bottom or top line is
				// not clipped.
				if (pos0.y <= ob.min.y || pos0.y >= ob.max.y)
					continue;
				float u = Mathf.Min (posOb0.x, posOb1.x);
				if (u >= 1f)
					continue;
				if (Mathf.Max (posOb0.x, posOb1.x) <= 0f)
					continue;
				if (u < uBest) {
					uBest = u;
					iObsBest = iObs;
				}

			} else {
				// the u values (clip times) for each side are combinations of x and y axis comparisons
				// e.g., for the side at near the point min,
				// ray starts inside slab bounded by obstacle min edge, and ray ends after obstacle min edge in on other axis
				// then the time (in this reversed frame) when the ray crosses the obstacle's min edge is the larger of the two time values
				// e.g., its x ordinate is larger than the obstacle's x ordinate or the y axis or at the innermost time (if the ray is coming toward the obstacle min edge)...
				Vector2 ob0 = Vector2.Min (posOb0, posOb1);
				// Entry on either axis at or past 1 means the obstacle starts beyond the segment
				// end.
				if (ob0.x >= 1f || ob0.y >= 1f)
					continue;
				Vector2 ob1 = Vector2.Max (posOb0, posOb1);
				// Exit on either axis at or before 0 means the obstacle lies behind the start.
				if (ob1.x <= 0f || ob1.y <= 0f)
					continue;
				posOb0 = ob0;
				// The x and y slab intervals must overlap, or the segment passes beside a corner.
				if (posOb0.x >= ob1.y || posOb0.y >= ob1.x)
					continue;
				// Entry is the later of the two slab entries. For example, x at 0.2 and y at 0.5
				// gives u = 0.5. The value is negative when pos0 lies inside the obstacle.
				float u = Mathf.Max(posOb0.x, posOb0.y);
				if (u < uBest) {
					uBest = u;
					iObsBest = iObs;
				}
			}
		} // obstacles

		return iObsBest >= 0;
	}

	void OpenEdgesFrom (int iNodeFrom) {
		int cEdgeBefore = m_aryIedgeOpen.Count;
		foreach (int iEdge in m_setIedgeUnreached) {
			Edge edge = m_aryEdge[iEdge];
			if (edge.iNodeFrom == iNodeFrom)
				m_aryIedgeOpen.Add (iEdge);
		}
		// remove all the new open edges from the unreached set
		for (int i=cEdgeBefore; i<m_aryIedgeOpen.Count; i++) {
			// Removed in a second pass because a HashSet cannot be modified while it is being
			// enumerated. Each edge is therefore opened at most once.
			m_setIedgeUnreached.Remove (m_aryIedgeOpen[i]);
		}
	}

	void AddSilhouetteEdges (int iObs, int iNodeFrom, int iNodeTo) {
		// add silhouette edges for all four corners of obstacle on the side seen by node from
		// and only one corner on the side between the two corners not
		// silhouette node path from, via two paths, to the node to
		Obstacle ob = m_aryObs[iObs];

		// second node pos from
		Node nodeFrom = m_aryNode[iNodeFrom];
		Vector2 posFrom = nodeFrom.pos;
		Node nodeTo = m_aryNode[iNodeTo];
		Vector2 posTo = nodeTo.pos;

		// get silhouette pos values on reference corners: left and right from first node
		int iArrPosLeft, iArrPosRight;
		ob.ClassifyPoint (posFrom, out iArrPosLeft, out iArrPosRight);
		// get silhouette values on silhouette of obstacle (flipped)
		int iArrPosLeftT, iArrPosRightT;
		ob.ClassifyPoint (posTo, out iArrPosLeftT, out iArrPosRightT);

		// iteration path: through corners n-p(i) to n+s(i)
		// left path: from first node silhouttte left to second node's right
		int iNode = iNodeFrom;
		// Corner indices run 0..3 from ClassifyPoint, so each walk reaches its target corner
		// within four steps.
		int iArrPos = iArrPosLeft;
		int iNodeObs;
		for (;;) {
			// silhouette node position
			iNodeObs = InodeAdd (ob.Pos (iArrPos), iObs, iArrPos);
			// add node
			AddEdge (iNode, iNodeObs);
			iNode = iNodeObs;

			// hit right side of silhouette seen from second node? then connect to it
			if (iArrPos == iArrPosRightT) {
				AddEdge (iNode, iNodeTo);
				break;
			}
			// Left walk steps down the corner order (2→1→0→3). The right walk below steps up.
			iArrPos = (iArrPos + 3) % 4;
		}

		// right path from first node silhouttte to second node's left
		iNode = iNodeFrom;
		iArrPos = iArrPosRight;
		for (;;) {
			// silhouette node position
			iNodeObs = InodeAdd (ob.Pos (iArrPos), iObs, iArrPos);
			// add node
			AddEdge (iNode, iNodeObs);
			iNode = iNodeObs;

			// hit left side of silhouette seen from second node? then connect to it
			if (iArrPos == iArrPosLeftT) {
				AddEdge (iNode, iNodeTo);
				break;
			}
			iArrPos = (iArrPos + 1) % 4;
		}
	} // AddSilhouetteEdges

	// visualize search state
	void DrawGizmosInternal (Transform xfmContext) {
		foreach (int iEdge in m_setIedgeUnreached) {
			DrawEdge (iEdge, Color.grey, xfmContext);
		}
		foreach (int iEdge in m_aryIedgeOpen) {
			DrawEdge (iEdge, Color.white, xfmContext);
		}
		// Popped edges are red if blocked and green otherwise, including edges skipped because
		// their destination was already closed.
		for (int iEdge = 0; iEdge < m_aryEdge.Count; iEdge++) {
			// not derived from known other edge states
			if (m_setIedgeUnreached.Contains (iEdge) || m_aryIedgeOpen.Contains (iEdge))
				continue;
			Edge edge = m_aryEdge [iEdge];
			if (edge.fBlocked)
				DrawEdge (iEdge, Color.red, xfmContext);
			else
				DrawEdge (iEdge, Color.green, xfmContext);
		}
	}

	void DrawEdge (int iEdge, Color col, Transform xfmContext) {
		Edge edge = m_aryEdge [iEdge];
		Node nodeFrom = m_aryNode [edge.iNodeFrom];
		Node nodeTo = m_aryNode [edge.iNodeTo];
		Gizmos.color = col;
		Gizmos.DrawLine (xfmContext.TransformPoint(nodeFrom.pos), xfmContext.TransformPoint(nodeTo.pos));
	}

	// move all points in the path toward start point so path advances and doesn't get stuck in wall interior
	float AdjustPath (List<Vector2> aryPos) {
		// Each point becomes the clip point of the segment from the previous adjusted point. The
		// return value is the total distance moved.
		if (aryPos == null || aryPos.Count < 2)
			return 0f;
		float sTotal = 0f;
		// curr target node
		Vector2 pos0 = aryPos[0];
		for (int i=1; i<aryPos.Count; ++i) {
			Vector2 pos1 = aryPos [i];
			Vector2 posClip = PosClipSegment (pos0, pos1);
			Vector2 d = posClip - pos1;
			sTotal += d.magnitude;
			aryPos [i] = posClip;
			pos0 = posClip;
		}
		return sTotal;
	}

	// move all points in the path toward start point so path advances and doesn't get stuck in wall interior
	const float kEpsilon = 0.000001f;
	/// <summary>
	/// Works on x and y of each Vector3 and leaves z unchanged. Points are compacted in place: i0
	/// is the next write slot, and the first point is always kept.
	/// </summary>
	float AdjustPath (List<Vector3> aryPos) {
		if (aryPos == null || aryPos.Count < 2)
			return 0f;
		float sTotal = 0f;
		// curr target node
		Vector2 pos0 = aryPos[0];
		int i0 = 1;
		for (int i=1; i<aryPos.Count; ++i) {
			Vector3 pos1 = aryPos [i];
			Vector2 posClip = PosClipSegment (pos0, pos1);
			sTotal += (posClip - (Vector2)pos1).magnitude;
			// drop clipped nodes away from new target
			if ((posClip - pos0).sqrMagnitude < kEpsilon) {
				// Drops points left within 0.001 of the previous kept point, since kEpsilon
				// compares a squared distance.
				continue;
			}
			pos1.x = posClip.x;
			pos1.y = posClip.y;
			aryPos [i0] = pos1;
			++i0;
			pos0 = posClip;
		}
		// Trims the slots left over after compaction.
		if (aryPos.Count  > i0)
			aryPos.RemoveRange (i0, aryPos.Count - i0);
		return sTotal;
	}

	#endregion

	#region inner types

	public struct Obstacle {
		public Vector2 min;
		public Vector2 max;

		// corners seen on the left and right of the obstacle silhouette from posRef
		public void ClassifyPoint (Vector2 posRef, out int iPosLeft, out int iPosRight) {
			// Points on a side line count as outside. For example, a point below-left gives left 3
			// and right 1, the two visible corners.
			if (posRef.x <= min.x) {
				iPosLeft = (posRef.y >= max.y) ? 2 : 3;
				iPosRight = (posRef.y <= min.y) ? 1 : 0;
			} else if (posRef.x >= max.x) {
				iPosLeft = (posRef.y <= min.y) ? 0 : 1;
				iPosRight = (posRef.y >= max.y) ? 3 : 2;
			} else if (posRef.y <= min.y) {
				iPosLeft = 0;
				iPosRight = 1;
			} else if (posRef.y >= max.y) {
				iPosLeft = 2;
				iPosRight = 3;
			} else {
				// inside the obstacle: use the side nearest along the dominant axis from the center
				Vector2 d = posRef - (min + max) * 0.5f;
				if (Mathf.Abs (d.x) < Mathf.Abs (d.y)) {
					if (d.y < 0f) {
						iPosLeft = 0;
						iPosRight = 1;
					} else {
						iPosLeft = 2;
						iPosRight = 3;
					}
				} else if (d.x < 0f) {
					iPosLeft = 3;
					iPosRight = 0;
				} else {
					iPosLeft = 1;
					iPosRight = 2;
				}
			}
		}

		// corner position: 0 min, 1 (max.x, min.y), 2 max, 3 (min.x, max.y)
		public Vector2 Pos (int iPos) {
			Vector2 pos;
			// Indices 1 and 2 take max.x, and 2 and 3 take max.y. So 3 gives (min.x, max.y).
			pos.x = (iPos % 3 != 0) ? max.x : min.x;
			pos.y = (iPos >= 2) ? max.y : min.y;
			return pos;
		}
	}

	public struct Edge {
		public int iNodeFrom;
		public int iNodeTo;
		public float s;
		public bool fBlocked;
	}

	private struct Node {
		public Vector2 pos;
		public int iObs;
		public int iPosObs;
		public int iEdgeTo;
		/// <summary>
		/// float.MaxValue means not yet closed.
		/// </summary>
		public float sCur;
		public float sHeur;
	}

	#endregion

}
