/*
 * Keeps up to maxAtOneTime tumbleweeds alive, spawning each at the left of an x range once
 * frequency seconds pass after the last spawn or removal. The range comes from fixedXRange, from
 * Waa.instance geometry padded by two weed radii, or defaults to 0..1024. Finished weeds are
 * destroyed and restart the timer, and nothing happens while the world clock's dt is not positive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TumbleweedSpawner : MonoBehaviour
{
	public float frequency = 1f;

	public int maxAtOneTime = 1;

	public bool useFixedXRange;

	public Vector2 fixedXRange = Vector2.up;

	public Vector2 zRange = Vector2.zero;

	public Tumbleweed weedPrefab;

	private List<Tumbleweed> m_aryWeed = new List<Tumbleweed>();

	private double m_tNextSpawn;

	private Vector2 m_xRange;

	private void Start()
	{
		if (this.weedPrefab == null)
		{
			// Without a prefab, the spawner disables itself.
			base.gameObject.SetActive(false);
			return;
		}
		this.PushNextSpawn();
		if (this.useFixedXRange)
		{
			this.m_xRange.x = this.fixedXRange.x;
			this.m_xRange.y = this.fixedXRange.y;
		}
		else if (Waa.instance != null)
		{
			this.m_xRange.x = Waa.instance.leftGeom - this.weedPrefab.radius * 2f;
			this.m_xRange.y = Waa.instance.rightGeom + this.weedPrefab.radius * 2f;
		}
		else
		{
			this.m_xRange.x = 0f;
			this.m_xRange.y = 1024f;
		}
	}

	private void PushNextSpawn()
	{
		this.m_tNextSpawn = ClockState.T(ClockState.Clock.World) + this.frequency;
	}

	private void Update()
	{
		if (ClockState.Dt(ClockState.Clock.World) <= 0f)
		{
			return;
		}
		// Iterates backward so RemoveAt does not skip entries.
		for (int i = this.m_aryWeed.Count - 1; i >= 0; i--)
		{
			Tumbleweed tumbleweed = this.m_aryWeed[i];
			if (tumbleweed.isDone)
			{
				this.m_aryWeed.RemoveAt(i);
				UnityEngine.Object.Destroy(tumbleweed.gameObject);
				this.PushNextSpawn();
			}
		}
		if (this.m_aryWeed.Count < this.maxAtOneTime && ClockState.T(ClockState.Clock.World) >= this.m_tNextSpawn)
		{
			Tumbleweed weedNew = UnityEngine.Object.Instantiate<Tumbleweed>(this.weedPrefab);
			weedNew.transform.SetParent(base.transform, false);
			// Starts at the range's left edge and the spawner's height, with z randomized within
			// zRange.
			weedNew.transform.position = new Vector3(this.m_xRange.x, base.transform.position.y, base.transform.position.z + UnityEngine.Random.Range(this.zRange.x, this.zRange.y));
			weedNew.xRange = this.m_xRange;
			this.m_aryWeed.Add(weedNew);
			this.PushNextSpawn();
		}
	}

	private void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.green;
		// Outside play mode, m_xRange is unset, so the gizmo shows the 0..1024 default.
		Vector2 xRange = (!Application.isPlaying) ? new Vector2(0f, 1024f) : this.m_xRange;
		Vector3 pos0 = new Vector3(xRange.x, 0f, base.transform.position.z + this.zRange.x);
		Vector3 pos1 = new Vector3(xRange.y, 0f, base.transform.position.z + this.zRange.y);
		Gizmos.DrawWireCube((pos0 + pos1) * 0.5f, pos1 - pos0);
	}
}
