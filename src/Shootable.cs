using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// Flat hit shape in the object's local XY plane; a ray hits it where it crosses local z = 0 inside
/// the outline or any triangle.
/// </summary>
public class Shootable : MonoBehaviour
{
	private const int DEFAULT_EXTENTS = 20;

	[HideInInspector]
	public Vector2[] points;
	public bool isTriangles;

	private Vector2 m_posMin;
	private Vector2 m_posMax;
	public float safeDistance = -1f;

	public bool disableInCombat;

	/// <summary>
	/// Lock-free subscribe: retry the compare-exchange until no other thread swapped the delegate
	/// in between.
	/// </summary>
	public event Action<Vector3> onShoot
	{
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
	/// Clears only this instance's handlers; the static onShootAnything list is untouched.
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
	/// Default outline is a 40x40 square centred on the pivot, corners at (-20,-20), (20,-20),
	/// (20,20), (-20,20).
	/// </summary>
	private void Reset()
	{
		this.points = new Vector2[4];
		this.points[0] = -Vector2.one * 20f;
		this.points[1] = (Vector2.right - Vector2.up) * 20f;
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

	/// <summary>
	/// Every enabled instance runs this, so the world-clock stamp lets only the first one per tick
	/// fire; a shot happens once, on the frame a drag starts.
	/// </summary>
	private void Update()
	{
		double num = ClockState.T(ClockState.Clock.World);
		if (num <= Shootable.s_tLastUpdate)
		{
			return;
		}
		Shootable.s_tLastUpdate = num;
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

	/// <summary>
	/// Keeps at least three points so the outline stays a polygon. Bounds are not recomputed; call
	/// UpdateBounds after editing.
	/// </summary>
	public void DeletePoint(int iPos)
	{
		if (this.points.Length <= 3)
		{
			return;
		}
		Vector2[] array = new Vector2[this.points.Length - 1];
		Array.Copy(this.points, array, iPos);
		Array.Copy(this.points, iPos + 1, array, iPos, array.Length - iPos);
		this.points = array;
	}

	public void InsertPoint(int iPos, Vector3 posInsert)
	{
		Vector2[] array = new Vector2[this.points.Length + 1];
		Array.Copy(this.points, array, iPos);
		// Stored in local space, dropping z, so the inserted point sits on the shape's plane.
		array[iPos] = base.transform.InverseTransformPoint(posInsert);
		Array.Copy(this.points, iPos, array, iPos + 1, this.points.Length - iPos);
		this.points = array;
	}

	/// <summary>
	/// Only the nearest hit along the ray gets the callback, so a near shape blocks ones behind it.
	/// Shapes with no listener at all are skipped and can't block.
	/// </summary>
	public static void ShootAt(Ray ray)
	{
		Shootable shootable = null;
		Vector3 zero = Vector3.zero;
		float num = float.MaxValue;
		for (int i = Shootable.s_aryShtable.Count - 1; i >= 0; i--)
		{
			Shootable shootable2 = Shootable.s_aryShtable[i];
			if ((Shootable.onShootAnythingInternal != null || shootable2.onShootInternal != null) && shootable2.isActiveAndEnabled)
			{
				Vector3 vector;
				if (Shootable.FDetectHit(shootable2, ray, out vector))
				{
					// Squared distance is enough for ordering and avoids a square root.
					float sqrMagnitude = (vector - ray.origin).sqrMagnitude;
					if (sqrMagnitude < num)
					{
						num = sqrMagnitude;
						shootable = shootable2;
						zero = vector;
					}
				}
			}
		}
		if (shootable != null)
		{
			if (shootable.onShootInternal != null)
			{
				shootable.onShootInternal(zero);
			}
			if (Shootable.onShootAnythingInternal != null)
			{
				Shootable.onShootAnythingInternal(zero);
			}
		}
	}

	protected static bool FDetectHit(Shootable shtable, Ray ray, out Vector3 posHit)
	{
		Vector3 lhs = shtable.transform.InverseTransformPoint(ray.origin);
		Vector3 rhs = shtable.transform.InverseTransformVector(ray.direction);
		// Same sign (or zero) means the origin is on the plane or the ray points away from or
		// parallel to it, so no crossing.
		if (lhs.z * rhs.z >= 0f)
		{
			posHit = Vector3.zero;
			return false;
		}
		// Steps back along the local direction until z reaches zero; e.g. origin z=10, direction
		// z=-2 gives t=5.
		Vector2 posPlane = lhs - rhs * (lhs.z / rhs.z);
		if (shtable.FIsPointInside(posPlane, out posPlane))
		{
			posHit = shtable.transform.TransformPoint(posPlane);
			return true;
		}
		posHit = Vector3.zero;
		return false;
	}

	/// <summary>
	/// Cheap bounding-box reject first; the box is only valid after UpdateBounds has run.
	/// </summary>
	private bool FIsPointInside(Vector2 pos, out Vector2 posOut)
	{
		posOut = pos;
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
	/// Even-odd rule: counts edges crossing the horizontal line through pos at or left of it; odd
	/// means inside.
	/// </summary>
	private static bool FIsPointInPoly(Vector2 pos, Vector2[] aPos)
	{
		if (aPos == null || aPos.Length < 3)
		{
			return false;
		}
		int num = 0;
		Vector2 rhs = aPos[aPos.Length - 1];
		foreach (Vector2 vector in aPos)
		{
			// Half-open y test (low inclusive, high exclusive) keeps a vertex exactly on the line
			// from counting twice.
			if (rhs.y >= vector.y)
			{
				if (pos.y < vector.y || pos.y >= rhs.y)
				{
					rhs = vector;
					continue;
				}
			}
			else if (pos.y < rhs.y || pos.y >= vector.y)
			{
				rhs = vector;
				continue;
			}
			float num2 = (pos.y - rhs.y) / (vector.y - rhs.y);
			float num3 = rhs.x + (vector.x - rhs.x) * num2;
			if (num3 <= pos.x)
			{
				num++;
			}
			rhs = vector;
		}
		return num % 2 == 1;
	}

	/// <summary>
	/// Like the overload above, but when inside and sSafe &gt; 0 the point is then pushed to at
	/// least sSafe from each edge it projects onto, for an effect placed clear of the rim.
	/// </summary>
	private static bool FIsPointInPoly(Vector2 pos, Vector2[] aPos, float sSafe, out Vector2 posOut)
	{
		posOut = pos;
		if (aPos == null || aPos.Length < 3)
		{
			return false;
		}
		int num = 0;
		Vector2 rhs = aPos[aPos.Length - 1];
		foreach (Vector2 vector in aPos)
		{
			if (rhs.y >= vector.y)
			{
				if (pos.y < vector.y || pos.y >= rhs.y)
				{
					rhs = vector;
					continue;
				}
			}
			else if (pos.y < rhs.y || pos.y >= vector.y)
			{
				rhs = vector;
				continue;
			}
			float num2 = (pos.y - rhs.y) / (vector.y - rhs.y);
			float num3 = rhs.x + (vector.x - rhs.x) * num2;
			if (num3 <= pos.x)
			{
				num++;
			}
			rhs = vector;
		}
		bool flag = num % 2 == 1;
		if (!flag || sSafe <= 0f)
		{
			return flag;
		}
		// Edges are adjusted one after another, so a push off one edge can move the point near
		// another already checked; it still reports a hit.
		rhs = aPos[aPos.Length - 1];
		foreach (Vector2 vector2 in aPos)
		{
			Vector2 v = vector2 - rhs;
			float magnitude = v.magnitude;
			if (magnitude < 0.0001f)
			{
				rhs = vector2;
			}
			else
			{
				v /= magnitude;
				Vector2 vector3 = pos - rhs;
				float num4 = Vector2.Dot(v, vector3);
				if (num4 < 0f || num4 > magnitude)
				{
					rhs = vector2;
				}
				else
				{
					Vector2 b = v * num4;
					Vector2 vector4 = vector3 - b;
					float magnitude2 = vector4.magnitude;
					if (magnitude2 < sSafe)
					{
						// Scales the perpendicular offset out to exactly sSafe; a point on the
						// edge (length 0) divides by zero.
						vector4 *= sSafe / magnitude2;
						pos = rhs + b + vector4;
					}
					rhs = vector2;
				}
			}
		}
		posOut = pos;
		return true;
	}

	/// <summary>
	/// Points are read in groups of three, one triangle each; leftover points past the last full
	/// triple are ignored.
	/// </summary>
	private static bool FIsPointInTriangles(Vector2 pos, Vector2[] aPos)
	{
		if (aPos == null || aPos.Length < 3)
		{
			return false;
		}
		int num = aPos.Length / 3;
		if (num * 3 != aPos.Length)
		{
			Debug.Log("Triangle array has " + aPos.Length + " points, should be a multiple of 3");
		}
		int num2 = 0;
		for (int i = 0; i < num; i++)
		{
			Vector2 vector = aPos[num2++];
			Vector2 vector2 = aPos[num2++];
			Vector2 vector3 = aPos[num2++];
			bool flag = Shootable.GSideOfLine(pos, vector, vector2) < 0f;
			bool flag2 = Shootable.GSideOfLine(pos, vector2, vector3) < 0f;
			// Inside when pos lies on the same side of all three edges, which works for either
			// winding.
			if (flag == flag2)
			{
				bool flag3 = Shootable.GSideOfLine(pos, vector3, vector) < 0f;
				if (flag == flag3)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// 2D cross product sign: which side of the line pos0→pos1 posRef is on; zero when on the line.
	/// </summary>
	private static float GSideOfLine(Vector2 posRef, Vector2 pos0, Vector2 pos1)
	{
		return (pos1.x - pos0.x) * (posRef.y - pos0.y) - (pos1.y - pos0.y) * (posRef.x - pos0.x);
	}

	public void UpdateBounds()
	{
		if (this.points == null || this.points.Length == 0)
		{
			return;
		}
		this.m_posMin = this.points[0];
		this.m_posMax = this.m_posMin;
		int i = 0;
		int num = this.points.Length;
		while (i < num)
		{
			Vector2 vector = this.points[i];
			this.m_posMin = Vector2.Min(this.m_posMin, vector);
			this.m_posMax = Vector2.Max(this.m_posMax, vector);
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
	/// aiPos indexes aPosIn, so every three indices make one triangle; z is dropped after scaling.
	/// </summary>
	public void SetTriangles(Vector2[] aPosIn, ushort[] aiPos, Vector3 vecScale)
	{
		Vector2[] array = new Vector2[aiPos.Length];
		for (int i = 0; i < aiPos.Length; i++)
		{
			array[i] = Vector3.Scale(aPosIn[(int)aiPos[i]], vecScale);
		}
		this.points = array;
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
		Transform transform = base.transform;
		if (this.isTriangles)
		{
			int i = 0;
			while (i < this.points.Length - 2)
			{
				Vector3 a = transform.TransformPoint(this.points[i++]);
				Vector3 a2 = transform.TransformPoint(this.points[i++]);
				Vector3 a3 = transform.TransformPoint(this.points[i++]);
				Gizmos.DrawLine(a, a2);
				Gizmos.DrawLine(a, a3);
				Gizmos.DrawLine(a3, a2);
			}
			while (i < this.points.Length)
			{
				Gizmos.DrawWireCube(transform.TransformPoint(this.points[i]), Vector3.one);
				i++;
			}
		}
		else
		{
			Vector2 vector = this.points[this.points.Length - 1];
			Vector2 vector2 = vector;
			Vector3 vector3 = transform.TransformPoint(vector2);
			float num = 0f;
			foreach (Vector2 vector4 in this.points)
			{
				Vector3 vector5 = transform.TransformPoint(vector4);
				// Shoelace sum; its sign gives the winding, so the safe-distance preview is drawn
				// on the inward side.
				num += Shootable.GCross2(vector2 - vector, vector4 - vector);
				Gizmos.DrawLine(vector3, vector5);
				vector2 = vector4;
				vector3 = vector5;
				Gizmos.DrawWireCube(vector5, Vector3.one);
			}
			if (fSelected && this.safeDistance > 0f)
			{
				vector2 = this.points[this.points.Length - 1];
				float d = this.safeDistance * Mathf.Sign(num);
				Color color = Color.cyan;
				color.a = 0.25f;
				Gizmos.color = color;
				foreach (Vector2 vector6 in this.points)
				{
					Vector2 vector7 = vector6 - vector2;
					float y = vector7.y;
					vector7.y = vector7.x;
					vector7.x = -y;
					vector7 = vector7.normalized * d;
					Vector3 p = transform.TransformPoint(vector2 + vector7);
					Vector3 p2 = transform.TransformPoint(vector6 + vector7);
					Gizmos.DrawLine(p, p2);
					vector2 = vector6;
				}
			}
		}
		Vector3 vector8 = transform.TransformPoint(this.m_posMin);
		Vector3 vector9 = transform.TransformPoint(new Vector2(this.m_posMax.x, this.m_posMin.y));
		Vector3 vector10 = transform.TransformPoint(this.m_posMax);
		Vector3 vector11 = transform.TransformPoint(new Vector2(this.m_posMin.x, this.m_posMax.y));
		Color color2 = Gizmos.color;
		color2.a *= 0.25f;
		Gizmos.color = color2;
		Gizmos.DrawLine(vector8, vector9);
		Gizmos.DrawLine(vector10, vector9);
		Gizmos.DrawLine(vector10, vector11);
		Gizmos.DrawLine(vector8, vector11);
	}

	private static double s_tLastUpdate = -1.0;

	private static bool s_fWasDragging = false;

	private static List<Shootable> s_aryShtable = new List<Shootable>();

	private Action<Vector3> onShootInternal;

	private static Action<Vector3> onShootAnythingInternal;
}
