using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Point solver by Verlet integration, stepped at a fixed dt: each vertex keeps its current and
/// previous position, so its velocity is their difference. After each step the constraints are
/// relaxed a fixed number of times.
/// </summary>
public class Verlet
{
	/// <summary>
	/// Part of the velocity kept per step; at 60 steps a second a swing shrinks by about a quarter
	/// each second, so a struck sign settles back within several seconds.
	/// </summary>
	const float VELOCITY_KEPT = 0.99f;
	static readonly Vector3 s_dVGravity = new Vector3(0f, -9.81f, 0f);

	public Verlet(float dt, int iterations)
	{
		m_dt = dt;
		m_cIteration = iterations;
	}

	public int cVertex
	{
		get { return m_aryPos.Count; }
	}

	public int AddVertex(Vector3 pos)
	{
		m_aryPos.Add(pos);
		m_aryPosPrev.Add(pos);
		m_aryFLocked.Add(false);
		return m_aryPos.Count - 1;
	}

	/// <summary>
	/// The vertex stays where it is now.
	/// </summary>
	public void AddLockConstraint(int iPos)
	{
		m_aryFLocked[iPos] = true;
		m_aryPosPrev[iPos] = m_aryPos[iPos];
	}

	/// <summary>
	/// Keeps the two vertices at their present distance. gA and gB are how much of each correction
	/// each end takes, e.g. 0 and 1 moves only B, 1 and 0.5 moves A twice as far as B; a locked end
	/// takes none.
	/// </summary>
	public void AddStickConstraint(int iA, int iB, float gA, float gB)
	{
		Stick stick;
		stick.iA = iA;
		stick.iB = iB;
		stick.gA = gA;
		stick.gB = gB;
		stick.dist = (m_aryPos[iB] - m_aryPos[iA]).magnitude;
		m_aryStick.Add(stick);
	}

	/// <summary>
	/// Keeps B within radMax of straight below A, at the same distance from A; only B moves.
	/// </summary>
	public void AddConeConstraint(int iA, int iB, float radMax)
	{
		Cone cone;
		cone.iA = iA;
		cone.iB = iB;
		cone.radMax = radMax;
		m_aryCone.Add(cone);
	}

	/// <summary>
	/// Changes the vertex's velocity by dV, by moving its previous position back.
	/// </summary>
	public void AddImpulse(int iPos, Vector3 dV)
	{
		if (!m_aryFLocked[iPos])
		{
			m_aryPosPrev[iPos] -= dV * m_dt;
		}
	}

	public Vector3 PosVertex(int iPos)
	{
		return m_aryPos[iPos];
	}

	/// <summary>
	/// Runs as many fixed steps as fit in the time so far; the remainder carries to the next call.
	/// </summary>
	public void OnUpdate(float dt)
	{
		m_dtAccum += dt;
		while (m_dtAccum >= m_dt)
		{
			m_dtAccum -= m_dt;
			Step();
		}
	}

	public void DrawGizmo()
	{
		for (int i = 0; i < m_aryStick.Count; i++)
		{
			Gizmos.DrawLine(m_aryPos[m_aryStick[i].iA], m_aryPos[m_aryStick[i].iB]);
		}
	}

	void Step()
	{
		Vector3 dPosGravity = s_dVGravity * (m_dt * m_dt);
		for (int i = 0; i < m_aryPos.Count; i++)
		{
			if (m_aryFLocked[i])
			{
				continue;
			}
			Vector3 pos = m_aryPos[i];
			m_aryPos[i] = pos + (pos - m_aryPosPrev[i]) * VELOCITY_KEPT + dPosGravity;
			m_aryPosPrev[i] = pos;
		}

		for (int iIteration = 0; iIteration < m_cIteration; iIteration++)
		{
			for (int i = 0; i < m_aryStick.Count; i++)
			{
				SolveStick(m_aryStick[i]);
			}
			for (int i = 0; i < m_aryCone.Count; i++)
			{
				SolveCone(m_aryCone[i]);
			}
		}
	}

	void SolveStick(Stick stick)
	{
		float gA = m_aryFLocked[stick.iA] ? 0f : stick.gA;
		float gB = m_aryFLocked[stick.iB] ? 0f : stick.gB;
		Vector3 d = m_aryPos[stick.iB] - m_aryPos[stick.iA];
		float dist = d.magnitude;
		if (gA + gB <= 0f || dist < 1e-6f)
		{
			return;
		}
		// The share of the stretch each end takes back, so the distance is exact afterwards.
		Vector3 dPos = d * ((dist - stick.dist) / (dist * (gA + gB)));
		m_aryPos[stick.iA] += dPos * gA;
		m_aryPos[stick.iB] -= dPos * gB;
	}

	void SolveCone(Cone cone)
	{
		if (m_aryFLocked[cone.iB])
		{
			return;
		}
		Vector3 posA = m_aryPos[cone.iA];
		Vector3 d = m_aryPos[cone.iB] - posA;
		float dist = d.magnitude;
		if (dist < 1e-6f)
		{
			return;
		}
		float cos = Vector3.Dot(d, Vector3.down) / dist;
		if (cos >= Mathf.Cos(cone.radMax))
		{
			return;
		}
		// Turns d toward straight down, in the plane of d and down, until it lies on the cone.
		Vector3 side = d - Vector3.down * (cos * dist);
		side = (side.sqrMagnitude > 1e-12f) ? side.normalized : Vector3.forward;
		m_aryPos[cone.iB] = posA + (Vector3.down * Mathf.Cos(cone.radMax) + side * Mathf.Sin(cone.radMax)) * dist;
	}

	struct Stick
	{
		public int iA;
		public int iB;
		public float gA;
		public float gB;
		public float dist;
	}

	struct Cone
	{
		public int iA;
		public int iB;
		public float radMax;
	}

	float m_dt;
	int m_cIteration;
	float m_dtAccum;
	List<Vector3> m_aryPos = new List<Vector3>();
	List<Vector3> m_aryPosPrev = new List<Vector3>();
	List<bool> m_aryFLocked = new List<bool>();
	List<Stick> m_aryStick = new List<Stick>();
	List<Cone> m_aryCone = new List<Cone>();
}
