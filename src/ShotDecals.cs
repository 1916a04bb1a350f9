/*
 * Places a decal prefab at each hit reported by a Shootable, either the one on this object or
 * every one in its children. Each decal is parented to this object, and the reference renderer and
 * order offset are handed to the decal's SelfDepthSorter.
 */
using System;
using UnityEngine;

public class ShotDecals : MonoBehaviour
{
	private void Awake()
	{
		// With selfOnly and no Shootable on this object, nothing is subscribed.
		if (this.selfOnly)
		{
			Shootable shootable = base.GetComponent<Shootable>();
			if (shootable != null)
			{
				shootable.onShoot += this.OnShoot;
				return;
			}
		}
		else
		{
			Shootable[] aryShootable = base.GetComponentsInChildren<Shootable>();
			foreach (Shootable shootable in aryShootable)
			{
				shootable.onShoot += this.OnShoot;
			}
		}
	}

	private void OnShoot(Vector3 posWorld)
	{
		if (this.decalPrefab == null)
		{
			return;
		}
		GameObject gobjDecal = UnityEngine.Object.Instantiate<GameObject>(this.decalPrefab);
		Transform xfmDecal = gobjDecal.transform;
		// The decal is parented first and then placed, so its position is in world space while its
		// rotation matches this object.
		xfmDecal.SetParent(base.transform, true);
		xfmDecal.position = posWorld;
		xfmDecal.localRotation = Quaternion.identity;
		if (this.referenceRenderer != null)
		{
			SelfDepthSorter sorter = gobjDecal.GetComponentInChildren<SelfDepthSorter>();
			if (sorter != null)
			{
				sorter.parent = this.referenceRenderer;
				sorter.orderOffset = this.renderOrderOffset;
			}
		}
	}

	public GameObject decalPrefab;

	public Renderer referenceRenderer;

	public bool selfOnly;

	public int renderOrderOffset = 1;
}
