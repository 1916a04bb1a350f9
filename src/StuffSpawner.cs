using System;
using UnityEngine;

public class StuffSpawner : MonoBehaviour
{
	public GameObject[] stuff;

	public Vector2 distanceStep = Vector3.up;

	private void Start()
	{
		if (this.stuff == null || this.stuff.Length == 0)
		{
			return;
		}
		RowOfStuff[] componentsInChildren = base.GetComponentsInChildren<RowOfStuff>();
		// Starts half a step in so the first item is not on the row's start point.
		float num = UnityEngine.Random.Range(this.distanceStep.x, this.distanceStep.y) * 0.5f;
		foreach (RowOfStuff rowOfStuff in componentsInChildren)
		{
			float length = rowOfStuff.length;
			while (num < length)
			{
				Vector3 position;
				Vector3 vector;
				rowOfStuff.PosAndTangentFromU(num / length, out position, out vector);
				num += UnityEngine.Random.Range(this.distanceStep.x, this.distanceStep.y);
				GameObject gameObject = this.stuff[UnityEngine.Random.Range(0, this.stuff.Length)];
				GameObject gameObject2 = UnityEngine.Object.Instantiate<GameObject>(gameObject);
				gameObject2.transform.SetParent(base.transform, true);
				gameObject2.transform.position = position;
				Quaternion quaternion = Quaternion.AngleAxis(57.29578f * Mathf.Atan2(vector.y, vector.x), Vector3.forward);
				gameObject2.transform.rotation = quaternion;
				// Local rotation is set last, so the tangent angle is applied relative to this
				// spawner.
				gameObject2.transform.localRotation = quaternion;
			}
			// Carries the overshoot into the next row so spacing continues across row boundaries.
			num -= length;
		}
	}
}
