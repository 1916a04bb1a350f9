/*
 * Lets a tree of hanging signs swing together under one Verlet simulation owned by the topmost
 * sign. In Awake each child registers with a SignSwing parent. In Start the root adds a locked
 * pivot vertex, then walks the tree adding a vertex per sign with stick and optional cone
 * constraints. Each frame only the root steps the simulation and turns every sign to face along
 * its segment. A shot adds an impulse at the sign's vertex, passes a weakened share to its parent,
 * and announces the sign's uiName.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SignSwing : MonoBehaviour
{
	private void Awake()
	{
		Transform parent = base.transform.parent;
		if (parent != null)
		{
			this.m_ssParent = parent.GetComponent<SignSwing>();
			if (this.m_ssParent != null)
			{
				this.m_ssParent.AddChild(this);
			}
		}
		// The random start angle only changes the x rotation, and the default range of (0, 0)
		// leaves it at 0.
		this.m_eulBase = base.transform.localEulerAngles;
		Vector3 eulBase = this.m_eulBase;
		eulBase.x = UnityEngine.Random.Range(this.randomStartRange.x, this.randomStartRange.y);
		base.transform.localEulerAngles = eulBase;
		Shootable shootable = base.GetComponent<Shootable>();
		if (shootable)
		{
			shootable.onShoot += this.OnShoot;
		}
	}

	private void Start()
	{
		// Only a sign without a SignSwing parent builds the simulation. Because every Awake runs
		// before any Start, all children have already registered by this point.
		if (this.m_ssParent == null)
		{
			Vector3 eulerAngles = base.transform.eulerAngles;
			eulerAngles.x = this.initialRotationAngle;
			base.transform.eulerAngles = eulerAngles;
			this.m_verlet = new Verlet(0.016666668f, 15);
			this.m_mpSsIpos = new Dictionary<SignSwing, int>();
			this.m_mpSsIposParent = new Dictionary<SignSwing, int>();
			int iPos = this.m_verlet.AddVertex(base.transform.position);
			this.m_verlet.AddLockConstraint(iPos);
			this.MakeChain(this, iPos, 0f, Mathf.Min(1f, 1f));
		}
	}

	/// <summary>
	/// m_mpSsIpos maps each sign to the vertex that drives it: for a leaf, a new vertex armLength
	/// below its pivot, and otherwise the first child's pivot vertex. m_mpSsIposParent maps each
	/// sign to the vertex it hangs from.
	/// </summary>
	private void MakeChain(SignSwing ssCur, int iPosPrev, float gPrev, float gCur)
	{
		ssCur.m_ssRoot = this;
		this.m_mpSsIposParent.Add(ssCur, iPosPrev);
		if (ssCur.m_arySsChild == null)
		{
			Vector3 position = ssCur.transform.position + ssCur.transform.TransformDirection(Vector3.down) * ssCur.armLength;
			int iPos = this.m_verlet.AddVertex(position);
			this.m_verlet.AddStickConstraint(iPosPrev, iPos, gPrev, gCur);
			if (ssCur.constrainAngle)
			{
				this.m_verlet.AddConeConstraint(iPosPrev, iPos, this.maxAngle * Mathf.Deg2Rad);
			}
			this.m_mpSsIpos.Add(ssCur, iPos);
		}
		else
		{
			bool fFirst = true;
			foreach (SignSwing ssChild in ssCur.m_arySsChild)
			{
				int iPosChild = this.m_verlet.AddVertex(ssChild.transform.position);
				this.m_verlet.AddStickConstraint(iPosPrev, iPosChild, gPrev, gCur);
				if (fFirst)
				{
					fFirst = false;
					this.m_mpSsIpos.Add(ssCur, iPosChild);
				}
				this.MakeChain(ssChild, iPosChild, gCur, 0.5f);
			}
		}
	}

	protected void AddChild(SignSwing ss)
	{
		if (this.m_arySsChild == null)
		{
			this.m_arySsChild = new List<SignSwing>();
		}
		this.m_arySsChild.Add(ss);
	}

	protected void AddForce(Vector3 dV)
	{
		// m_ssRoot is set only by MakeChain, so before the root's Start a force only accumulates
		// here.
		this.m_dVAccum += dV;
		if (this.m_ssRoot != null)
		{
			int iPos = this.m_ssRoot.m_mpSsIpos[this];
			this.m_ssRoot.m_verlet.AddImpulse(iPos, dV);
		}
	}

	private void Update()
	{
		// Non-root signs do nothing here, because only the root holds m_verlet and steps the whole
		// tree.
		if (this.m_ssParent != null && this.m_ssParent.gameObject.activeSelf)
		{
			return;
		}
		float dT = ClockState.Dt(ClockState.Clock.World);
		if (dT == 0f)
		{
			return;
		}
		if (this.m_verlet != null)
		{
			this.m_verlet.OnUpdate(dT);
			this.UpdateLookAt(this);
		}
	}

	private void UpdateLookAt(SignSwing ss)
	{
		int i = this.m_mpSsIpos[ss];
		int iVert = this.m_mpSsIposParent[ss];
		Vector3 pos = this.m_verlet.PosVertex(i);
		Vector3 posParent = this.m_verlet.PosVertex(iVert);
		Vector3 forward;
		forward.x = 0f;
		// Rotates the parent-to-vertex segment by 90 degrees in the y-z plane. A sign hanging
		// straight down faces +z. The up vector flips when forward points toward -z so the sign
		// does not roll over.
		forward.y = pos.z - posParent.z;
		forward.z = posParent.y - pos.y;
		Vector3 upwards = (forward.z < 0f) ? (-Vector3.up) : Vector3.up;
		ss.transform.LookAt(ss.transform.position + forward, upwards);
		if (ss.m_arySsChild != null)
		{
			foreach (SignSwing ssChild in ss.m_arySsChild)
			{
				this.UpdateLookAt(ssChild);
			}
		}
	}

	private void OnShoot(Vector3 posHit)
	{
		this.OnShootInternal(posHit, 1f);
		if (SignSwing.onHit != null)
		{
			SignSwing.onHit(this.uiName);
		}
	}

	private void OnShootInternal(Vector3 posHit, float uMax)
	{
		Vector3 dPos = posHit - base.transform.position;
		dPos.x = 0f;
		float dist = dPos.magnitude;
		// The y-z distance from the pivot is measured in half-arm units. For example, with
		// armLength 2 a hit 0.5 from the pivot gives uDist 0.5, so half the impulse, and the
		// parent receives a scale of 0.5.
		float uDist = dist / (0.5f * this.armLength);
		this.AddForce(Vector3.forward * this.shotImpulse * uDist * uMax);
		// A hit close to the pivot also pushes the parent, the less the farther out it hit.
		if (this.m_ssParent != null && uDist < 1f)
		{
			uDist = 1f - uDist;
			this.m_ssParent.OnShootInternal(posHit, uDist);
		}
	}

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.blue;
		this.DrawGizmo();
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.green;
		this.DrawGizmo();
	}

	private void DrawGizmo()
	{
		// The root draws the whole simulation. A sign not yet placed in a chain draws its arm as a
		// line.
		if (this.m_verlet != null && this.m_verlet.cVertex > 0)
		{
			this.m_verlet.DrawGizmo();
		}
		else if (this.m_ssRoot == null)
		{
			Gizmos.DrawLine(base.transform.position, base.transform.position - base.transform.up * this.armLength);
		}
	}

	public bool constrainAngle;
	[Range(-180f, 180f)]
	public float initialRotationAngle;
	public string uiName;
	/// <summary>
	/// Raised with uiName on every shot that lands on any sign.
	/// </summary>
	public static Action<string> onHit;

	public float armLength = 1f;
	[Range(0f, 180f)]
	public float maxAngle = 45f;
	public Vector2 randomStartRange = new Vector2(0f, 0f);
	public float shotImpulse = 1f;

	private Vector3 m_dVAccum = Vector3.zero;
	private SignSwing m_ssParent;
	private List<SignSwing> m_arySsChild;
	/// <summary>
	/// The sign that owns the simulation, set on every member of the tree, the root included.
	/// </summary>
	private SignSwing m_ssRoot;
	private Verlet m_verlet;
	private Dictionary<SignSwing, int> m_mpSsIpos;
	private Dictionary<SignSwing, int> m_mpSsIposParent;
	private Vector3 m_eulBase = Vector3.zero;
}
