/*
 * Lists triangulation algorithms, of which DTSweep is the only member.
 */
namespace Poly2Tri
{
    public enum TriangulationAlgorithm { DTSweep }
}
