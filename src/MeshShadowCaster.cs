/*
 * Treats each triangle of sourceMesh's first submesh as one shadow: CShadow caches vertices, UVs
 * and indices and returns the triangle count, and GetShadowInfo reads that cache, so it relies on
 * CShadow running first.
 */
using UnityEngine;
using System.Collections.Generic;

// Gather shadow data from a sourcemesh
public class MeshShadowCaster : ShadowCaster
{
	public MeshRenderer	sourceMesh; // We'll cast one shadow for each triangle in the sourcemesh

	List<Vector3>		m_aryPos = new List<Vector3>();
	List<Vector2>		m_aryUv = new List<Vector2>();
	List<int>			m_aryiPos = new List<int>();

	override protected int CShadow()
	{
		if (sourceMesh == null || !sourceMesh.enabled)
		{
			return 0;
		}
		
		// copy source mesh's data
		MeshFilter		mf = sourceMesh.GetComponent< MeshFilter >();

		if (mf == null)
		{
			return 0;
		}

		Mesh			mesh = mf.mesh;

		if (mesh == null)
		{
			return 0;
		}
		
		// set out vertices
		MeshTopology	topo = mesh.GetTopology(0);

		// Only triangle topology is read; anything else yields zero shadows.
		if( topo != MeshTopology.Triangles )
		{
			return 0;
		}

		mesh.GetVertices( m_aryPos );
		mesh.GetUVs( 0, m_aryUv );
		mesh.GetTriangles(m_aryiPos, 0);

		return m_aryiPos.Count / 3;
	}	

	override protected void GetShadowInfo( int iShadow, ref ShadowCaster.ShadowableObjectInfo soi )
	{
		CreateShadowInfo( 3, ref soi );

		if (sourceMesh == null || !sourceMesh.enabled)
		{
			return;
		}

		soi.tex = sourceMesh.material.mainTexture as Texture2D;

		if (soi.tex == null)
		{
			return;
		}

		Transform		trans = sourceMesh.transform;
		// copy source mesh's data
		Vector2			st;
		st.x = soi.tex.width;
		st.y = soi.tex.height;
		
		// Shadow n uses index entries 3n to 3n+2; UVs become pixels, so uv (0.5, 0.25) on a
		// 256x128 texture is (128, 32).
		int		istart = iShadow * 3;
		for( int itri=0; itri<3; ++itri )
		{
			soi.aPos[itri] = trans.TransformPoint(m_aryPos[m_aryiPos[istart+itri]]);
			soi.aSt[itri] = Vector2.Scale( m_aryUv[m_aryiPos[istart + itri]], st );
		}

		// The normal follows the triangle's winding, being the cross product of two edges from
		// corner 0.
		soi.nrm = Vector3.Cross(soi.aPos[1] - soi.aPos[0], soi.aPos[2] - soi.aPos[0]).normalized;
	}
}
