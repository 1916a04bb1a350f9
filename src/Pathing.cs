using UnityEngine;
using System;
using System.Collections.Generic;

public class WolPath {
	public Vector3[] points;
	public float length;
}

/// <summary>
/// Scene singleton for pathing on the x/z plane. Unlike PathFindMap, Node and Edge here are
/// classes, so edits through locals change the stored objects without write-back.
/// </summary>
public class Pathing : MonoBehaviour {
	#region menu

	public bool debugFindPath;

	private static Pathing s_instance;

	private const float DEFAULT_GOAL_TOLERANCE = 1f;

	private Dictionary<int, Node> m_mpHashNode = new Dictionary<int, Node> ();
	private Dictionary<int, Edge> m_mpHashEdge = new Dictionary<int, Edge> ();
	private List<Node> m_aryNode = new List<Node> ();
	private List<Edge> m_aryEdgeOpen = new List<Edge> ();
	private List<Edge> m_aryEdge = new List<Edge> ();
	private Vector2 m_posGoal;

	// clearance for silhouette node generation
	public float standoffDistance = 0.5f;
	public float debugY = 1f;

	public static Pathing instance {
		get {
			if (s_instance == null) {
				GameObject goPathing = new GameObject ("pathing", new Type[]{ typeof(Pathing) });
				// The auto-created object is hidden from saving, so it does not persist into saved
				// scenes.
				goPathing.hideFlags = HideFlags.DontSave;
				s_instance = goPathing.GetComponent<Pathing> ();
			}
			return s_instance;
		}
	}

	void Awake () {
		if (s_instance == null) {
			s_instance = this;
		}
	}

	void OnDestroy () {
		if (s_instance == this) {
			s_instance = null;
		}
	}

	void ClearCache () {
		m_aryNode.Clear ();
		m_aryEdgeOpen.Clear ();
		m_aryEdge.Clear ();
		m_mpHashNode.Clear ();
		m_mpHashEdge.Clear ();
	}

	// add an existing or new node
	int AddNode (Vector2 pos) {
		// Positions outside y 0..384, or outside the Waa edges by more than 0.0001, get no node
		// (-1).
		if (pos.y < 0f || pos.y > 384f)
			return -1;
		if (pos.x < Waa.instance.leftEdge - 0.0001f || pos.x > Waa.instance.rightEdge + 0.0001f)
			return -1;
		// hashcode: a 16-bit pattern of x (xored with) a 16-bit pattern of y
		int xQuant = (int) pos.x;
		// Truncation puts all positions in one unit cell on a single node that keeps the first
		// position. For example, (10.2, 5.7) and (10.9, 5.1) share key 10 ^ (5 << 16) = 327690.
		int yQuant = (int) pos.y;
		int hashCode = xQuant.GetHashCode () ^ (yQuant.GetHashCode () << 16);
		Node node;
		if (!m_mpHashNode.TryGetValue (hashCode, out node)) {
			node = new Node ();
			node.pos = pos;
			node.sHeur = (pos - m_posGoal).magnitude;
			node.index = m_aryNode.Count;
			m_mpHashNode.Add (hashCode, node);
			m_aryNode.Add (node);
		}
		return node.index;
	}

	int AddEdge (int iNodeFrom, int iNodeTo) {
		// hashcode: iNodeFrom xored with iNodeTo shifted up 16 bits
		int hashCode = iNodeFrom.GetHashCode () ^ (iNodeTo.GetHashCode () << 16);
		Edge edge;
		// The same from/to pair returns the existing edge index, so repeated silhouette edges are
		// shared.
		if (!m_mpHashEdge.TryGetValue (hashCode, out edge)) {
			edge = new Edge ();
			edge.iNodeFrom = iNodeFrom;
			edge.iNodeTo = iNodeTo;
			edge.dS = (m_aryNode[iNodeTo].pos - m_aryNode[iNodeFrom].pos).magnitude;
			edge.index = m_aryEdge.Count;
			m_mpHashEdge.Add (hashCode, edge);
			m_aryEdge.Add (edge);
		}
		return edge.index;
	}

	void OpenEdge (int iEdge) {
		Edge edge = m_aryEdge [iEdge];
		OpenEdge (edge);
	}

	void OpenEdge (Edge edge) {
		// Edges already tested or already in the list are not opened again.
		if (edge.isTested || edge.isOpen)
			return;
		edge.isOpen = true;
		m_aryEdgeOpen.Add (edge);
	}

	// open untested edges from node; traverse in reverse to silhouette side first
	void OpenEdgesFrom (int iNode) {
		// Scans from the end so the newest edges are opened first.
		for (int i = m_aryEdge.Count - 1; i >= 0; --i) {
			Edge edge = m_aryEdge [i];
			if (edge.iNodeFrom == iNode) {
				OpenEdge (edge);
			}
		}
	}

