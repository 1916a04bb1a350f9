/*
 * Darkens the view of its parent camera with a grid of quads in color, then lowers alpha at
 * vertices near each LightSource so lights show through. It draws only while the parent has a
 * Camera and Waa.instance.isDark; otherwise the mesh is cleared. Geometry is rebuilt whenever the
 * arrays are missing or the grid size changes, while vertex colors are reset and recomputed every
 * frame.
 */
using System;

using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public class ScreenSpaceLighting : MonoBehaviour
{
	/// <summary>
	/// Number of tile rows; the column count follows from the camera aspect.
	/// </summary>
	public int tilesY = 10;

	public Color color = Color.black;
	/// <summary>
	/// Fraction of each light's radius that stays fully clear; the 0.99 cap keeps the divisor 1 -
	/// globalHotspot above zero.
	/// </summary>
	[Range(0.0f, 0.99f)] public float globalHotspot = 0.25f;

	Mesh m_mesh;
	int m_tilesYPrev;

	Vector3[] m_aPos;
	Color[] m_aCol;

	// Use this for initialization
	void Start()
	{
		m_mesh = new Mesh();

		GetComponent<MeshFilter>().mesh = m_mesh;
		GetComponent<Renderer>().sortingOrder = 20500;
	}

	void Clear()
	{
		m_mesh.Clear();
		m_aPos = null;
		m_aCol = null;
	}

	// Update is called once per frame
	void LateUpdate()
	{
		Transform t = transform.parent;
		if (t == null)
		{
			Clear();
			return;
		}

		Camera cam = t.GetComponent<Camera>();
		if (cam == null)
		{
			Clear();
			return;
		}

		if (Waa.instance == null || !Waa.instance.isDark)
		{
			Clear();
			return;
		}

		if (m_aPos == null)
			Clear();
		else if (tilesY != m_tilesYPrev)
		{
			m_tilesYPrev = tilesY;
			Clear();
		}

		// Example: tilesY 10 at 1920×1080 gives ceil(17.78) = 18 columns and 720 vertices. A
		// resize that changes this count forces a rebuild.
		int tilesX = Mathf.CeilToInt((tilesY * cam.pixelWidth) / (float) cam.pixelHeight);
		if (m_aPos != null && m_aPos.Length != tilesX * tilesY * 4)
			Clear();

		float fovY = cam.fieldOfView * Mathf.Deg2Rad;

		// Object Z in eye space.
		float eyeZ = transform.localPosition.z;

		// Tile side in local units is the frustum height at eyeZ divided by tilesY. For example, a
		// 60° fov at eyeZ 10 gives 11.55 / 10 ≈ 1.155.
		float uvLengthScalarY = 2.0f * eyeZ * Mathf.Tan(fovY * 0.5f) / tilesY;
		int i = 0;
		float tilesStartX = -tilesX * 0.5f;
		float tilesStartY = -tilesY * 0.5f;
		// Each tile gets four vertices of its own, none shared, so every corner's alpha is set
		// independently; indices are simply 0..n-1 drawn as quads.
		if (m_aPos == null)
		{
			int countQuadVertices = tilesX * tilesY * 4;
			m_aPos = new Vector3[countQuadVertices];
			Vector2[] a_uv = new Vector2[countQuadVertices];
			m_aCol = new Color[countQuadVertices];

			for (int tilesDeltaY = 0; tilesDeltaY < tilesY; ++tilesDeltaY)
			{
				for (int tilesDeltaX = 0; tilesDeltaX < tilesX; ++tilesDeltaX)
				{
					a_uv[i] = Vector2.zero;
					m_aCol[i] = color;
					m_aPos[i++] = new Vector3((tilesStartX + tilesDeltaX) * uvLengthScalarY, (tilesStartY + tilesDeltaY) * uvLengthScalarY);

					a_uv[i] = Vector2.right;
					m_aCol[i] = color;
					m_aPos[i++] = new Vector3((tilesStartX + tilesDeltaX + 1.0f) * uvLengthScalarY, (tilesStartY + tilesDeltaY) * uvLengthScalarY);

					a_uv[i] = Vector2.one;
					m_aCol[i] = color;
					m_aPos[i++] = new Vector3((tilesStartX + tilesDeltaX + 1.0f) * uvLengthScalarY, (tilesStartY + tilesDeltaY + 1.0f) * uvLengthScalarY);

					a_uv[i] = Vector2.up;
					m_aCol[i] = color;
					m_aPos[i++] = new Vector3((tilesStartX + tilesDeltaX) * uvLengthScalarY, (tilesStartY + tilesDeltaY + 1.0f) * uvLengthScalarY);
				}
			}
			m_mesh.vertices = m_aPos;
			m_mesh.uv = a_uv;

			int[] aIndices = new int[m_aCol.Length];
			for (int ii = aIndices.Length - 1; ii >= 0; --ii)
				aIndices[ii] = ii;
			m_mesh.SetIndices(aIndices, MeshTopology.Quads, 0);
		}
		else
		{
			for (int ii = 0; ii < m_aCol.Length; ++ii)
				m_aCol[ii] = color;
		}

		foreach (LightSource ls in LightSource.lights)
		{
			// ls.radius is multiplied by tilesY / 768 to give a radius in tiles. The rounded-up
			// value bounds the tile search, and the radius is then converted to local units.
			float lightRadius = ls.radius * tilesY / 768.0f;
			int lightTiles = Mathf.CeilToInt(lightRadius);
			lightRadius *= uvLengthScalarY;
			float lightRadiusSqr = lightRadius * lightRadius;
			Vector3 posLightScreen = cam.transform.InverseTransformPoint(ls.transform.position);
			// Scales the camera-space point onto the plane at eyeZ so it matches the grid.
			posLightScreen *= (eyeZ / posLightScreen.z);
			int deltaITLight = Mathf.FloorToInt(posLightScreen.x / uvLengthScalarY - tilesStartX);
			int deltaJTLight = Mathf.FloorToInt(posLightScreen.y / uvLengthScalarY - tilesStartY);
			// Visits tiles up to lightTiles away on each side; the break at shell 0 keeps the
			// light's own column and row from being processed twice.
			for (int deltaITShell = 0; deltaITShell <= lightTiles; ++deltaITShell)
			{
				for (int iSide = 0; iSide < 2; ++iSide)
				{
					int it = deltaITLight + (iSide != 0 ? deltaITShell : -deltaITShell);
					if (it < 0 || it >= tilesX)
						continue;

					for (int deltaJTShell = 0; deltaJTShell <= lightTiles; ++deltaJTShell)
					{
						for (int jSide = 0; jSide < 2; ++jSide)
						{
							int jt = deltaJTLight + (jSide != 0 ? deltaJTShell : -deltaJTShell);
							if (jt < 0 || jt >= tilesY)
								continue;

							for (int orba = 0; orba < 4; ++orba)
							{ 
								int ijt = (it + jt * tilesX) * 4 + orba;
								Vector3 pos = m_aPos[ijt];
								Vector2 posDelta = pos - posLightScreen;
								float posDeltaSqr = posDelta.sqrMagnitude;
								if (posDeltaSqr > lightRadiusSqr)
									continue;

								// The factor is 0 inside the hotspot and rises linearly to 1 at
								// the radius. With hotspot 0.25, a vertex at half the radius gets
								// (0.5 - 0.25) / 0.75 ≈ 0.33. Multiplying means overlapping lights
								// compound.
								float l = Mathf.Clamp01((Mathf.Sqrt(posDeltaSqr/lightRadiusSqr) - globalHotspot) / (1.0f - globalHotspot));
								Color col = m_aCol[ijt];
								col.a *= l;
								m_aCol[ijt] = col;
							}

							if (deltaJTShell == 0)
								break;
						}
					}
					if (deltaITShell == 0)
						break;
				}
			}
		}
		
		m_mesh.colors = m_aCol;
	}
}
