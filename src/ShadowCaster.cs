/*
 * Turns polygons supplied by a subclass into a shadow mesh by projecting them from a point light
 * onto the floor and onto a tilted back wall. ProjectInternal fetches each polygon through CShadow
 * and GetShadowInfo and can press it onto a plane. The static Project overloads then clip it with
 * CposTryClip, project it, and append vertices and fan indices to shared output buffers. Those are
 * moved into local space and written to this object's mesh. All buffers are static, so each
 * caster's projection must finish before another starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
public abstract class ShadowCaster : MonoBehaviour
{
    /// <summary>
    /// Every enabled caster; entries are added in OnEnable and removed on disable or destroy.
    /// </summary>
    public static List<ShadowCaster> casters = new List<ShadowCaster>();

    /// <summary>
    /// Index arrays reused between calls; entries are only ever added.
    /// </summary>
    private static List<int[]> s_aryaiCache = new List<int[]>();

    private Mesh m_mesh;

    /// <summary>
    /// Main holds the polygon from the subclass, Sub a working copy for one plane, Clip the scratch
    /// output of CposTryClip, and Out the vertices gathered for the mesh. Pos, St and Rq are
    /// position, first UV and second UV.
    /// </summary>
    private static Vector3[] s_aPosMain;
    private static Vector2[] s_aStMain;
    private static Vector2[] s_aRqMain;
    private static Vector3[] s_aPosSub;
    private static Vector2[] s_aStSub;
    private static Vector2[] s_aRqSub;
    private static Vector3[] s_aPosClip;
    private static Vector2[] s_aStClip;
    private static Vector2[] s_aRqClip;
    private static Vector3[] s_aPosOut;
    private static Vector2[] s_aStOut;
    private static Vector2[] s_aRqOut;
    /// <summary>
    /// Count of valid entries in the Out arrays, which may be longer and hold data from earlier
    /// projections.
    /// </summary>
    private static int s_cPosOut;
    /// <summary>
    /// Triangle indices into the Out arrays, three per triangle.
    /// </summary>
    private static List<int> s_aryiPosOut;

    protected abstract int CShadow();

    /// <summary>
    /// Must fill soi with polygon iShadow in world space, usually via CreateShadowInfo; soi.tex
    /// must be set, and the upward check reads the first four vertices.
    /// </summary>
    protected abstract void GetShadowInfo(int iShadow, ref ShadowableObjectInfo soi);

    /// <summary>
    /// Highest vertex y from the last projection, after any snapping; it restarts at 0 so is never
    /// negative. ShadowGroup reads it.
    /// </summary>
    public float yMax { get; set; }

    /// <summary>
    /// Id of the ShadowGroup holding this caster, -1 when none.
    /// </summary>
    public int groupid { get; set; } = -1;

    private void Start()
    {
        Renderer rend = GetComponent<Renderer>();
        rend.sortingOrder = 900;
        rend.sortingLayerName = DepthSortingElement.s_mpDgroupLayerName[1];
    }

    private void OnEnable()
    {
        casters.Add(this);
    }

    private void OnDisable()
    {
        casters.Remove(this);
    }

    private void OnDestroy()
    {
        casters.Remove(this);
    }

    /// <summary>
    /// Sets the vertex count and makes sure soi's arrays hold at least twice that many; large
    /// enough arrays are kept, so subclasses write into the shared buffers.
    /// </summary>
    protected void CreateShadowInfo(int cPos, ref ShadowableObjectInfo soi)
    {
        soi.cPos = cPos;
        if (cPos <= 0)
        {
            return;
        }

        // Leave room for the vertices added by clipping.
        if (soi.aPos == null || soi.aPos.Length < cPos * 2)
        {
            soi.aPos = new Vector3[cPos * 2];
            soi.aSt = new Vector2[cPos * 2];
        }
    }

    /// <summary>
    /// Returns the shortest cached array whose length lies between ciPosMin and ciPosMax, or caches
    /// a new one of exactly ciPosMin. Example: with cached lengths 15 and 24, a request for 12 to
    /// 18 gets the 15-long array.
    /// </summary>
    private static int[] AiposClosestCached(int ciPosMin, int ciPosMax)
    {
        int[] best = null;
        for (int i = 0; i < s_aryaiCache.Count; i++)
        {
            int[] candidate = s_aryaiCache[i];
            if (candidate.Length < ciPosMin || candidate.Length > ciPosMax)
            {
                continue;
            }
            if (best != null && best.Length < candidate.Length)
            {
                continue;
            }
            best = candidate;
        }

        if (best == null)
        {
            best = new int[ciPosMin];
            s_aryaiCache.Add(best);
        }
        return best;
    }

    public void Project(Vector3 posLight)
    {
        ProjectInternal(posLight, false, Vector4.zero);
    }

    public void Project(Vector3 posLight, Vector4 vecPlane)
    {
        ProjectInternal(posLight, true, vecPlane);
    }

    private void ProjectInternal(Vector3 posLight, bool fSnapToPlane, Vector4 vecPlane)
    {
        yMax = 0f;

        // With no polygons the object is deactivated, which also drops it from casters through
        // OnDisable.
        int cShadow = CShadow();
        if (cShadow == 0)
        {
            gameObject.SetActive(false);
            return;
        }

        ShadowableObjectInfo soi;
        // soi starts on the shared main buffers so CreateShadowInfo can reuse them; the static
        // Project stores back any it had to grow.
        soi.aPos = s_aPosMain;
        soi.aSt = s_aStMain;
        soi.nrm = Vector3.zero;
        soi.cPos = 0;
        soi.tex = null;

        s_cPosOut = 0;
        if (s_aryiPosOut == null)
        {
            s_aryiPosOut = new List<int>();
        }
        s_aryiPosOut.Clear();

        for (int iShadow = 0; iShadow < cShadow; iShadow++)
        {
            GetShadowInfo(iShadow, ref soi);
            if (soi.cPos <= 0 || soi.aPos == null || soi.aSt == null)
            {
                continue;
            }

            if (fSnapToPlane)
            {
                Vector3 nrmPlane = (Vector3)vecPlane;
                for (int iPos = 0; iPos < soi.cPos; iPos++)
                {
                    Vector3 pos = soi.aPos[iPos];
                    // Moves the point along the plane normal onto the plane dot(n, p) = w, taking
                    // n as unit length. Example: n = (0,0,1), w = 5 and z = 3 give z = 5.
                    pos += nrmPlane * (vecPlane.w - Vector3.Dot(nrmPlane, pos));
                    yMax = Mathf.Max(yMax, pos.y);
                    soi.aPos[iPos] = pos;
                }
            }
            else
            {
                for (int iPos = 0; iPos < soi.cPos; iPos++)
                {
                    yMax = Mathf.Max(yMax, soi.aPos[iPos].y);
                }
            }

            Project(posLight, soi);
        }

        // Projection works in world space; only the vertices appended for this caster are turned
        // into local space.
        for (int iPos = 0; iPos < s_cPosOut; iPos++)
        {
            s_aPosOut[iPos] = transform.InverseTransformPoint(s_aPosOut[iPos]);
        }

        if (m_mesh == null)
        {
            m_mesh = new Mesh();
            GetComponent<MeshFilter>().mesh = m_mesh;
            // The material texture comes from the last polygon and is set only when the mesh is
            // first created.
            Material material = GetComponent<MeshRenderer>().material;
            material.mainTexture = soi.tex;
        }
        else
        {
            m_mesh.Clear();
        }

        if (s_aPosOut == null)
        {
            s_aPosOut = new Vector3[0];
            s_aStOut = new Vector2[0];
            s_aRqOut = new Vector2[0];
        }

        // The whole Out buffer is assigned; slots past s_cPosOut are referenced by no index.
        m_mesh.vertices = s_aPosOut;
        m_mesh.uv = s_aStOut;
        m_mesh.uv2 = s_aRqOut;

        int cIndex = s_aryiPosOut.Count;
        // The index array may be up to half again as long as needed; the excess is filled with 0,
        // giving zero-area triangles on vertex 0.
        int[] aiPos = AiposClosestCached(cIndex, cIndex * 3 / 2);
        for (int i = 0; i < cIndex; i++)
        {
            aiPos[i] = s_aryiPosOut[i];
        }
        for (int i = cIndex; i < aiPos.Length; i++)
        {
            aiPos[i] = 0;
        }

        m_mesh.SetIndices(aiPos, MeshTopology.Triangles, 0);
    }

    private static void Project(Vector3 posLight, ShadowableObjectInfo soi)
    {
        s_aPosMain = soi.aPos;
        s_aStMain = soi.aSt;

        if (s_aRqMain == null || s_aRqMain.Length < s_aPosMain.Length)
        {
            int size = s_aPosMain.Length;
            s_aRqMain = new Vector2[size];
            s_aPosSub = new Vector3[size];
            s_aStSub = new Vector2[size];
            s_aRqSub = new Vector2[size];
            s_aPosClip = new Vector3[size];
            s_aStClip = new Vector2[size];
            s_aRqClip = new Vector2[size];
        }

        Vector3[] aPos = s_aPosMain;
        Vector2[] aSt = s_aStMain;
        Vector2[] aRq = s_aRqMain;

        // The second UV starts as the texture size at every vertex, so soi.tex must not be null.
        Vector2 texSize = new Vector2(soi.tex.width, soi.tex.height);
        for (int iPos = 0; iPos < soi.cPos; iPos++)
        {
            aRq[iPos] = texSize;
        }

        if (WestOfLoathing.DONT_SHADOW_UPWARD)
        {
            // Keeps the light at least MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER above the highest of
            // the first four vertices.
            float yTop = aPos[0].y;
            yTop = Mathf.Max(yTop, aPos[1].y);
            yTop = Mathf.Max(yTop, aPos[2].y);
            yTop = Mathf.Max(yTop, aPos[3].y);
            if (posLight.y < yTop + WestOfLoathing.MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER)
            {
                posLight.y = yTop + WestOfLoathing.MIN_LIGHT_HEIGHT_ABOVE_SHADOW_CASTER;
            }
        }

        // If the light is closer to the polygon's plane than MIN_LIGHT_XZ_FROM_SHADOW_CASTER, it
        // is pushed out to that distance on its own side; at exactly 0, Mathf.Sign gives 1, so it
        // moves along +nrm. Example: distance 0.2 with a minimum of 1 moves it 0.8.
        float distLight = Vector3.Dot(posLight - aPos[0], soi.nrm);
        if (Mathf.Abs(distLight) < WestOfLoathing.MIN_LIGHT_XZ_FROM_SHADOW_CASTER)
        {
            posLight += soi.nrm * (WestOfLoathing.MIN_LIGHT_XZ_FROM_SHADOW_CASTER - Mathf.Abs(distLight)) * Mathf.Sign(distLight);
        }

        // Floor plane up to the back wall, then the tilted back wall itself.
        Vector3 posWall = Vector3.forward * 384f;
        Vector3 nrmWall = new Vector3(0f, Mathf.Sin(0.20943952f), -Mathf.Cos(0.20943952f));

        // On the floor the shadow is kept only where z is 384 or less; on the wall only where y is
        // 0 or more, so the two parts meet at the wall's base.
        Project(soi.cPos, aPos, aSt, aRq, posLight, Vector3.zero, Vector3.up, posWall, Vector3.back);
        Project(soi.cPos, aPos, aSt, aRq, posLight, posWall, nrmWall, Vector3.zero, Vector3.up);
    }

    private static void Project(int cPosIn, Vector3[] aPosIn, Vector2[] aStIn, Vector2[] aRqIn, Vector3 posLight, Vector3 posPlane, Vector3 nrmPlane, Vector3 posClipExtra, Vector3 nrmClipExtra)
    {
        // Works on copies so the caller's arrays stay intact for the second plane.
        Array.Copy(aPosIn, s_aPosSub, cPosIn);
        Array.Copy(aStIn, s_aStSub, cPosIn);
        Array.Copy(aRqIn, s_aRqSub, cPosIn);

        // Drops any part not at least 0.001 closer to the plane than the light, since rays from
        // there cannot reach the plane, then any part behind the plane.
        int cPos = CposTryClip(posLight, -nrmPlane, 0.001f, cPosIn, ref s_aPosSub, ref s_aStSub, ref s_aRqSub);
        if (cPos < 3)
        {
            return;
        }

        cPos = CposTryClip(posPlane, nrmPlane, 0f, cPos, ref s_aPosSub, ref s_aStSub, ref s_aRqSub);
        if (cPos < 3)
        {
            return;
        }

        float distLight = Vector3.Dot(posLight - posPlane, nrmPlane);
        for (int iPos = 0; iPos < cPos; iPos++)
        {
            Vector3 pos = s_aPosSub[iPos];
            float distPos = Vector3.Dot(pos - posPlane, nrmPlane);
            // Central projection from the light: t brings the point's distance to the plane to
            // zero. Example: plane y = 0, light at y = 10 and point at y = 2 give t = 2 / 8 =
            // 0.25, so the point moves a quarter of its offset from the light, to y = 0.
            float t = distPos / (distLight - distPos);
            Vector3 posProjected = pos + (pos - posLight) * t;
            s_aPosSub[iPos] = posProjected;

            // scale equals 1 + t, which is 1.25 in the example above; both UV sets are multiplied
            // by it.
            float scale = (posProjected - posLight).magnitude / (pos - posLight).magnitude;
            s_aStSub[iPos] *= scale;
            s_aRqSub[iPos] *= scale;
        }

        cPos = CposTryClip(posClipExtra, nrmClipExtra, 0f, cPos, ref s_aPosSub, ref s_aStSub, ref s_aRqSub);
        if (cPos < 3)
        {
            return;
        }

        if (s_aPosOut == null)
        {
            s_aPosOut = new Vector3[cPos];
            s_aStOut = new Vector2[cPos];
            s_aRqOut = new Vector2[cPos];
        }
        else if (s_aPosOut.Length < s_cPosOut + cPos)
        {
            Vector3[] aPosNew = new Vector3[s_cPosOut + cPos];
            s_aPosOut.CopyTo(aPosNew, 0);
            s_aPosOut = aPosNew;

            Vector2[] aStNew = new Vector2[s_cPosOut + cPos];
            s_aStOut.CopyTo(aStNew, 0);
            s_aStOut = aStNew;

            Vector2[] aRqNew = new Vector2[s_cPosOut + cPos];
            s_aRqOut.CopyTo(aRqNew, 0);
            s_aRqOut = aRqNew;
        }

        int iPosFirst = s_cPosOut;
        for (int iPos = 0; iPos < cPos; iPos++)
        {
            s_aPosOut[s_cPosOut] = s_aPosSub[iPos];
            s_aStOut[s_cPosOut] = s_aStSub[iPos];
            s_aRqOut[s_cPosOut] = s_aRqSub[iPos];
            s_cPosOut++;
        }

        if (s_aryiPosOut == null)
        {
            s_aryiPosOut = new List<int>();
        }

        // Triangle fan over the clipped polygon.
        for (int iPos = 2; iPos < cPos; iPos++)
        {
            // A polygon of n vertices gives n - 2 triangles; for 5 vertices starting at f:
            // (f,f+1,f+2), (f,f+2,f+3), (f,f+3,f+4). The fan covers the polygon correctly when it
            // is convex, and clipping a convex polygon by a plane keeps it convex.
            s_aryiPosOut.Add(iPosFirst);
            s_aryiPosOut.Add(iPosFirst + iPos - 1);
            s_aryiPosOut.Add(iPosFirst + iPos);
        }
    }

    /// <summary>
    /// Clips a polygon against one plane, keeping points whose distance dot(p - posRef, nrm) -
    /// gBias is 0 or more. Each edge runs from the previous vertex to the current one, starting
    /// with the last vertex as previous. A crossing edge adds its crossing point, and an inside
    /// vertex is kept. The result is built in the Clip arrays, copied back, and its count is
    /// returned.
    /// </summary>
    private static int CposTryClip(Vector3 posRef, Vector3 nrm, float gBias, int cPosIn, ref Vector3[] aPos, ref Vector2[] aSt, ref Vector2[] aRq)
    {
        if (cPosIn <= 0)
        {
            return 0;
        }

        Vector3 posPrev = aPos[cPosIn - 1];
        Vector2 stPrev = aSt[cPosIn - 1];
        Vector2 rqPrev = aRq[cPosIn - 1];
        float distPrev = Vector3.Dot(posPrev - posRef, nrm) - gBias;

        int cPosOut = 0;
        for (int iPos = 0; iPos < cPosIn; iPos++)
        {
            Vector3 pos = aPos[iPos];
            Vector2 st = aSt[iPos];
            Vector2 rq = aRq[iPos];
            float dist = Vector3.Dot(pos - posRef, nrm) - gBias;

            if (dist >= 0f)
            {
                if (distPrev < 0f)
                {
                    // t is where the distance reaches zero along the edge. Example: distPrev -1
                    // and dist 3 give t = 0.25, a quarter of the way from the previous vertex.
                    float t = distPrev / (distPrev - dist);
                    s_aPosClip[cPosOut] = posPrev + (pos - posPrev) * t;
                    s_aStClip[cPosOut] = stPrev + (st - stPrev) * t;
                    s_aRqClip[cPosOut] = rqPrev + (rq - rqPrev) * t;
                    cPosOut++;
                }
                s_aPosClip[cPosOut] = pos;
                s_aStClip[cPosOut] = st;
                s_aRqClip[cPosOut] = rq;
                cPosOut++;
            }
            else if (distPrev >= 0f)
            {
                float t = distPrev / (distPrev - dist);
                s_aPosClip[cPosOut] = posPrev + (pos - posPrev) * t;
                s_aStClip[cPosOut] = stPrev + (st - stPrev) * t;
                s_aRqClip[cPosOut] = rqPrev + (rq - rqPrev) * t;
                cPosOut++;
            }

            posPrev = pos;
            stPrev = st;
            rqPrev = rq;
            distPrev = dist;
        }

        for (int iPos = 0; iPos < cPosOut; iPos++)
        {
            aPos[iPos] = s_aPosClip[iPos];
            aSt[iPos] = s_aStClip[iPos];
            aRq[iPos] = s_aRqClip[iPos];
        }

        return cPosOut;
    }

    /// <summary>
    /// One polygon from a subclass: texture, ordered world-space vertices with UVs, the face normal
    /// used to keep the light off its plane, and the vertex count. None is an all-empty value.
    /// </summary>
    protected struct ShadowableObjectInfo
    {
        public Texture2D tex;
        public Vector3[] aPos;
        public Vector2[] aSt;
        public Vector3 nrm;
        public int cPos;

        public static ShadowableObjectInfo None;

        static ShadowableObjectInfo()
        {
            None.tex = null;
            None.aPos = null;
            None.aSt = null;
            None.cPos = 0;
        }
    }
}