	Vector2 Vec3To2 (Vector3 pos3) {
		return new Vector2 (pos3.x, pos3.z);
	}

	Vector3 Vec2To3 (Vector2 pos2, float y) {
		return new Vector3 (pos2.x, y, pos2.y);
	}

	/// <summary>
	/// Uses the corner order of PosFromSilhouetteAndBox. A point inside the box falls through to
	/// corners 2 and 3.
	/// </summary>
	void SilhouetteFromPointAndBox (Vector2 posRef, Vector2 posMin, Vector2 posMax,  out int iPosLeft, out int iPosRight) {
		if (posRef.x < posMin.x) {
			if (posRef.y < posMin.y) {
				iPosLeft = 3;
				iPosRight = 1;
			} else if (posRef.y > posMax.y) {
				iPosLeft = 2;
				iPosRight = 0;
			} else {
				iPosLeft = 3;
				iPosRight = 0;
			}
		} else if (posRef.x > posMax.x) {
			if (posRef.y < posMin.y) {
				iPosLeft = 0;
				iPosRight = 2;
			} else if (posRef.y > posMax.y) {
				iPosLeft = 1;
				iPosRight = 3;
			} else {
				iPosLeft = 1;
				iPosRight = 2;
			}
		} else {
			if (posRef.y < posMin.y) {
				iPosLeft = 0;
				iPosRight = 1;
			} else {
				iPosLeft = 2;
				iPosRight = 3;
			}
		}
	}

	Vector2 PosFromSilhouetteAndBox (int iPos, Vector2 posMin, Vector2 posMax) {
		switch (iPos) {
		case 0:
			return posMin;
		case 1:
			return new Vector2 (posMax.x, posMin.y);
		case 2:
			return posMax;
		default:
			return new Vector2 (posMin.x, posMax.y);
		}
	}


	/// <summary>
	/// Returns true only if the raycast at height 1 hits nothing. On a hit, it adds detour nodes
	/// and edges around the hit collider's bounds and returns false.
	/// </summary>
	bool FIsClear (Vector2 posFrom, Vector2 posTo, int iNodeFrom, int iNodeTo) {
		// no action if test line doesn't collide with any colliders
		Vector3 v3From, v3To;
		v3From.x = posFrom.x;
		v3From.z = posFrom.y;
		v3From.y = 1f;
		v3To.x = posTo.x;
		v3To.z = posTo.y;
		v3To.y = 1f;
		Vector3 v3Dir = v3To - v3From;
		float distance = v3Dir.magnitude;
		v3Dir /= distance;

		RaycastHit hit;
		if (!Physics.Raycast (v3From, v3Dir, out hit, distance, WorldConstants.COLLIDER_LAYER_MASK))
			return true;

		// box around ob
		Bounds bounds = hit.collider.bounds;
		Vector2 posBoxMin = Vec3To2 (bounds.min);
		Vector2 posBoxMax = Vec3To2 (bounds.max);

		// add corner nodes and edges around the box
		Vector2 posMin = posBoxMin - new Vector2 (standoffDistance, standoffDistance);
		// Corner nodes are pushed out by standoffDistance. Silhouette sides are still classified
		// against the unexpanded box.
		Vector2 posMax = posBoxMax + new Vector2 (standoffDistance, standoffDistance);
		int[] aryINodeBox = {
			AddNode (PosFromSilhouetteAndBox (0, posMin, posMax)),
			AddNode (PosFromSilhouetteAndBox (1, posMin, posMax)),
			AddNode (PosFromSilhouetteAndBox (2, posMin, posMax)),
			AddNode (PosFromSilhouetteAndBox (3, posMin, posMax))
		};
		// Index 1 is the goal whenever start and goal landed on separate nodes. Corners outside
		// the bounds (-1) get no edge.
		for (int i = 0; i < aryINodeBox.Length; i++) {
			if (aryINodeBox [i] >= 0)
				AddEdge (aryINodeBox [i], 1);
		}

		// left and right side of boxes from the two points
		int iLeft0, iRight0, iLeft1, iRight1;
		SilhouetteFromPointAndBox (posFrom, posBoxMin, posBoxMax, out iLeft0, out iRight0);
		SilhouetteFromPointAndBox (posTo, posBoxMin, posBoxMax, out iLeft1, out iRight1);

		// add edges from the from node to the silhouette edge (and to the to node)
		// account for failed silhouette tests that produce -1 corner node
		int iNodeCurr = iNodeFrom;
		int iCornerLeft=iLeft0;
		for (;;) {
			int iCorner = aryINodeBox [iCornerLeft];
			if (iCorner < 0) {
				iNodeCurr = -1;
				break;
			}
			// Only the first edge is opened. Later corner edges open once their from-node is
			// reached via OpenEdgesFrom.
			int iEdge = AddEdge (iNodeCurr, iCorner);
			// only open edges straight from silhouetted node
			if (iNodeCurr == iNodeFrom)
				OpenEdge (iEdge);
			iNodeCurr = iCorner;
			// stop after adding edge to the to-node's right silhouette corner
			if (iCornerLeft == iRight1) {
				break;
			}
			// A missing corner abandons this side, and no edge to the to-node is added.
			iCornerLeft = (iCornerLeft + 3) % 4;
		} 
		// add left-most node to-node
		if (iNodeCurr >= 0)
			AddEdge (iNodeCurr, iNodeTo);

		// right...
		iNodeCurr = iNodeFrom;
		int iCornerRight = iRight0;
		for (;;) {
			int iCorner = aryINodeBox [iCornerRight];
			if (iCorner < 0) {
				iNodeCurr = -1;
				break;
			}
			int iEdge = AddEdge (iNodeCurr, iCorner);
			if (iNodeCurr == iNodeFrom)
				OpenEdge (iEdge);
			iNodeCurr = iCorner;
			if (iCornerRight == iLeft1) {
				break;
			}
			iCornerRight = (iCornerRight + 1) % 4;
		} 
		if (iNodeCurr >= 0)
			AddEdge (iNodeCurr, iNodeTo);

		SortOpenEdges ();
		// The edge is reported blocked. Its detour edges now sit in the open list.
		return false;
	}

