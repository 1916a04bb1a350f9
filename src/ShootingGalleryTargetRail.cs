/*
 * Moves a stream of target prefabs along a path made of a straight rail, centred on this transform
 * and `length` long, with a quarter-circle arc of radius endRadius at each end. Each target is
 * tracked by its distance s along the path. Values from 0 to length are on the rail, negative
 * values are on the left arc, and values above length are on the right arc. Every world-clock tick
 * moves each target by targetSpeed, destroys those that pass the end of an arc, and spawns a new
 * one targetSpacing behind the last when there is room. Spawns are random picks from `targets`,
 * except that after a countdown the specialTargetSequence is placed in order. Hits on any target
 * are relayed through onHitTarget with the target's id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ShootingGalleryTargetRail : MonoBehaviour
{
	private void Start()
	{
		// The special countdown starts from specialTargetFirstDelay.
		this.m_cTargetNextSpecialTarget = this.specialTargetFirstDelay;
		this.m_iTargetSpecialTargetSequence = 0;
		// Arc length of a quarter circle. Targets live in s from -sArc to length + sArc.
		float sArc = this.endRadius * Mathf.PI * 0.5f;
		// The random start offset keeps the initial layout from being the same on every load.
		for (float s = UnityEngine.Random.Range(0f, this.targetSpacing) - sArc; s < this.length + sArc; s += this.targetSpacing)
		{
			this.PlaceTarget(s);
		}
		// With forward motion the list is reversed, so its last element is the lowest s, the one
		// nearest the entry end. Update reads that element to decide when to spawn.
		if (this.targetSpeed >= 0f)
		{
			this.m_aryTarget.Reverse();
		}
	}

	private void Update()
	{
		float dT = ClockState.Dt(ClockState.Clock.World);
		if (dT <= 0f)
		{
			return;
		}
		float dS = this.targetSpeed * dT;
		float sArc = this.endRadius * Mathf.PI * 0.5f;
		// Iterates backwards so RemoveAt does not skip entries. TargetInfo is a struct, so the
		// moved copy must be written back.
		for (int i = this.m_aryTarget.Count - 1; i >= 0; i--)
		{
			ShootingGalleryTargetRail.TargetInfo targetInfo = this.m_aryTarget[i];
			float sNew = targetInfo.s + dS;
			if (sNew < -sArc || sNew > this.length + sArc)
			{
				this.m_aryTarget.RemoveAt(i);
				UnityEngine.Object.Destroy(targetInfo.xfm.gameObject);
			}
			else
			{
				targetInfo.s = sNew;
				this.m_aryTarget[i] = targetInfo;
				this.UpdatePosition(targetInfo);
			}
		}
		if (this.targetSpeed < 0f)
		{
			if (this.m_aryTarget.Count == 0)
			{
				this.PlaceTarget(this.length + sArc);
			}
			else
			{
				float s = this.m_aryTarget[this.m_aryTarget.Count - 1].s;
				// For example, with length 100 and endRadius 10, sArc is about 15.7. With spacing
				// 200, a new target is placed once the newest has room below about -84.3.
				if (s <= this.length + sArc - this.targetSpacing)
				{
					this.PlaceTarget(s + this.targetSpacing);
				}
			}
		}
		else if (this.m_aryTarget.Count == 0)
		{
			this.PlaceTarget(-sArc);
		}
		else
		{
			float s = this.m_aryTarget[this.m_aryTarget.Count - 1].s;
			// For example, with sArc about 15.7 and spacing 200, the newest target at s 184.3 or
			// more makes room for one at s - 200, which is at least -15.7.
			if (s >= this.targetSpacing - sArc)
			{
				this.PlaceTarget(s - this.targetSpacing);
			}
		}
	}

	private void PlaceTarget(float s)
	{
		ShootingGalleryTargetRail.Target target;
		target.prefab = null;
		target.hitId = null;
		// At zero or below, the next targets come from the special sequence in order. When it is
		// exhausted, the index and countdown reset and this placement falls through to a regular
		// one.
		if (this.m_cTargetNextSpecialTarget <= 0)
		{
			if (this.specialTargetSequence != null && this.m_iTargetSpecialTargetSequence < this.specialTargetSequence.Length)
			{
				target = this.specialTargetSequence[this.m_iTargetSpecialTargetSequence];
				this.m_iTargetSpecialTargetSequence++;
			}
			else
			{
				this.m_iTargetSpecialTargetSequence = 0;
				this.m_cTargetNextSpecialTarget = this.specialTargetInterval;
			}
		}
		// Regular targets count the countdown down. For example, with delay 2, a one-entry
		// sequence and interval 5, the order is regular, regular, special, then five regular
		// before the next special.
		if (target.prefab == null)
		{
			this.m_cTargetNextSpecialTarget--;
			target = this.targets[UnityEngine.Random.Range(0, this.targets.Length)];
		}
		NamedShootable namedShootable = UnityEngine.Object.Instantiate<NamedShootable>(target.prefab);
		namedShootable.id = target.hitId;
		namedShootable.onHit += this.OnHitTarget;
		ShootingGalleryTargetRail.TargetInfo targetInfo;
		targetInfo.xfm = namedShootable.transform;
		targetInfo.s = s;
		targetInfo.xfm.SetParent(base.transform, false);
		this.m_aryTarget.Add(targetInfo);
		this.UpdatePosition(targetInfo);
	}

	private void UpdatePosition(ShootingGalleryTargetRail.TargetInfo ti)
	{
		// Left arc: the angle grows with -s. The position starts at the top of a circle whose
		// centre sits endRadius below the rail's left end, so s = 0 meets the rail. The current z
		// is kept.
		if (ti.s < 0f)
		{
			float radLeft = -ti.s / this.endRadius;
			Vector3 eulLeft = ti.xfm.localEulerAngles;
			eulLeft.z = radLeft * 180f / Mathf.PI;
			ti.xfm.localEulerAngles = eulLeft;
			Vector3 posLeft = base.transform.position - base.transform.right * this.length * 0.5f - base.transform.up * this.endRadius;
			posLeft.x -= Mathf.Sin(radLeft) * this.endRadius;
			posLeft.y += Mathf.Cos(radLeft) * this.endRadius;
			posLeft.z = ti.xfm.position.z;
			ti.xfm.position = posLeft;
			return;
		}
		if (ti.s < this.length)
		{
			Vector3 posRail = base.transform.position + base.transform.right * (ti.s - this.length * 0.5f);
			ti.xfm.position = posRail;
			return;
		}
		// Right arc: mirrors the left arc, with the opposite tilt and the angle growing with s -
		// length.
		float radRight = (ti.s - this.length) / this.endRadius;
		Vector3 eulRight = ti.xfm.localEulerAngles;
		eulRight.z = -radRight * 180f / Mathf.PI;
		ti.xfm.localEulerAngles = eulRight;
		Vector3 posRight = base.transform.position + base.transform.right * this.length * 0.5f - base.transform.up * this.endRadius;
		posRight.x += Mathf.Sin(radRight) * this.endRadius;
		posRight.y += Mathf.Cos(radRight) * this.endRadius;
		posRight.z = ti.xfm.position.z;
		ti.xfm.position = posRight;
	}

	private void OnHitTarget(string strId)
	{
		if (this.onHitTarget != null)
		{
			this.onHitTarget(strId);
		}
	}

	/// <summary>
	/// Has an effect only during the regular countdown; it makes the next placement start the
	/// special sequence from its first entry.
	/// </summary>
	public void ForceSpecialTargetNext()
	{
		if (this.m_cTargetNextSpecialTarget > 0)
		{
			this.m_cTargetNextSpecialTarget = 0;
			this.m_iTargetSpecialTargetSequence = 0;
		}
	}

	public ShootingGalleryTargetRail.Target[] targets;
	public ShootingGalleryTargetRail.Target[] specialTargetSequence;
	public int specialTargetFirstDelay;
	public Action<string> onHitTarget;

	public float length = 100f;
	public float targetSpacing = 200f;
	public float targetSpeed = 50f;
	public float endRadius = 10f;
	public int specialTargetInterval = 5;

	/// <summary>
	/// Live targets ordered by spawn, so the last is always the newest.
	/// </summary>
	private List<ShootingGalleryTargetRail.TargetInfo> m_aryTarget = new List<ShootingGalleryTargetRail.TargetInfo>();
	/// <summary>
	/// Count of regular targets still to place before the special sequence starts; zero or below
	/// means the sequence is running.
	/// </summary>
	private int m_cTargetNextSpecialTarget = -1;
	private int m_iTargetSpecialTargetSequence;

	[Serializable]
	public struct Target
	{
		public NamedShootable prefab;

		public string hitId;
	}

	private struct TargetInfo
	{
		public Transform xfm;

		public float s;
	}
}
