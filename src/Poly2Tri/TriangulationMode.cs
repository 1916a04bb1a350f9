/*
 * Triangulation input modes: unconstrained, constrained or polygon, with Unconstrained as zero.
 */
namespace Poly2Tri
{
    public enum TriangulationMode
    {
        Unconstrained,
        Constrained,
        Polygon
    }
}
