/*
 * Turns the current pose of a skinned mesh into one shadow per triangle of its first submesh.
 * CShadow bakes the pose into a reused mesh and copies its positions, first-channel UVs and
 * triangle indices into lists. GetShadowInfo then reads those lists by triangle index, so CShadow
 * must run first for the pose being drawn.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;

public class SkinnedShadowCaster : ShadowCaster {
  public SkinnedMeshRenderer sourceMesh;

  Mesh m_meshCached;
  List<Vector3> m_aryPos = new List<Vector3>();
  List<Vector2> m_aryUv = new List<Vector2>();
  List<int> m_aryiPos = new List<int>();

  protected override int CShadow() {
    if (sourceMesh == null || !sourceMesh.enabled) {
      return 0;
    }
    if (m_meshCached == null) {
      m_meshCached = new Mesh();
    } else {
      m_meshCached.Clear();
    }

    sourceMesh.BakeMesh(m_meshCached);

    // Early out: the mesh must be made of triangles.

    MeshTopology mt = m_meshCached.GetTopology(0);
    if (mt != MeshTopology.Triangles) {
        return 0;
    }

    // Fetch the vertex data. This is in local space, so we
    // have to transform it below.

    m_meshCached.GetVertices(m_aryPos);
    m_meshCached.GetUVs(0, m_aryUv);
    m_meshCached.GetTriangles(m_aryiPos, 0);

    // Three indices make one triangle, so 36 indices give 12 shadows.
    return m_aryiPos.Count/3;
  }

  protected override void GetShadowInfo(int iShadow, ref ShadowableObjectInfo soi) {
    CreateShadowInfo(3, ref soi);

    // With nothing baked, soi keeps only what CreateShadowInfo set.
    if (sourceMesh == null || !sourceMesh.enabled || m_meshCached == null) {
      return;
    }

    soi.tex = sourceMesh.material.mainTexture as Texture2D;
    Transform transOurs = sourceMesh.transform;

    Vector2 sizeTex;
    sizeTex.x = soi.tex.width;
    sizeTex.y = soi.tex.height;

    int iTriStart = iShadow*3;
    for (int iPos = 0; iPos < 3; iPos++) {
      soi.aPos[iPos] = transOurs.TransformPoint(m_aryPos[m_aryiPos[iTriStart + iPos]]);
      // UVs are scaled to texels: (0.5, 0.25) on a 256x128 texture gives (128, 32).
      soi.aSt[iPos] = Vector2.Scale(m_aryUv[m_aryiPos[iTriStart + iPos]], sizeTex);
    }

    soi.nrm = Vector3.Cross(
        soi.aPos[1] - soi.aPos[0],
        soi.aPos[2] - soi.aPos[0]
        ).normalized;
  }
}
