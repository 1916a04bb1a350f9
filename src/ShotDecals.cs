using System;
using UnityEngine;

public class ShotDecals : MonoBehaviour
{
	private void Awake()
	{
		// With selfOnly and no Shootable here, nothing is subscribed; otherwise every child
		// Shootable, including this object's, is.
		if (this.selfOnly)
		{
			Shootable component = base.GetComponent<Shootable>();
			if (component != null)
			{
				component.onShoot += new Action<Vector3>(this.OnShoot);
				return;
			}
		}
		else
		{
			Shootable[] componentsInChildren = base.GetComponentsInChildren<Shootable>();
			foreach (Shootable shootable in componentsInChildren)
			{
				shootable.onShoot += new Action<Vector3>(this.OnShoot);
			}
		}
	}

	private void OnShoot(Vector3 posWorld)
	{
		if (this.decalPrefab == null)
		{
			return;
		}
		GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.decalPrefab);
		Transform transform = base.transform;
		Transform transform2 = gameObject.transform;
		// Parented to this object so marks move with it; world position is then set to the exact
		// hit point.
		transform2.SetParent(transform, true);
		transform2.position = posWorld;
		transform2.localRotation = Quaternion.identity;
		if (this.referenceRenderer != null)
		{
			// Sorting only changes when both a reference renderer is set and the decal has a
			// SelfDepthSorter.
			SelfDepthSorter componentInChildren = gameObject.GetComponentInChildren<SelfDepthSorter>();
			if (componentInChildren != null)
			{
				componentInChildren.parent = this.referenceRenderer;
				componentInChildren.orderOffset = this.renderOrderOffset;
			}
		}
	}

	public GameObject decalPrefab;

	public Renderer referenceRenderer;

	public bool selfOnly;

	public int renderOrderOffset = 1;
}