	int CompareEdgesByEstimatedLength (Edge edge0, Edge edge1) {
		Node node = m_aryNode [edge0.iNodeFrom];
		Node node1 = m_aryNode [edge0.iNodeTo];
		float b0 = node.s + edge0.dS + node1.sHeur;
		node = m_aryNode [edge1.iNodeFrom];
		node1 = m_aryNode [edge1.iNodeTo];
		float b1 = node.s + edge1.dS + node1.sHeur;
		// Reversed comparison sorts in descending order, so the cheapest estimate ends up last in
		// the list.
		if (b0 < b1)
			return 1;
		if (b1 < b0)
			return -1;
		return 0;
	}

	// sort open edges into descending order by estimated end-to-end path length
	// assume cost of walk on an edge is estimated by its length
	void SortOpenEdges () {
		// sort descending; first is longest estimated length; last is shortest estimated length
		m_aryEdgeOpen.Sort (CompareEdgesByEstimatedLength);
	}
		
	#endregion

	#region Accessible

	public WolPath PathFind (Vector3 posStart, Vector3 posGoal, float sGoal = DEFAULT_GOAL_TOLERANCE) {
		return PathFind2 (Vec3To2 (posStart), Vec3To2 (posGoal), sGoal);
	}

	public WolPath PathFind2 (Vector2 posStart, Vector2 posGoal, float sGoal = DEFAULT_GOAL_TOLERANCE) {
		// clip start, to fail gracefully, even in release build
		int iMeshRegion = PathMesh.RegionForPoint (posStart);
		// Both start and goal are snapped into the start's mesh region.
		posStart = PathMesh.PosNearest (posStart, iMeshRegion);

		posGoal = PathMesh.PosNearest (posGoal, iMeshRegion);

		// trivial path if goal is within tolerance
		Vector2 d = posGoal - posStart;
		// Within sGoal, the path is returned directly with length 0 and y of 0.
		if (d.magnitude <= sGoal) {
			WolPath pathTrivial = new WolPath ();
			pathTrivial.points = new Vector3[]{
				Vec2To3 (posStart, 0f), Vec2To3(posGoal, 0f)
			};
			pathTrivial.length = 0f;
			return pathTrivial;
		}

		// clear cache
		ClearCache ();

		// start node is closed by fiat with zero path length, over euclidean distance
		int iNodeStart = AddNode (posStart);
		if (iNodeStart < 0)
			return null;
		// Start is marked reached with s = 0. The class reference updates the stored node.
		Node nodeStart = m_aryNode [iNodeStart];
		nodeStart.s = 0f;
		nodeStart.isReached = true;

		// goal node is never "really" closed/expanded.
		m_posGoal = posGoal;
		// m_posGoal is set before the goal and all later nodes, so their sHeur measures to this
		// goal.
		int iNodeGoal = AddNode (posGoal);
		if (iNodeGoal < 0)
			return null;

		// open edges from start node (actually, there's just one, direct to the goal)
		OpenEdge (AddEdge (iNodeStart, iNodeGoal));

		// step: check next edge in open list
		int cIter = 1000;
		Edge edge;
		Node nodeFrom, nodeTo;

		while (m_aryEdgeOpen.Count > 0) {
			if (cIter-- <= 0) {
				Debug.LogError ("Pathing: emergency exit!");
				break;
			}

			edge = m_aryEdgeOpen [m_aryEdgeOpen.Count - 1];
			edge.isOpen = false;
			m_aryEdgeOpen.RemoveAt (m_aryEdgeOpen.Count - 1);

			// Popping clears isOpen, so an edge skipped before testing can be opened again.
			nodeFrom = m_aryNode [edge.iNodeFrom];
			nodeTo = m_aryNode [edge.iNodeTo];

			// closed dest node? edge's path is longer than path already found
			if (nodeTo.isReached && nodeTo.s <= nodeFrom.s + edge.dS)
				continue;

			// Clearance is tested once per edge. A blocked test also adds detour edges as a side
			// effect.
			if (!edge.isTested) {
				edge.isTested = true;
				edge.isClear = FIsClear (nodeFrom.pos, nodeTo.pos, edge.iNodeFrom, edge.iNodeTo);
			}

			if (!edge.isClear) {
				continue;
			}

			// close dest node on this edge
			// record edge so agent can navigate back to start
			nodeTo.isReached = true;
			// A node may be reached again by a shorter path, which overwrites iNodePrev and s.
			nodeTo.iNodePrev = edge.iNodeFrom;
			nodeTo.s = nodeFrom.s + edge.dS;

			// update 
			nodeTo.s = nodeFrom.s + edge.dS;

			// close goal node on test line? we are done!
			if (edge.iNodeTo == iNodeGoal)
				break;

			// open edges from this closed node
			OpenEdgesFrom (edge.iNodeTo);
			SortOpenEdges ();
		}

		Node goalNode = m_aryNode [iNodeGoal];
		if (!goalNode.isReached)
			return null; // failed to reach

		// build path
		List<Vector3> aryPos = new List<Vector3> ();
		Node node = goalNode;
		// Path points are built at y 0, and length is the accumulated s of the goal.
		aryPos.Add(Vec2To3(node.pos, 0));
		int iNode;
		for (;;) {
			iNode = node.iNodePrev;
			if (iNode < 0)
				break;
			node = m_aryNode [iNode];
			aryPos.Add(Vec2To3(node.pos, 0));
		}
		aryPos.Reverse ();

		WolPath path = new WolPath();
		path.points = aryPos.ToArray ();
		path.length = goalNode.s;

		return path;
	}

