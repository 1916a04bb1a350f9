using System;
using System.Collections.Generic;
using UnityEngine;

public class ShootingGalleryTargetRail : MonoBehaviour
{
	private void Start()
	{
		this.m_cTargetNextSpecialTarget = this.specialTargetFirstDelay;
		this.m_iTargetSpecialTargetSequence = 0;
		// Quarter-circle arc length at each end, over which targets turn onto or off the rail.
		float num = this.endRadius * 3.1415927f * 0.5f;
		// Targets start within one spacing of the left arc's far end, a random phase so rows
		// differ each run, filling to the right arc's end.
		for (float num2 = UnityEngine.Random.Range(0f, this.targetSpacing) - num; num2 < this.length + num; num2 += this.targetSpacing)
		{
			this.PlaceTarget(num2);
		}
		// List is kept so its last entry is the target nearest the spawn end, which Update checks
		// to space the next one.
		if (this.targetSpeed >= 0f)
		{
			this.m_aryTarget.Reverse();
		}
	}

	private void Update()
	{
		float num = ClockState.Dt(ClockState.Clock.World);
		if (num <= 0f)
		{
			return;
		}
		float num2 = this.targetSpeed * num;
		float num3 = this.endRadius * 3.1415927f * 0.5f;
		// Reverse loop so RemoveAt doesn't skip entries.
		for (int i = this.m_aryTarget.Count - 1; i >= 0; i--)
		{
			ShootingGalleryTargetRail.TargetInfo targetInfo = this.m_aryTarget[i];
			float s = targetInfo.s;
			float num4 = s + num2;
			if (num4 < -num3 || num4 > this.length + num3)
			{
				this.m_aryTarget.RemoveAt(i);
				UnityEngine.Object.Destroy(targetInfo.xfm.gameObject);
			}
			else
			{
				targetInfo.s = num4;
				this.m_aryTarget[i] = targetInfo;
				this.UpdatePosition(targetInfo);
			}
		}
		if (this.targetSpeed < 0f)
		{
			if (this.m_aryTarget.Count == 0)
			{
				this.PlaceTarget(this.length + num3);
			}
			else
			{
				ShootingGalleryTargetRail.TargetInfo targetInfo2 = this.m_aryTarget[this.m_aryTarget.Count - 1];
				float s = targetInfo2.s;
				// Spawns only once the newest target has moved a full spacing off the spawn point.
				if (s <= this.length + num3 - this.targetSpacing)
				{
					this.PlaceTarget(s + this.targetSpacing);
				}
			}
		}
		else if (this.m_aryTarget.Count == 0)
		{
			this.PlaceTarget(-num3);
		}
		else
		{
			float s = this.m_aryTarget[this.m_aryTarget.Count - 1].s;
			if (s >= this.targetSpacing - num3)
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
		// After the counter runs out, the special sequence is placed one per spawn; when it ends
		// the counter resets to specialTargetInterval normal targets.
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
		// A normal target is picked at random whenever no special one was chosen, including right
		// after the sequence wraps.
		if (target.prefab == null)
		{
			this.m_cTargetNextSpecialTarget--;
			target = this.targets[UnityEngine.Random.Range(0, this.targets.Length)];
		}
		NamedShootable namedShootable = UnityEngine.Object.Instantiate<NamedShootable>(target.prefab);
		namedShootable.id = target.hitId;
		namedShootable.onHit += new Action<string>(this.OnHitTarget);
		ShootingGalleryTargetRail.TargetInfo targetInfo;
		targetInfo.xfm = namedShootable.transform;
		targetInfo.s = s;
		targetInfo.xfm.SetParent(base.transform, false);
		this.m_aryTarget.Add(targetInfo);
		this.UpdatePosition(targetInfo);
	}

	private void UpdatePosition(ShootingGalleryTargetRail.TargetInfo ti)
	{
		// s below zero is on the left arc, above length on the right; angle in radians is arc
		// distance over radius, so the target tilts as it rounds the end.
		if (ti.s < 0f)
		{
			float num = -ti.s / this.endRadius;
			Vector3 localEulerAngles = ti.xfm.localEulerAngles;
			localEulerAngles.z = num * 180f / 3.1415927f;
			ti.xfm.localEulerAngles = localEulerAngles;
			Vector3 a = base.transform.position - base.transform.right * this.length * 0.5f - base.transform.up * this.endRadius;
			a.x -= Mathf.Sin(num) * this.endRadius;
			a.y += Mathf.Cos(num) * this.endRadius;
			Vector3 position = ti.xfm.position;
			a.z = position.z;
			ti.xfm.position = a;
			return;
		}
		if (ti.s < this.length)
		{
			Vector3 position2 = base.transform.position + base.transform.right * (ti.s - this.length * 0.5f);
			ti.xfm.position = position2;
			return;
		}
		float num2 = (ti.s - this.length) / this.endRadius;
		Vector3 localEulerAngles2 = ti.xfm.localEulerAngles;
		localEulerAngles2.z = -num2 * 180f / 3.1415927f;
		ti.xfm.localEulerAngles = localEulerAngles2;
		Vector3 a2 = base.transform.position + base.transform.right * this.length * 0.5f - base.transform.up * this.endRadius;
		a2.x += Mathf.Sin(num2) * this.endRadius;
		a2.y += Mathf.Cos(num2) * this.endRadius;
		a2.z = ti.xfm.position.z;
		ti.xfm.position = a2;
	}

	private void OnHitTarget(string strId)
	{
		if (this.onHitTarget != null)
		{
			this.onHitTarget(strId);
		}
	}

	/// <summary>
	/// Has no effect while a special sequence is already running (counter at or below zero).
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

	private List<ShootingGalleryTargetRail.TargetInfo> m_aryTarget = new List<ShootingGalleryTargetRail.TargetInfo>();
	/// <summary>
	/// -1 until Start loads specialTargetFirstDelay.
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
