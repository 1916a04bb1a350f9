/*
 * Registers every enabled instance in a static list, each carrying a 2D outline in its own local
 * XY plane, either a closed polygon or a flat list of triangles. When a drag starts, a ray from
 * the main camera through the drag point is cast once per world-clock tick, and every registered
 * instance that has a listener is tested against it. The nearest hit then raises the instance's
 * own event and then the global one, both with the world hit point. A hit test moves the ray into
 * local space and intersects the plane z = 0. It then checks the cached bounds and then
 * containment, and polygons can nudge the point inward by safeDistance. The bounds are valid only
 * after UpdateBounds has run on the current points.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public class Shootable : MonoBehaviour
{
	/// <summary>
	/// Half-size of the default square that Reset creates.
	/// </summary>
	private const int DEFAULT_EXTENTS = 20;

	/// <summary>
	/// Outline vertices in local space: a closed polygon, or consecutive triples when isTriangles
	/// is set.
	/// </summary>
	[HideInInspector]
	public Vector2[] points;
	public bool isTriangles;

	/// <summary>
	/// Local bounding box of points, refreshed only by UpdateBounds and used as a quick reject
	/// before the exact containment test.
	/// </summary>
	private Vector2 m_posMin;
	private Vector2 m_posMax;
	/// <summary>
	/// Polygon mode only: a hit inside the polygon but closer than this to an edge is pushed out to
	/// this distance; zero or less turns it off.
	/// </summary>
	public float safeDistance = -1f;

	public bool disableInCombat;

	public event Action<Vector3> onShoot
	{
		// Lock-free add: if another thread swaps the delegate between the read and the exchange,
		// the exchange returns the newer value and the loop retries on it.
		add
		{
			Action<Vector3> action = this.onShootInternal;
			Action<Vector3> action2;
			do
			{
				action2 = action;
				action = Interlocked.CompareExchange<Action<Vector3>>(ref this.onShootInternal, (Action<Vector3>)Delegate.Combine(action2, value), action);
			}
			while (action != action2);
		}
		remove
		{
			Action<Vector3> action = this.onShootInternal;
			Action<Vector3> action2;
			do
			{
				action2 = action;
				action = Interlocked.CompareExchange<Action<Vector3>>(ref this.onShootInternal, (Action<Vector3>)Delegate.Remove(action2, value), action);
			}
			while (action != action2);
		}
	}

	public static event Action<Vector3> onShootAnything
	{
		add
		{
			Action<Vector3> action = Shootable.onShootAnythingInternal;
			Action<Vector3> action2;
			do
			{
				action2 = action;
				action = Interlocked.CompareExchange<Action<Vector3>>(ref Shootable.onShootAnythingInternal, (Action<Vector3>)Delegate.Combine(action2, value), action);
			}
			while (action != action2);
		}
		remove
		{
			Action<Vector3> action = Shootable.onShootAnythingInternal;
			Action<Vector3> action2;
			do
			{
				action2 = action;
				action = Interlocked.CompareExchange<Action<Vector3>>(ref Shootable.onShootAnythingInternal, (Action<Vector3>)Delegate.Remove(action2, value), action);
			}
			while (action != action2);
		}
	}

	/// <summary>
	/// Clears only this instance's listeners; the static onShootAnything subscribers are kept.
	/// </summary>
	public void ClearCallbacks()
	{
		this.onShootInternal = null;
	}

	private void Awake()
	{
		if (this.disableInCombat && CombatState.isActive)
		{
			base.gameObject.SetActive(false);
		}
	}

	private void OnEnable()
	{
		Shootable.s_aryShtable.Add(this);
	}

	/// <summary>
	/// Builds a 40 by 40 square centred on the origin: (-20,-20), (20,-20), (20,20), (-20,20).
	/// </summary>
	private void Reset()
	{
		this.points = new Vector2[4];
		this.points[0] = -Vector2.one * Shootable.DEFAULT_EXTENTS;
		this.points[1] = (Vector2.right - Vector2.up) * Shootable.DEFAULT_EXTENTS;
		this.points[2] = -this.points[0];
		this.points[3] = -this.points[1];
	}

	protected virtual void Start()
	{
		this.UpdateBounds();
	}

	private void OnDisable()
	{
		Shootable.s_aryShtable.Remove(this);
	}

	private void OnDestroy()
	{
		Shootable.s_aryShtable.Remove(this);
	}

	private void Update()
	{
		// Every instance runs Update, but the shared timestamp lets only the first one per
		// world-clock tick fire the shot. A clock that does not advance fires nothing.
		double tNow = ClockState.T(ClockState.Clock.World);
		if (tNow <= Shootable.s_tLastUpdate)
		{
			return;
		}
		Shootable.s_tLastUpdate = tNow;
		// Edge detection on the drag flag means one shot per drag, fired when the drag begins.
		if (WorldInteraction.isDragging && !Shootable.s_fWasDragging)
		{
			Shootable.s_fWasDragging = true;
			Ray ray = Camera.main.ScreenPointToRay(WorldInteraction.dragPosition);
			Shootable.ShootAt(ray);
		}
		else if (!WorldInteraction.isDragging)
		{
			Shootable.s_fWasDragging = false;
		}
	}

	public void DeletePoint(int iPos)
	{
		// Keeps at least three vertices. For example, deleting index 2 of 5 copies 0..1 and then
		// 3..4 into a 4-long array. Bounds are not refreshed here.
		if (this.points.Length <= 3)
		{
			return;
		}
		Vector2[] aPosNew = new Vector2[this.points.Length - 1];
		Array.Copy(this.points, aPosNew, iPos);
		Array.Copy(this.points, iPos + 1, aPosNew, iPos, aPosNew.Length - iPos);
		this.points = aPosNew;
	}

	public void InsertPoint(int iPos, Vector3 posInsert)
	{
		Vector2[] aPosNew = new Vector2[this.points.Length + 1];
		Array.Copy(this.points, aPosNew, iPos);
		// The world position is made local, and its z is dropped when stored as a Vector2;
		// UpdateBounds is not called.
		aPosNew[iPos] = base.transform.InverseTransformPoint(posInsert);
		Array.Copy(this.points, iPos, aPosNew, iPos + 1, this.points.Length - iPos);
		this.points = aPosNew;
	}

	public static void ShootAt(Ray ray)
	{
		Shootable shtableBest = null;
		Vector3 posHitBest = Vector3.zero;
		float sSqBest = float.MaxValue;
		// Candidates must be active and have some listener. Distance is compared squared, and a
		// tie keeps the one found first at the higher list index.
		for (int i = Shootable.s_aryShtable.Count - 1; i >= 0; i--)
		{
			Shootable shtable = Shootable.s_aryShtable[i];
			if ((Shootable.onShootAnythingInternal != null || shtable.onShootInternal != null) && shtable.isActiveAndEnabled)
			{
				Vector3 posHit;
				if (Shootable.FDetectHit(shtable, ray, out posHit))
				{
					float sSqHit = (posHit - ray.origin).sqrMagnitude;
					if (sSqHit < sSqBest)
					{
						sSqBest = sSqHit;
						shtableBest = shtable;
						posHitBest = posHit;
					}
				}
			}
		}
		if (shtableBest != null)
		{
			if (shtableBest.onShootInternal != null)
			{
				shtableBest.onShootInternal(posHitBest);
			}
			if (Shootable.onShootAnythingInternal != null)
			{
				Shootable.onShootAnythingInternal(posHitBest);
			}
		}
	}

	/// <summary>
	/// Returns the world-space point where the ray meets the local z = 0 plane inside the outline,
	/// possibly shifted by safeDistance.
	/// </summary>
	protected static bool FDetectHit(Shootable shtable, Ray ray, out Vector3 posHit)
	{
		Vector3 posOrigin = shtable.transform.InverseTransformPoint(ray.origin);
		Vector3 vecDir = shtable.transform.InverseTransformVector(ray.direction);
		// A product of zero or more means the origin lies on the plane, the ray runs parallel to
		// it, or the ray points away from it. For example, an origin at z = -10 with direction z =
		// 2 gives -20 and a parameter of 5.
		if (posOrigin.z * vecDir.z >= 0f)
		{
			posHit = Vector3.zero;
			return false;
		}
		// Steps the origin along the ray until z reaches 0, and the Vector2 conversion drops that
		// zero z. The result is passed as both input and output so the polygon test can move it.
		Vector2 posPlane = posOrigin - vecDir * (posOrigin.z / vecDir.z);
		if (shtable.FIsPointInside(posPlane, out posPlane))
		{
			posHit = shtable.transform.TransformPoint(posPlane);
			return true;
		}
		posHit = Vector3.zero;
		return false;
	}

	private bool FIsPointInside(Vector2 pos, out Vector2 posOut)
	{
		posOut = pos;
		// The box test uses the cached bounds, so a point outside stale bounds is rejected even if
		// the outline now covers it.
		if (pos.x < this.m_posMin.x || pos.y < this.m_posMin.y || pos.x > this.m_posMax.x || pos.y > this.m_posMax.y)
		{
			return false;
		}
		if (this.isTriangles)
		{
			return Shootable.FIsPointInTriangles(pos, this.points);
		}
		return Shootable.FIsPointInPoly(pos, this.points, this.safeDistance, out posOut);
	}

	/// <summary>
	/// Even-odd rule with a ray cast toward -x. Each edge counts only when pos.y lies in its
	/// half-open span [lower y, upper y). That way a shared vertex is counted once, and horizontal
	/// edges, which can never satisfy it, never reach the division.
	/// </summary>
	private static bool FIsPointInPoly(Vector2 pos, Vector2[] aPos)
	{
		if (aPos == null || aPos.Length < 3)
		{
			return false;
		}
		int cCross = 0;
		Vector2 posPrev = aPos[aPos.Length - 1];
		foreach (Vector2 posCur in aPos)
		{
			if (posPrev.y >= posCur.y)
			{
				if (pos.y < posCur.y || pos.y >= posPrev.y)
				{
					posPrev = posCur;
					continue;
				}
			}
			else if (pos.y < posPrev.y || pos.y >= posCur.y)
			{
				posPrev = posCur;
				continue;
			}
			float uEdge = (pos.y - posPrev.y) / (posCur.y - posPrev.y);
			float xCross = posPrev.x + (posCur.x - posPrev.x) * uEdge;
			// Only crossings at or left of the point count. For the default square and the point
			// (0,0), only the edge at x = -20 counts, giving 1, which is inside.
			if (xCross <= pos.x)
			{
				cCross++;
			}
			posPrev = posCur;
		}
		return cCross % 2 == 1;
	}

	/// <summary>
	/// Same crossing test as the overload above, followed by the safe-distance push.
	/// </summary>
	private static bool FIsPointInPoly(Vector2 pos, Vector2[] aPos, float sSafe, out Vector2 posOut)
	{
		posOut = pos;
		if (aPos == null || aPos.Length < 3)
		{
			return false;
		}
		int cCross = 0;
		Vector2 posPrev = aPos[aPos.Length - 1];
		foreach (Vector2 posCur in aPos)
		{
			if (posPrev.y >= posCur.y)
			{
				if (pos.y < posCur.y || pos.y >= posPrev.y)
				{
					posPrev = posCur;
					continue;
				}
			}
			else if (pos.y < posPrev.y || pos.y >= posCur.y)
			{
				posPrev = posCur;
				continue;
			}
			float uEdge = (pos.y - posPrev.y) / (posCur.y - posPrev.y);
			float xCross = posPrev.x + (posCur.x - posPrev.x) * uEdge;
			if (xCross <= pos.x)
			{
				cCross++;
			}
			posPrev = posCur;
		}
		bool fInside = cCross % 2 == 1;
		if (!fInside || sSafe <= 0f)
		{
			return fInside;
		}
		// Each edge whose perpendicular foot falls within it, with the point nearer than sSafe,
		// rescales the perpendicular to sSafe. For example, the edge (-20,-20) to (20,-20), pos
		// (0,-18) and sSafe 5 give sPerp 2, which moves the point to (0,-15). Edges run in order
		// and see earlier moves, but earlier edges are not rechecked.
		posPrev = aPos[aPos.Length - 1];
		foreach (Vector2 posCur in aPos)
		{
			Vector2 vecEdge = posCur - posPrev;
			float sEdge = vecEdge.magnitude;
			if (sEdge < 0.0001f)
			{
				posPrev = posCur;
			}
			else
			{
				vecEdge /= sEdge;
				Vector2 dPos = pos - posPrev;
				float sAlong = Vector2.Dot(vecEdge, dPos);
				if (sAlong < 0f || sAlong > sEdge)
				{
					posPrev = posCur;
				}
				else
				{
					Vector2 dPosAlong = vecEdge * sAlong;
					Vector2 dPosPerp = dPos - dPosAlong;
					float sPerp = dPosPerp.magnitude;
					if (sPerp < sSafe)
					{
						dPosPerp *= sSafe / sPerp;
						pos = posPrev + dPosAlong + dPosPerp;
					}
					posPrev = posCur;
				}
			}
		}
		posOut = pos;
		return true;
	}

	/// <summary>
	/// Returns true on the first triangle containing pos. The sign test works for either winding,
	/// and leftover points beyond the last full triple are ignored.
	/// </summary>
	private static bool FIsPointInTriangles(Vector2 pos, Vector2[] aPos)
	{
		if (aPos == null || aPos.Length < 3)
		{
			return false;
		}
		int cTri = aPos.Length / 3;
		if (cTri * 3 != aPos.Length)
		{
			Debug.Log("Triangle array has " + aPos.Length + " points, should be a multiple of 3");
		}
		int iPos = 0;
		for (int i = 0; i < cTri; i++)
		{
			Vector2 pos0 = aPos[iPos++];
			Vector2 pos1 = aPos[iPos++];
			Vector2 pos2 = aPos[iPos++];
			bool fSide01 = Shootable.GSideOfLine(pos, pos0, pos1) < 0f;
			bool fSide12 = Shootable.GSideOfLine(pos, pos1, pos2) < 0f;
			// Inside when pos lies on the same side of all three edges; the third side is computed
			// only if the first two agree.
			if (fSide01 == fSide12)
			{
				bool fSide20 = Shootable.GSideOfLine(pos, pos2, pos0) < 0f;
				if (fSide01 == fSide20)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// 2D cross product of (pos1 - pos0) and (posRef - pos0). It is positive when posRef is left of
	/// the directed line, negative when it is right, and zero when it is on the line.
	/// </summary>
	private static float GSideOfLine(Vector2 posRef, Vector2 pos0, Vector2 pos1)
	{
		return (pos1.x - pos0.x) * (posRef.y - pos0.y) - (pos1.y - pos0.y) * (posRef.x - pos0.x);
	}

	public void UpdateBounds()
	{
		// A null or empty outline keeps the previous bounds.
		if (this.points == null || this.points.Length == 0)
		{
			return;
		}
		this.m_posMin = this.points[0];
		this.m_posMax = this.m_posMin;
		int i = 0;
		int cPos = this.points.Length;
		while (i < cPos)
		{
			Vector2 pos = this.points[i];
			this.m_posMin = Vector2.Min(this.m_posMin, pos);
			this.m_posMax = Vector2.Max(this.m_posMax, pos);
			i++;
		}
	}

	public void SetPoly(Vector2[] aPos)
	{
		this.points = aPos;
		this.isTriangles = false;
		this.UpdateBounds();
	}

	/// <summary>
	/// Expands the indexed mesh into unshared triangle vertices, one per index. Each source point
	/// becomes a Vector3 with z = 0 before scaling, so only the scale's x and y matter.
	/// </summary>
	public void SetTriangles(Vector2[] aPosIn, ushort[] aiPos, Vector3 vecScale)
	{
		Vector2[] aPos = new Vector2[aiPos.Length];
		for (int i = 0; i < aiPos.Length; i++)
		{
			aPos[i] = Vector3.Scale(aPosIn[aiPos[i]], vecScale);
		}
		this.points = aPos;
		this.isTriangles = true;
		this.UpdateBounds();
	}

	protected virtual void OnDrawGizmos()
	{
		Gizmos.color = Color.grey;
		this.DrawGizmo(false);
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		this.DrawGizmo(true);
	}

	private static float GCross2(Vector2 v0, Vector2 v1)
	{
		return v0.x * v1.y - v1.x * v0.y;
	}

	private void DrawGizmo(bool fSelected)
	{
		if (this.points == null || this.points.Length < 2)
		{
			return;
		}
		Transform xfm = base.transform;
		if (this.isTriangles)
		{
			int i = 0;
			// Draws each full triple as a triangle, then marks any leftover points with cubes.
			while (i < this.points.Length - 2)
			{
				Vector3 pos0 = xfm.TransformPoint(this.points[i++]);
				Vector3 pos1 = xfm.TransformPoint(this.points[i++]);
				Vector3 pos2 = xfm.TransformPoint(this.points[i++]);
				Gizmos.DrawLine(pos0, pos1);
				Gizmos.DrawLine(pos0, pos2);
				Gizmos.DrawLine(pos2, pos1);
			}
			while (i < this.points.Length)
			{
				Gizmos.DrawWireCube(xfm.TransformPoint(this.points[i]), Vector3.one);
				i++;
			}
		}
		else
		{
			Vector2 posLast = this.points[this.points.Length - 1];
			Vector2 posPrev = posLast;
			Vector3 posPrevWorld = xfm.TransformPoint(posPrev);
			float gArea = 0f;
			foreach (Vector2 pos in this.points)
			{
				Vector3 posWorld = xfm.TransformPoint(pos);
				// Fan sum from the last vertex, giving twice the signed area. Its sign gives the
				// winding and so picks which side the safe-distance lines are offset to.
				gArea += Shootable.GCross2(posPrev - posLast, pos - posLast);
				Gizmos.DrawLine(posPrevWorld, posWorld);
				posPrev = pos;
				posPrevWorld = posWorld;
				Gizmos.DrawWireCube(posWorld, Vector3.one);
			}
			if (fSelected && this.safeDistance > 0f)
			{
				posPrev = this.points[this.points.Length - 1];
				float sOffset = this.safeDistance * Mathf.Sign(gArea);
				Color color = Color.cyan;
				color.a = 0.25f;
				Gizmos.color = color;
				foreach (Vector2 pos in this.points)
				{
					// Rotating the edge by +90 degrees gives its left normal, which points inward
					// for a counter-clockwise (positive-area) outline. The sign of sOffset flips
					// it for clockwise outlines.
					Vector2 dPosOffset = pos - posPrev;
					float y = dPosOffset.y;
					dPosOffset.y = dPosOffset.x;
					dPosOffset.x = -y;
					dPosOffset = dPosOffset.normalized * sOffset;
					Vector3 posFrom = xfm.TransformPoint(posPrev + dPosOffset);
					Vector3 posTo = xfm.TransformPoint(pos + dPosOffset);
					Gizmos.DrawLine(posFrom, posTo);
					posPrev = pos;
				}
			}
		}
		Vector3 posMin = xfm.TransformPoint(this.m_posMin);
		Vector3 posXMaxYMin = xfm.TransformPoint(new Vector2(this.m_posMax.x, this.m_posMin.y));
		Vector3 posMax = xfm.TransformPoint(this.m_posMax);
		Vector3 posXMinYMax = xfm.TransformPoint(new Vector2(this.m_posMin.x, this.m_posMax.y));
		// The bounds rectangle uses a quarter of the current gizmo alpha, which is cyan if
		// safe-distance lines were just drawn.
		Color colBounds = Gizmos.color;
		colBounds.a *= 0.25f;
		Gizmos.color = colBounds;
		Gizmos.DrawLine(posMin, posXMaxYMin);
		Gizmos.DrawLine(posMax, posXMaxYMin);
		Gizmos.DrawLine(posMax, posXMinYMax);
		Gizmos.DrawLine(posMin, posXMinYMax);
	}

	/// <summary>
	/// World time of the last shot-processing tick, shared by all instances.
	/// </summary>
	private static double s_tLastUpdate = -1.0;

	private static bool s_fWasDragging = false;

	/// <summary>
	/// Added in OnEnable and removed in OnDisable and OnDestroy; ShootAt scans it backwards.
	/// </summary>
	private static List<Shootable> s_aryShtable = new List<Shootable>();

	private Action<Vector3> onShootInternal;

	private static Action<Vector3> onShootAnythingInternal;
}