	void Update () {
		if (debugFindPath) {
			// Reset first so the debug search runs once per toggle.
			debugFindPath = false;
			PathFind2 (debugStart, debugEnd);
		}
	}

	public Vector2 debugStart = Vector2.zero;
	public Vector2 debugEnd = Vector2.zero;
	void OnDrawGizmosSelected() {
		if (m_aryEdge.Count == 0) {
			Gizmos.color = Color.magenta;
			Gizmos.DrawWireCube (transform.position, 10f * Vector3.one);
			return;
		}

		Vector3 posMin = Vec2To3 (m_aryNode [0].pos, debugY);
		Vector3 posMax = posMin;

		// Drawn in three passes so clear edges are drawn over blocked ones, and blocked over
		// untested.
		for (int order=0; order<3; ++order) {
			foreach (Edge edge in m_aryEdge) {
				if (order == 0 && edge.isTested)
					continue;
				if (order == 1 && (!edge.isTested || edge.isClear))
					continue;
				if (order == 2 && !edge.isClear)
					continue;
				
				Vector3 pos0 = Vec2To3 (m_aryNode [edge.iNodeFrom].pos, debugY);
				Vector3 pos1 = Vec2To3 (m_aryNode [edge.iNodeTo].pos, debugY);
				if (!edge.isTested)
					Gizmos.color = Color.grey;
				else if (edge.isClear)
					Gizmos.color = Color.yellow;
				else
					Gizmos.color = Color.red;
				Gizmos.DrawLine (pos0, pos1);

				posMin = Vector3.Min (posMin, pos0);
				posMin = Vector3.Min (posMin, pos1);
				posMax = Vector3.Max (posMax, pos0);
				posMax = Vector3.Max (posMax, pos1);
			}
		}
		Gizmos.color = Color.magenta;
		// The bounding box gets a margin of 1 unit on each side.
		Gizmos.DrawWireCube (0.5f * (posMin + posMax), posMax - posMin + Vector3.one * 2f);
	}


	#endregion

	#region inner classes

	class Node {
		public Vector2 pos;
		public int index = -1;
		public float s = float.MaxValue;
		public int iNodePrev = -1;
		public bool isReached;
		public float sHeur;
	}

	class Edge {
		public int iNodeFrom;
		public int iNodeTo;
		public float dS;
		public int index = -1;
		public bool isTested;
		public bool isClear;
		public bool isOpen;
	}
	#endregion
}
