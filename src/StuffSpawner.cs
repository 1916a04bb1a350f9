/*
 * Scatters random prefabs along each child RowOfStuff, advancing a random distance from
 * distanceStep between items. Distance carries across rows, so overshoot past one row's end
 * becomes the start offset on the next.
 */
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
		RowOfStuff[] aryRow = base.GetComponentsInChildren<RowOfStuff>();
		// The first item sits half a step in.
		float dist = UnityEngine.Random.Range(this.distanceStep.x, this.distanceStep.y) * 0.5f;
		foreach (RowOfStuff rowOfStuff in aryRow)
		{
			float length = rowOfStuff.length;
			while (dist < length)
			{
				Vector3 pos;
				Vector3 tan;
				rowOfStuff.PosAndTangentFromU(dist / length, out pos, out tan);
				dist += UnityEngine.Random.Range(this.distanceStep.x, this.distanceStep.y);
				GameObject gobjPrefab = this.stuff[UnityEngine.Random.Range(0, this.stuff.Length)];
				GameObject gobjNew = UnityEngine.Object.Instantiate<GameObject>(gobjPrefab);
				gobjNew.transform.SetParent(base.transform, true);
				gobjNew.transform.position = pos;
				Quaternion rot = Quaternion.AngleAxis(57.29578f * Mathf.Atan2(tan.y, tan.x), Vector3.forward);
				gobjNew.transform.rotation = rot;
				// This assignment overrides the world rotation above, so the tangent angle is
				// applied relative to the spawner.
				gobjNew.transform.localRotation = rot;
			}
			dist -= length;
		}
	}
}
