/*
 * Orientation result for points: clockwise, counterclockwise or collinear, with CW as zero.
 */
namespace Poly2Tri
{
    public enum Orientation { CW, CCW, Collinear };
}
