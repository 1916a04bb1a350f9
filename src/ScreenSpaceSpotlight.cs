/*
 * Builds a mesh that covers the whole screen except an elliptical hole around a spotlight. The
 * center and radii are in viewport units, where 0 to 1 spans the screen. LateUpdate places the
 * four screen corners and a ring of points around the ellipse, casts each through the main camera
 * to a fixed distance, and fans triangles between the ring and the corners. The mesh is rebuilt
 * only when one of the public inputs changes.
 */
using UnityEngine;

[RequireComponent(typeof(MeshFilter))]
public class ScreenSpaceSpotlight : MonoBehaviour
{
    public Vector2 center;
    public float radiusX;
    public float radiusY;
    /// <summary>
    /// Rim points per quadrant minus one; negative values are clamped to 0, which leaves one rim
    /// point per quadrant.
    /// </summary>
    public int tesselation = 1;

    private Mesh m_mesh;
    private Vector2 m_posCenter;
    private float m_sRadiusX;
    private float m_sRadiusY;
    private int m_tesselation;
    private Vector3[] m_aPos;

    private void Start()
    {
        m_mesh = new Mesh();
        GetComponent<MeshFilter>().mesh = m_mesh;
    }

    private void LateUpdate()
    {
        if (tesselation < 0)
        {
            tesselation = 0;
        }

        if (tesselation == m_tesselation && radiusX == m_sRadiusX && radiusY == m_sRadiusY && center == m_posCenter)
        {
            return;
        }

        m_posCenter = center;
        m_sRadiusX = radiusX;
        m_sRadiusY = radiusY;
        m_tesselation = tesselation;
        // The cached inputs are stored before the camera check, so with no main camera the mesh
        // stays empty until an input changes.
        m_mesh.Clear();

        Camera camera = Camera.main;
        if (camera == null)
        {
            return;
        }

        int stepsPerQuadrant = m_tesselation + 1;
        // Example: tesselation 1 gives 2 steps per quadrant, so 8 rim points at 45-degree spacing
        // plus 4 corners makes 12 vertices and 36 indices.
        int vertexCount = stepsPerQuadrant * 4 + 4;
        m_aPos = new Vector3[vertexCount];

        // Screen corners, followed by the ellipse rim.
        m_aPos[0] = new Vector3(0f, 0f, 0f);
        m_aPos[1] = new Vector3(1f, 0f, 0f);
        m_aPos[2] = new Vector3(1f, 1f, 0f);
        m_aPos[3] = new Vector3(0f, 1f, 0f);

        for (int quadrant = 0; quadrant < 4; quadrant++)
        {
            for (int step = 0; step <= m_tesselation; step++)
            {
                float angle = (quadrant + (float)step / stepsPerQuadrant) * Mathf.PI * 0.5f;
                Vector2 offset = new Vector2(Mathf.Cos(angle) * m_sRadiusX, Mathf.Sin(angle) * m_sRadiusY);
                m_aPos[4 + quadrant * stepsPerQuadrant + step] = m_posCenter + offset;
            }
        }

        for (int iPos = 0; iPos < vertexCount; iPos++)
        {
            Ray ray = camera.ViewportPointToRay(m_aPos[iPos]);
            // Each viewport point becomes the world point 10 units along its camera ray, then is
            // made local to this object.
            m_aPos[iPos] = transform.InverseTransformPoint(ray.GetPoint(10f));
        }

        m_mesh.vertices = m_aPos;

        int[] triangles = new int[12 + stepsPerQuadrant * 12];
        int iIndex = 0;

        // Each pair of adjacent corners is joined to the rim point that starts the quadrant
        // between them; corners 1 and 2 on the right edge use the rim point at angle 0.
        triangles[iIndex++] = 1;
        triangles[iIndex++] = 4;
        triangles[iIndex++] = 2;

        triangles[iIndex++] = 2;
        triangles[iIndex++] = 4 + stepsPerQuadrant;
        triangles[iIndex++] = 3;

        triangles[iIndex++] = 3;
        triangles[iIndex++] = 4 + 2 * stepsPerQuadrant;
        triangles[iIndex++] = 0;

        triangles[iIndex++] = 0;
        triangles[iIndex++] = 4 + 3 * stepsPerQuadrant;
        triangles[iIndex++] = 1;

        for (int quadrant = 0; quadrant < 4; quadrant++)
        {
            for (int step = 0; step <= m_tesselation; step++)
            {
                triangles[iIndex++] = 4 + quadrant * stepsPerQuadrant + step;

                int next = 4 + quadrant * stepsPerQuadrant + step + 1;
                // The last rim point wraps back to the first rim point, at index 4, to close the
                // ring.
                if (next >= vertexCount)
                {
                    next = 4;
                }
                triangles[iIndex++] = next;
                // Each rim segment fans to the corner facing its quadrant; quadrant 0, the upper
                // right of the ellipse, uses corner 2 at viewport (1,1).
                triangles[iIndex++] = (quadrant + 2) % 4;
            }
        }

        m_mesh.triangles = triangles;
    }
}
