/*
 * Evaluates a quadratic Bézier curve through local control points pos0, pos1 and pos2 at a
 * parameter u from 0 to 1. It returns world positions and finite-difference tangents, and draws
 * the curve as editor gizmos.
 */
using UnityEngine;

public class RowOfStuff : MonoBehaviour
{
	const float TANGENT_DU = 0.01f;

	public Vector3 pos0;
	public Vector3 pos1;
	public Vector3 pos2;

	public float length
	{
		get
		{
			// This is the control polygon length, which is never shorter than the curve's arc
			// length.
			return (pos1 - pos0).magnitude + (pos2 - pos1).magnitude;
		}
	}

	public Vector3 PosFromU(float u)
	{
		return transform.TransformPoint(PosLocalFromU(u));
	}

	public Vector3 PosLocalFromU(float u)
	{
		// Nested lerps are de Casteljau evaluation; u = 0.5 gives 0.25·pos0 + 0.5·pos1 +
		// 0.25·pos2.
		return Vector3.Lerp(Vector3.Lerp(pos0, pos1, u), Vector3.Lerp(pos1, pos2, u), u); 
	}

	public Vector3 TangentFromU(float u)
	{
		Vector3 posU = PosLocalFromU(u);
		// Uses a forward difference of 0.01. Above u = 0.99 it switches to a backward difference,
		// so sampling never goes past 1 while the direction still points forward.
		float uplus = u + TANGENT_DU;
		Vector3 posTan;
		if (uplus > 1.0f)
		{
			uplus = u - TANGENT_DU;
			posTan = posU - PosLocalFromU(uplus);
		}
		else
			posTan = PosLocalFromU(uplus) - posU;
		return transform.TransformDirection(posTan.normalized);
	}

	public void PosAndTangentFromU(float u, out Vector3 pos, out Vector3 tan)
	{
		pos = PosFromU(u);
		float uplus = u + TANGENT_DU;
		Vector3 posTan;
		if (uplus > 1.0f)
		{
			uplus = u - TANGENT_DU;
			posTan = pos - PosFromU(uplus);
		}
		else
			posTan = PosFromU(uplus) - pos;
		tan = posTan.normalized;
	}

	void OnDrawGizmos()
	{
		DrawGizmo(Color.grey, Color.grey * 0.5f);
	}

	void OnDrawGizmosSelected()
	{
		DrawGizmo(Color.blue, Color.green);
	}
	
	void DrawGizmo(Color colBase, Color colAnchor)
	{
		Transform t = transform;

		Gizmos.color = colAnchor;
		Vector3 pos = t.TransformPoint(pos0);
		Gizmos.DrawWireCube(pos, Vector3.one);

		Gizmos.color = colBase;
		// Draws nine segments through u = 0.1 to 0.9, then a final segment to pos2.
		for (int i = 1; i < 10; ++i)
		{
			Vector3 posNext = PosFromU(i * 0.1f);
			Gizmos.DrawLine(pos, posNext);
			pos = posNext;
		}

		Vector3 posEnd = t.TransformPoint(pos2);
		Gizmos.DrawLine(pos, posEnd);
		Gizmos.DrawWireCube(posEnd, Vector3.one);

		Vector3 pos12 = t.TransformPoint(pos1);
		Gizmos.DrawWireCube(pos12, Vector3.one);
	}
}
