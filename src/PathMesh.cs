using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// PathMesh contains Regions, described as sets of points whose counter-clockwise orientations
/// indicate whether they are obstacles or areas navigable directly by XZ movement. There are
/// both backup areas to the Left and Right of the direct navigation reigon. PathMesh can be queried
/// to get the intersection of direct movement with the mesh.
/// </summary>
public class PathMesh : MonoBehaviour {
    public bool DEBUG_AUTO_POPULATE;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy only if it still points at this instance. Every static
    /// query checks it for null first, except RegionForPoint(Vector2) and FGetFirstHit, which
    /// expect the caller to have checked.
    /// </summary>
    static private PathMesh s_pm; // The singleton, there should only ever be one.

    const float SEGMENT_INTERSECT_TOLERANCE = 0.000001f;

    /// <summary>
    /// A axis-aligned min max bounding box.
    /// </summary>
    struct Mm {
        public Vector2 min, max;

        public bool FTouches(Mm mm) {
            if (max.x < mm.min.x || mm.max.x < min.x || max.y < mm.min.y || mm.max.y < min.y) {
                return false;
            }
            return true;
        }

        public bool FContains(Mm mm) {
            if (mm.min.x < min.x || mm.max.x > max.x || mm.min.y < min.y || mm.max.y > max.y) {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A Region is a 2d (xz plane) planar graph containing primarily orientation information.
    /// Orientation information this also includes centrality/proximity and obstacleness.
    /// </summary>
    struct Region {
        public List<Vector2> points;
        public Mm mm;
        public bool isCcw;

        public static Region New {
            get {
                Region region = new Region();
                region.points = new List<Vector2>();
                region.mm.min = Vector2.zero;
                region.mm.max = Vector2.zero;
                region.isCcw = true;
                return region;
            }
        }

        /// <summary>
        /// Nudges all points to X and Y axii as needed to create a graph
        /// containing only axis-aligned segments.
        /// </summary>
        public void Rectangularize() {
            if (points.Count == 0) {
                return;
            }
            // CONSIDER: can this have too much error due to successively compounding error?
            Vector2 posPrev = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++) {
                Vector2 pos = points[i];
                if (Mathf.Abs(pos.x - posPrev.x) < 0.01f) {
                    pos.x = posPrev.x;
                }
                if (Mathf.Abs(pos.y - posPrev.y) < 0.01f) {
                    pos.y = posPrev.y;
                }
                points[i] = pos;
                posPrev = pos;
            }
        }

        /// <summary>
        /// Recomputes the bounding box and the orientation (from the signed area) of the region.
        /// </summary>
        public void UpdateMinMax() {
            if (points.Count == 0) {
                return;
            }
            Vector2 posPrev = points[points.Count - 1];
            mm.min = posPrev;
            mm.max = posPrev;
            float areaTwice = 0.0f;
            for (int i = 0; i < points.Count; i++) {
                Vector2 pos = points[i];
                mm.min = Vector2.Min(mm.min, pos);
                mm.max = Vector2.Max(mm.max, pos);
                areaTwice += PathMesh.GCross(posPrev, pos);
                posPrev = pos;
            }
            isCcw = areaTwice > 0.0f;
        }

        // NOTE: could achieve modest performance improvement using a closed-form computation
        // of a convex polygon maximal inscribed rectangle problem in combination with line
        // sweep in the general case.

        /// <summary>
        /// INEFFICIENT: 100s or 1000s of points as needed.
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public bool FContains(Vector2 pos) {
            float sNearestLeft; // NOTE: We don't need it, hopefully this will optimize away...
            return FContains(pos, out sNearestLeft);
        }

        /// <summary>
        /// Returns whether or not the point is contained within this region or not.
        /// 
        /// Note that this is inefficient if we have a lot of points in the region, and I don't know
        /// of a good linear time < O(2 N) algorithm to do this.
        /// </summary>
        /// <returns>whether the point is contained in the region.</returns>
        public bool FContains(Vector2 pos, out float sNearestLeft) {
            sNearestLeft = float.MaxValue;

            if (pos.x < mm.min.x || pos.x > mm.max.x || pos.y < mm.min.y || pos.y > mm.max.y) {
                return false;
            }

            int crossingCount = 0;
            Vector2 posPrev = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++) {
                Vector2 posNext = points[i];
                // The test is half-open in y: a vertex at pos.y counts for only one of its two
                // edges. A ray through a vertex therefore crosses once, not twice, and horizontal
                // edges are skipped, so the division below never divides by zero.
                if (pos.y < Mathf.Min(posNext.y, posPrev.y) || pos.y >= Mathf.Max(posNext.y, posPrev.y)) {
                    // Do nothing.
                } else {
                    // Linear scale the point to the point where the X axis intersects
                    // the side of the region.
                    float interpolatePoint = (pos.y - posPrev.y) / (posNext.y - posPrev.y);
                    float xHit = posPrev.x + (posNext.x - posPrev.x) * interpolatePoint;
                    // Only edges at or left of the point are counted. sNearestLeft is the x
                    // distance to the closest such edge, which RegionForPoint uses to prefer the
                    // innermost containing region.
                    if (pos.x >= xHit) {
                        crossingCount++;
                        sNearestLeft = Mathf.Min(sNearestLeft, pos.x - xHit);
                    }
                }
                posPrev = posNext;
            }
            // Even-odd rule. For example, a point inside one rectangle crosses its left edge once,
            // so the count is 1 and the point is inside.
            return crossingCount % 2 == 1;
        }

        /// <summary>
        /// Used only in non-hot code where we want to hold the player inside of the walkable region
        /// regardless of error from GGJ 2017.
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public Vector2 PosNearestWalkable(Vector2 pos) {
            bool fMoved; // NOTE: We don't need it, hopefully this will optimize away...
            return PosNearestWalkable(pos, out fMoved);
        }

        /// <summary>
        /// Used only in non-hot code where we want to hold the player inside of the walkable region
        /// regardless of error from GGJ 2017.
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public Vector2 PosNearestWalkable(Vector2 pos, out bool fMoved) {
            fMoved = false;
            if (points.Count == 0) {
                return pos;
            }

            // For a walkable (ccw) region the point is allowed when it is inside. For an obstacle
            // (cw) region it is allowed when it is outside.
            bool fContainsMovementAllowed = this.FContains(pos) == this.isCcw;
            if (fContainsMovementAllowed) {
                // Easy case: already in the region.
                return pos;
            }

            Vector2 posBest = pos;
            float sBestSq = float.MaxValue;

            Vector2 posPrev = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++) {
                Vector2 posNext = points[i];
                Vector2 posDelta = posNext - posPrev;

                // Find the P on Line posPrev->posNext closest to pos.
                // posQ = posPrev + kPosDeltaPrevNext * posDeltaNext
                // cross(posQ, posDeltaNext) = 0
                Vector2 posQ;

                float sDeltaSq = Vector2.Dot(posDelta, posDelta);
                // Zero-length or near-zero edges would divide by almost zero below, so the edge's
                // start point stands in for the projection.
                if (sDeltaSq <= SEGMENT_INTERSECT_TOLERANCE) {
                    // If we're not differentiating them...
                    posQ = posPrev;
                } else {
                    // pos - posPrev = Vector2.Lerp(posPrev, posNext, k)
                    // cross(pos - posPrev - (posNext - posPrev) * k, posNext - posPrev)
                    // (posNext - posPrev) * kQ = cross(pos - posPrev, posNext - posPrev)
                    float k = Vector2.Dot(pos - posPrev, posDelta) / sDeltaSq;
                    posQ = Vector2.Lerp(posPrev, posNext, k);
                }

                float sHit = (posQ - pos).sqrMagnitude;
                if (sHit < sBestSq) {
                    sBestSq = sHit;
                    posBest = posQ;
                    // fMoved is true whenever at least one edge exists and the point was not
                    // allowed. It does not mean the point ended up inside.
                    fMoved = true;
                }

                posPrev = posNext;
            }
            return posBest;
        }

        /// <summary>
        /// Returns a GGJ 2017 jam error pseudonormal point on the first obstacle encountered
        /// by the intersecting segment.
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="dPos"></param>
        /// <param name="pos0"></param>
        /// <param name="pos1"></param>
        /// <returns></returns>
        public float SGetHitSegment(Vector2 pos, Vector2 dPos, out Vector2 pos0, out Vector2 pos1, out bool fPos0Reflex, out bool fPos1Reflex) {
            pos0 = pos + dPos;
            pos1 = pos0;
            fPos0Reflex = false;
            fPos1Reflex = false;
            
            if (points.Count == 0) {
                return float.MaxValue;
            }

            // sBest starts at 2 rather than 1. Hits with a parameter up to just past the end of
            // the motion (within the intersect tolerance) still count, and the early exit on
            // n0Best catches the case where nothing was found.
            float sBest = 2.0f;
            int n0Best = -1;
            int n1Best = -1;

            int nPrev = points.Count - 1;
            Vector2 posPrev = points[nPrev];
            // NOTE: I should probably store the sign/signed magnitude of these, but
            // I'll wait 'til it's necessary.
            for (int i = 0; i < points.Count; i++) {
                Vector2 posNext = points[i];
                // NOTE: Cross should range from -2*SQRT(2) to 2*SQRT(2)
                float cross = PathMesh.GCross(posNext - posPrev, dPos);

                float uHit, vHit;
                
                // Only edges whose direction crosses dPos negatively are kept, so the motion hits
                // the boundary from the allowed side. Edges the motion leaves through are ignored.
                if (cross < 0.0f && PathMesh.FIntersectSegments(pos, pos + dPos, posPrev, posNext, out uHit, out vHit) && uHit < sBest) {
                    sBest = uHit;
                    n0Best = nPrev;
                    n1Best = i;
                }
                nPrev = i;
                posPrev = posNext;
            }
            
            if (n0Best < 0 || n1Best < 0) {
                return float.MaxValue;
            }
            pos0 = points[n0Best];
            pos1 = points[n1Best];
            Vector2 pos0Pre = points[(n0Best + points.Count - 1) % points.Count];
            Vector2 pos1Post = points[(n1Best + 1) % points.Count];
            // A vertex is reflex here when the neighbouring edge beyond it turns back against the
            // motion. PosLimit uses this to stop at that vertex instead of sliding past it.
            fPos0Reflex = Vector2.Dot(dPos, pos0Pre - pos0) < 0.0f;
            fPos1Reflex = Vector2.Dot(dPos, pos1Post - pos1) < 0.0f;
            // Converts the segment parameter into a world distance. For example, a parameter of
            // 0.5 with |dPos| = 4 gives 2.
            return dPos.magnitude * sBest;
        }
    }

    /// <summary>
    /// A 2D chain primitive for intersecting with or transforming an existing chain or the default
    /// pathmesh.
    /// </summary>
    struct ChainSeg {
        public Vector2 pos0, pos1;

        /// <summary>
        /// Clips this chain segment to the bounding box, producing 0 to 3 segments.
        /// </summary>
        /// <param name="mm">The min/max bounding box.</param>
        /// <param name="aCs">An array of size >3</param>
        /// <param name="fInverse">Whether to clip the segment outside or inside of the bounding box.</param>
        /// <returns></returns>
        public int CcsClip(Mm mm, PathMesh.ChainSeg[] aCs, bool fInverse) {
            // First check for trivial inclusion.

            Mm mmSeg; // Bounding box of segment.
            mmSeg.min = Vector2.Min(pos0, pos1);
            mmSeg.max = Vector2.Max(pos0, pos1);
            // When fInverse is false the caller wants the parts outside mm, and when it is true
            // the parts inside mm. A segment fully inside mm is kept whole only in the inverse
            // case.
            if (mm.FContains(mmSeg)) {
                if (fInverse) {
                    aCs[0] = this;
                    return 1;
                }
                return 0;
            }
            if (!mm.FTouches(mmSeg)) {
                if (fInverse) {
                    return 0;
                }
                aCs[0] = this;
                return 1;
            }
			// Next check the simple intersect at the ends case.
			
            // Handle the cases.

            // Parameterize the segment and find intersect parameters with all four sides.
			float min, max;
			bool fAlongSideX;
			// Segments are axis-aligned here, so they are parameterised along whichever axis they
			// vary on. min and max are the parameters where that axis meets the box's two sides.
			// For example, a segment from x=0 to x=10 against a box spanning x 2..4 gives min=0.2
			// and max=0.4.
			if (pos0.x == pos1.x) {
				min = (mm.min.y - pos0.y) / (pos1.y - pos0.y);
				max = (mm.max.y - pos0.y) / (pos1.y - pos0.y);
				// fAlongSideX marks a segment lying exactly on a box edge. The part overlapping
				// the box is then re-emitted as an extra piece instead of being dropped, so shared
				// borders between touching boxes survive.
				fAlongSideX = pos0.x == mm.min.x || pos0.x == mm.max.x;
			} else {
				min = (mm.min.x - pos0.x) / (pos1.x - pos0.x);
				max = (mm.max.x - pos0.x) / (pos1.x - pos0.x);
				fAlongSideX = pos0.y == mm.min.y || pos0.y == mm.max.y;
			}
			if (min > max) {
				float t = min;
				min = max;
				max = t;
			}

            if (fInverse) {
                if (max <= min) {
                    return 0;
                }
                min = Mathf.Max(min, 0.0f); // NOTE: Not strictly correct, since the clip is non-affine.
                max = Mathf.Min(max, 1.0f);

                aCs[0].pos0 = Vector2.Lerp(pos0, pos1, min);
				aCs[0].pos1 = Vector2.Lerp(pos0, pos1, max);
				return 1;
            }

            // The box covers the start of the segment, so only the tail from max to pos1 remains
            // outside.
            if (min <= 0.0f) {
                if (max >= 1.0f) {
                    return 0;
				}
				aCs[0].pos0 = Vector2.Lerp(pos0, pos1, max);
                aCs[0].pos1 = pos1;
                if (fAlongSideX) {
                    aCs[1].pos0 = pos0;
                    aCs[1].pos1 = aCs[0].pos0;
					return 2;
				}
				return 1;
			}
			// The box covers the end of the segment, so only the head from pos0 to min remains
			// outside.
			if (max >= 1.0f) {
				aCs[0].pos0 = pos0;
				aCs[0].pos1 = Vector2.Lerp(pos0, pos1, min);
				if (fAlongSideX) {
					aCs[1].pos0 = aCs[0].pos1;
					aCs[1].pos1 = pos1;
					return 2;
				}
				return 1;
			}

			// The box sits in the middle of the segment, which splits it into a head and a tail.
			// aCs must hold at least 3 entries for the along-edge case.
			aCs[0].pos0 = pos0;
			aCs[0].pos1 = Vector2.Lerp(pos0, pos1, min);
			aCs[1].pos0 = Vector2.Lerp(pos0, pos1, max);
			aCs[1].pos1 = pos1;
			if (fAlongSideX) {
				aCs[2].pos0 = aCs[0].pos1;
				aCs[2].pos1 = aCs[1].pos0;
				return 3;
			}
			return 2;
        }
    }

    /// <summary>
    /// An obstacle is only its inflated xz bounding box.
    /// </summary>
    struct Obstacle {
        public PathMesh.Mm mm;
    }

    List<Obstacle> m_aryObs = new List<Obstacle>();

    List<Region> m_aryReg = new List<Region>();

    /// <summary>
    /// OPTIMIZATION: Store copy with (new Mm, old Obstacle) values to avoid rebuild.
    /// </summary>
    public float minAutoRebuildInterval = 0.2f;
    /// <summary>
    /// Playing field width set through Rebuild and clamped to at least 1. The field's z extent is
    /// fixed at 384 in Update.
    /// </summary>
    float m_w;
    bool m_fDirty;
    bool m_fObstacleMoved;
    double m_tObstacleMoved;
    double m_tRebuilt;

    /// <summary>
    /// Returns 0, not -1, when there is no instance, so callers always get a usable index in that
    /// case.
    /// </summary>
    public static int RegionForPoint(Vector3 pos) {
        if (s_pm == null) {
            return 0;
        }
        Vector2 posXz = PosXz(pos);
        return RegionForPoint(posXz);
    }

    /// <summary>
    /// First prefers the walkable region that contains the point with the nearest left boundary.
    /// Otherwise it falls back to the walkable region whose nearest edge point is closest. Returns
    /// -1 only when no walkable region exists.
    /// </summary>
    public static int RegionForPoint(Vector2 pos) {
        float sBest = float.MaxValue;
        int nBest = -1;
        for (int i = 0; i < s_pm.m_aryReg.Count; i++) {
            var reg = s_pm.m_aryReg[i];
            if (!reg.isCcw) {
                continue;
            }
            float sIgnore;
            if (reg.FContains(pos, out sIgnore) && sIgnore < sBest) {
                sBest = sIgnore;
                nBest = i;
            }
        }
        if (nBest >= 0) {
            return nBest;
        }
        float sClosest = float.MaxValue;
        int nClosest = -1;
        for (int i = 0; i < s_pm.m_aryReg.Count; i++) {
            var reg = s_pm.m_aryReg[i];
            if (!reg.isCcw) {
                continue;
            }
            Vector2 posNearest = reg.PosNearestWalkable(pos);
            float s = (posNearest - pos).sqrMagnitude;
            if (s < sClosest) {
                sClosest = s;
                nClosest = i;
            }
        }
        return nClosest;
    }

    public static Vector3 PosNearest(Vector3 pos, int nRegion) {
        if (s_pm == null) {
            return pos;
        }
        if (nRegion < 0 || nRegion >= s_pm.m_aryReg.Count) {
            return pos;
        }
        Vector2 posXz = PosXz(pos);
        Vector2 posNearest = PosNearest(posXz, nRegion);
        return PosXzAndY(posNearest, pos.y);
    }

    public static Vector2 PosNearest(Vector2 pos, int nRegion) {
        if (s_pm == null) {
            return pos;
        }
        if (nRegion < 0 || nRegion >= s_pm.m_aryReg.Count) {
            return pos;
        }
        bool fMoved;
        Vector2 posNearest = s_pm.m_aryReg[nRegion].PosNearestWalkable(pos, out fMoved);
        if (fMoved) {
            return posNearest;
        }

        // The starting point was not already in a walkable region, find the closest point
        // in any walkable region.

        for (int i = 0; i < s_pm.m_aryReg.Count; i++) {
            var reg = s_pm.m_aryReg[i];
            if (reg.isCcw) {
                continue;
            }
            posNearest = reg.PosNearestWalkable(pos, out fMoved);
            if (fMoved) {
                return posNearest;
            }
        }

        return pos;
    }

    /// <summary>
    /// Pathfinds along the navigation mesh to return the maximal intersection
    /// possible with the mesh. Return values will never be not in a Region
    /// except in non-adversarial proscriptive error cases.
    /// </summary>
    public static Vector3 PosLimit(Vector3 pos, Vector3 dPos, int nRegion = -1) {
        Vector2 posXz = PosXz(pos);
        Vector2 dPosXz = PosXz(dPos);
        Vector2 posLimitXz = PosLimit(posXz, dPosXz, nRegion);
        return PosXzAndY(posLimitXz, pos.y);
    }

    /// <summary>
    /// Considers every obstacle region plus only the one walkable region the mover is in, so the
    /// borders of other walkable regions never block it. Returns false when nothing is hit within
    /// the motion.
    /// </summary>
    private static bool FGetFirstHit(Vector2 pos, Vector2 dPos, int nRegion, out float sBest, out Vector2 pos0Best, out Vector2 pos1Best, out bool fPos0ReflexBest, out bool fPos1ReflexBest) {
        sBest = float.MaxValue;
        pos0Best = Vector2.zero;
        pos1Best = Vector2.zero;
        fPos0ReflexBest = fPos1ReflexBest = false;
        for (int i = 0; i < s_pm.m_aryReg.Count; i++) {
            Region reg = s_pm.m_aryReg[i];
            if (reg.isCcw && i != nRegion) {
                continue;
            }
            Vector2 posFirst, posSecond;
            bool fPos0Reflex, fPos1Reflex;
            float uHit = reg.SGetHitSegment(pos, dPos, out posFirst, out posSecond, out fPos0Reflex, out fPos1Reflex);
            if (uHit < sBest) {
                sBest = uHit;
                pos0Best = posFirst;
                pos1Best = posSecond;
                fPos0ReflexBest = fPos0Reflex;
                fPos1ReflexBest = fPos1Reflex;
            }
        }
        if (sBest == float.MaxValue) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Pathfinds using recursion on first intersection but uses minor heuristic susceptibility
    /// to avoid getting stuck at concave regions due to error near corners on the segments:
    /// 
    /// 
    /// (3) Secondarily do concave up/down vertical/horizontal corner heuristic to avoid corners
    /// that visually look weird, even though they're paying attention to reality.
    /// 
    ///   ^           
    ///   |           +-->
    ///   |           |
    ///       ^-|     /-+
    ///       | |    | |  
    /// +-(A)-+ |    | |  
    /// |     | |    | |  
    ///       +-/    \-+  
    ///                 *** Otherwise move normally. 
    /// 
    /// </summary>
    public static Vector2 PosLimit(Vector2 pos, Vector2 dPos, int nRegion = -1, bool fRelimit = true) {
        
        // Do nothing case.
        if (dPos.sqrMagnitude < SEGMENT_INTERSECT_TOLERANCE) {
            // Tiny motions skip all collision work, even without an instance.
            return pos + dPos;
        }

        if (s_pm == null) {
            return pos; // We don't care unless there's an instance...
        }
        if (nRegion < 0) {
            nRegion = RegionForPoint(pos);
        }
        if (nRegion < 0 || nRegion >= s_pm.m_aryReg.Count) {
            return pos; // I don't know, I guess don't move.
        }

        // Find all hits with segments, and get the first one.
        Vector2 posFirst, posSecond;
        bool fPosFirstReflex, fPosSecondReflex;
        float uFirst;
        if (!FGetFirstHit(pos, dPos, nRegion, out uFirst, out posFirst, out posSecond, out fPosFirstReflex, out fPosSecondReflex)) {
            return pos + dPos;
        }

        float sD = dPos.magnitude;

        // Handle the concavity heuristic here.
        if (Mathf.Abs(dPos.y) < 0.0001f && Mathf.Abs(posFirst.x - posSecond.x) < 0.0001f) {
            // Nudge the search in the forward outside direction
            // so we can swing around concave corners as expected.
            float nudgeNearer = !fPosFirstReflex ? -0.25f : -1000.0f;
            float nudgeFarther = !fPosSecondReflex ? 0.25f : 1000.0f;
            // The signs are flipped so both nudges point outward from the edge, whichever way the
            // edge runs.
            if (posFirst.y > posSecond.y) {
                nudgeNearer = -nudgeNearer;
                nudgeFarther = -nudgeFarther;
            }
            Vector2 posNudgeNearer = posFirst;
            posNudgeNearer.y += nudgeNearer;
            Vector2 posNudgeFarther = posSecond;
            posNudgeFarther.y += nudgeFarther;
            float yNudgeNearer = Mathf.Abs(posNudgeNearer.y - pos.y);
            float yNudgeFarther = Mathf.Abs(posNudgeFarther.y - pos.y);
            Vector2 posNudge;
            float yNudge;
            if (yNudgeNearer < yNudgeFarther) {
                posNudge = posNudgeNearer;
                yNudge = yNudgeNearer;
            } else {
                posNudge = posNudgeFarther;
                yNudge = yNudgeFarther;
            }
            // Corners more than 15 units away in y from the mover are ignored, and the motion
            // falls through to sliding along the wall.
            if (yNudge <= 15.0f) {
                Vector2 dyNudge = posNudge - pos;
                if (dyNudge.sqrMagnitude > 0.0001f) {
                    float syNudge = dyNudge.magnitude;

                    // OPTIMIZATION OPPORTUNITY: It'd be more efficient if we didn't
                    // compute the g segment itself as well, so it might be straightforward
                    // to have SGetHitSegment split into two based on dPos...
                    if (sD < syNudge) {
                        // We already intersect the segment, don't nudge since we're done.
                        return pos + dyNudge * sD / syNudge;
                    } else if (fRelimit) {
                        // Heuristically pick the segment in the concave direction to limit against.
                        Vector3 dPosFar = dyNudge * sD / syNudge;
                        // NOTE: We limit against that point, but we start at the original pos as
                        // if we were going there.
                        return PosLimit(pos, new Vector2(dPosFar.x, dPosFar.y), nRegion, fRelimit: false);
                    }
                    // Reached only when fRelimit is false and the nudge point is within reach. The
                    // mover jumps to it without further clipping.
                    return pos + dyNudge; // Don't get stuck just pick a nudged point...
                }
            }
        }

        // At this point we know we collide with the line segment ...
        Vector2 uHit = dPos * uFirst / sD;
        Vector2 upDelta = dPos - uHit; // Uncollided leftover motion.

        // Figure out projected motion along the hit obstacle.
        Vector2 dUHit, upDeltaHit;
        Vector2 uDeltaHit = posSecond - posFirst;
        dUHit = uDeltaHit.normalized;

        // The leftover motion is projected onto the wall direction, so the mover slides along the
        // wall and the part into the wall is discarded.
        float dot = Vector2.Dot(upDelta, dUHit);

        // If we ended up on a on to the point, don't project motion outward,
        // only project along the line.
        if (dot < 0.0f) {
            if (fPosFirstReflex) {
                // NOTE: We could be in a situation where we actually collide closest
                // with the vertex of the reflex...
                Vector2 dUHitNext = posFirst - (pos + uHit);
                float sUHitNext = dUHitNext.magnitude;
                // If the slide would run past a reflex end vertex, the mover stops on that vertex.
                if (-dot > sUHitNext) {
                    return posFirst;
                }
            }
        } else {
            if (fPosSecondReflex) {
                // NOTE: We could be in a situation where we actually collide closest
                // with the vertex of the reflex...
                float sUHitNext = (posSecond - (pos + uHit)).magnitude;
                if (dot > sUHitNext) {
                    return posSecond;
                }
            }
        }

        //    +-->
        //    |
        //    | 
        // ***^   *** ^
        //    | 
        //    |
        // +-->

        upDeltaHit = dUHit * dot;

        // FUTURE: Relimit this. Since it's non-trivial, I'm going to leave this for now
        // since it's not super important.
        return pos + uHit + upDeltaHit;
    }

    /// <summary>
    /// Computes the cross product, note that the convention up, right is positive, and down, left is
    /// negative, which maps to a typically counter-clockwise canonical pice of paper.
    /// </summary>
    public static float GCross(Vector2 v0, Vector2 v1) {
        // A positive result means v1 is counter-clockwise from v0. Region.UpdateMinMax sums this
        // over edges (shoelace formula) to get twice the signed area.
        return v0.x * v1.y - v0.y * v1.x;
    }

    public static bool FIntersectSegments(Vector2 pos0, Vector2 pos1, Vector2 pos2, Vector2 pos3,
        out float uHit, out float vHit) {
        if (!FIntersectLines(pos0, pos1, pos2, pos3, out uHit, out vHit)) {
            return false;
        }
        // Parameters may fall outside [0,1] by up to the tolerance, so hits exactly at segment
        // endpoints are not lost to float error.
        if (uHit < -SEGMENT_INTERSECT_TOLERANCE || vHit < -SEGMENT_INTERSECT_TOLERANCE ||
            uHit > 1.0f + SEGMENT_INTERSECT_TOLERANCE || vHit > 1.0f + SEGMENT_INTERSECT_TOLERANCE) {
            return false;
        }
        return true;
    }

    public static bool FIntersectLines(Vector2 pos0, Vector2 pos1, Vector2 pos2, Vector2 pos3,
        out float uHit, out float vHit) {
        // uHit * (pos0 - pos1) = vHit * (pos2 - pos3) + (pos2 - pos0)

        Vector2 dPos01 = pos1 - pos0;
        Vector2 dPos23 = pos3 - pos2;

        // 1st: Check for intersection at all.

        float dxdyCross = dPos01.x * dPos23.y - dPos01.y * dPos23.x;
        // Near-parallel lines are rejected, which also keeps the divisions below away from zero.
        if (Mathf.Abs(dxdyCross) < SEGMENT_INTERSECT_TOLERANCE) {
            uHit = 0.0f;
            vHit = 0.0f;
            // NOTE: Parallel or overlapping lines are reported as a failure.
            return false;
        }

        Vector2 dPos02 = pos0 - pos2;
        float vECross = dPos23.x * dPos02.y - dPos23.y * dPos02.x;
        float uECross = dPos01.x * dPos02.y - dPos01.y * dPos02.x;

        // uHit is the parameter along pos0->pos1 and vHit along pos2->pos3, both 0 at the start
        // point and 1 at the end.
        uHit = vECross / dxdyCross;
        vHit = uECross / dxdyCross;
        return true;
    }

    public static void Rebuild(float w) {
        if (s_pm == null) {
            return;
        }
        s_pm.Refresh(w);
    }

    public static void OnObstacleMoved() {
        if (s_pm == null) {
            return;
        }
        s_pm.OnObstacleMovedInternal();
    }

    void Awake() {
        s_pm = this;
    }

    void OnDestroy() {
        if (s_pm == this) {
            s_pm = null;
        }
    }

    public float DEBUG_CHAIN_SEGMENT_Y = 5.0f;
    public float DEBUG_CHAIN_Y = 10.0f;

	private void Refresh(float width) {
        // Refresh does not rebuild immediately. Update rebuilds on the next frame because the mesh
        // is marked dirty.
        m_w = Mathf.Max(width, 1.0f);
        // CONSIDER: for performance getting the area of the playing field.
        m_fDirty = true;
    }

    public float obstacleInflateDistance = 0.5f;

    void OnObstacleMovedInternal() {
        // Only records the time. Update rebuilds once minAutoRebuildInterval has passed since the
        // last rebuild, which throttles bursts of moves.
        m_tObstacleMoved = ClockState.T(ClockState.Clock.World);
        m_fObstacleMoved = true;
    }

    /// <summary>
    /// NOTE: This algorithm is brute force.
    /// </summary>
    void Update() {
        if (DEBUG_AUTO_POPULATE) {
            DEBUG_AUTO_POPULATE = false;
            if (Waa.instance != null) {
                Refresh(Waa.instance.rightEdge);
            }
        }

        // A move that happened before the last rebuild plus the interval waits until the interval
        // has passed, then triggers a rebuild.
        if (m_fObstacleMoved && ClockState.T(ClockState.Clock.World) >= m_tRebuilt + minAutoRebuildInterval) {
            m_fDirty = true;
        }
        if (!m_fDirty) {
            return;
        }
        m_fDirty = false;
        m_fObstacleMoved = false;
        m_tRebuilt = ClockState.T(ClockState.Clock.World);

        m_aryObs.Clear();
        m_aryReg.Clear();

        Vector2 posInflate = new Vector2(obstacleInflateDistance, obstacleInflateDistance);
        Mm mmWorld;
        mmWorld.min = posInflate;
        // The world box is shrunk by the inflation and, further down, by half the player size, so
        // the region describes where the player's centre may go.
        mmWorld.max = new Vector2(m_w, 384) - posInflate;
        if (PlayerController.instance != null) {
            Vector2 posPlayerExtents = PlayerController.instance.playerSize * 0.5f;
            mmWorld.min = mmWorld.min + posPlayerExtents;
            mmWorld.max = mmWorld.max - posPlayerExtents;
        }

        // Waa.instance is dereferenced here without a check.
        Element[] aElements = Waa.instance.GetComponentsInChildren<Element>();
        for (int i = 0; i < aElements.Length; i++) {
            var el = aElements[i];
            if (el.coll == null) {
                continue;
            }
            var collider = el.coll;
            var bounds = collider.bounds;
            var size = bounds.size;
            // Colliders that are flat in x or z would make zero-width boxes, and these are
            // skipped.
            if (size.x < 0.0001f || size.z < 0.0001f) {
                continue;
            }
            Obstacle obstacle;
            obstacle.mm.min
                = PosXz(bounds.min) - posInflate;
            obstacle.mm.max
                = PosXz(bounds.max) + posInflate;
            m_aryObs.Add(obstacle);
        }

        ClutterSystem[] aCs = Waa.instance.GetComponentsInChildren<ClutterSystem>();
        for (int i = 0; i < aCs.Length; i++) {
            ClutterSystem clut = aCs[i];
            Collider[] aColl = clut.GetComponentsInChildren<Collider>();
            for (int j = 0; j < aColl.Length; j++) {
                Collider coll = aColl[j];
                if (coll == null) {
                    continue;
                }
                var bounds = coll.bounds;
                var size = bounds.size;
                if (size.x < 0.0001f || size.z < 0.0001f) {
                    continue;
                }
                Obstacle obstacle;
                obstacle.mm.min
                    = PosXz(bounds.min) - posInflate;
                obstacle.mm.max
                    = PosXz(bounds.max) + posInflate;
                m_aryObs.Add(obstacle);
            }
        }
        
        MakeChains(mmWorld, m_aryObs);
    }

    List<ChainSeg> m_aryCsLast;

    /// <summary>
    /// Partitions all space outside of the worldspace, and not inside isolated obstacles
    /// by their bounding boxes. We describe all walkable navigation space by counter-clockwise
    /// space/segments. Obstacles are described by clockwise segments/spaces.
    /// </summary>
    /// <param name="mmWorld"></param>
    /// <param name="aryObsIn"></param>
    private void MakeChains(Mm mmWorld, List<Obstacle> aryObsIn) {
        const float SEGMENT_TOUCH_EPS = 0.0001f;

        // (1) @Performance BAD Remove obstacles that are totally contained by another obstacle.
        for (int i = aryObsIn.Count - 1; i >= 0; i--) {
            Obstacle obs = aryObsIn[i];
            for (int j = aryObsIn.Count - 1; j >= 0; j--) {
                if (j == i) {
                    continue;
                }
                Obstacle obsOther = aryObsIn[j];
                if (obsOther.mm.FContains(obs.mm)) {
                    aryObsIn[i] = aryObsIn[aryObsIn.Count - 1];
                    aryObsIn.RemoveAt(aryObsIn.Count - 1);
                    break;
                }
            }
        }


        List<ChainSeg> aCs = new List<ChainSeg>();
        ChainSeg[] aCsTemp = new ChainSeg[3];

        // (2) For each obstacle, make the encapsulating rectangle,
        // and clip the encapsulated edges by all other obstacles.
        for (int i = 0; i < aryObsIn.Count; i++) {
            Obstacle obs = aryObsIn[i];
            int nBase = aCs.Count;
            ChainSeg cs;
            // Starting at the (max.x, min.y) corner, the loop walks (min.x,min.y), (min.x,max.y),
            // (max.x,max.y) and back. In x-right, z-up space that order is clockwise, which marks
            // the obstacle's outline as an obstacle.
            cs.pos1 = new Vector2(obs.mm.max.x, obs.mm.min.y);
            for (int j = 0; j < 4; j++) {
                cs.pos0 = cs.pos1;
                cs.pos1.x = j/2 == 0 ? obs.mm.min.x : obs.mm.max.x;
                cs.pos1.y = (j+1)/2 == 1 ? obs.mm.max.y : obs.mm.min.y;
                aCs.Add(cs);
            }
            for (int j = 0; j < aryObsIn.Count; j++) {
                if (j == i) {
                    continue;
                }
                var obsOther = aryObsIn[j];
                if (!obs.mm.FTouches(obsOther.mm)) {
                    continue;
                }
                // Iterating downward lets pieces appended at the end avoid being clipped again by
                // the same box, and RemoveAt(k) does not shift unvisited items.
                for (int k = aCs.Count - 1; k >= nBase; k--) {
                    cs = aCs[k];
                    int cClip = cs.CcsClip(obsOther.mm, aCsTemp, fInverse:false);
                    if (cClip == 0) {
                        aCs.RemoveAt(k);
                    } else {
                        aCs[k] = aCsTemp[0];
                        for (int l = 1; l < cClip; l++) {
                            aCs.Add(aCsTemp[l]);
                        }
                    }
                }
            }
        }

        // (3) Clip the inverse of all segments by the world bounds, excluding any that poke into obstacles.
        for (int k = aCs.Count - 1; k >= 0; k--) {
            ChainSeg cs = aCs[k];
            int cClip = cs.CcsClip(mmWorld, aCsTemp, fInverse:true);
            if (cClip == 0) {
                aCs.RemoveAt(k);
            } else {
                aCs[k] = aCsTemp[0];
                for (int l = 1; l < cClip; l++) {
                    aCs.Add(aCsTemp[l]);
                }
            }
        }

        // (4) Connect together the perimeter chain segments to make paths.
        ChainSeg csWorld;
        // The world outline runs (min.x,max.y), (max.x,max.y), (max.x,min.y), (min.x,min.y). Its
        // winding is the opposite of the obstacle outlines, and it is then cut by every obstacle,
        // so walkable space has its own orientation.
        csWorld.pos1 = new Vector2(mmWorld.min.x, mmWorld.max.y);
        int nBasePerimeter = aCs.Count;
        for (int i = 0; i < 4; i++) {
            csWorld.pos0 = csWorld.pos1;
            csWorld.pos1.x = (i+1)/2 == 1 ? mmWorld.max.x : mmWorld.min.x;
            csWorld.pos1.y = i/2 == 0 ? mmWorld.min.y : mmWorld.max.y;
            aCs.Add(csWorld);
        }
        for (int i = 0; i < aryObsIn.Count; i++) {
            // NOTE: This code is duplicated because we always add the world region.
            Obstacle obs = aryObsIn[i];
            for (int k = aCs.Count - 1; k >= nBasePerimeter; k--) {
                ChainSeg cs = aCs[k];
                int cClip = cs.CcsClip(obs.mm, aCsTemp, fInverse:false);
                if (cClip == 0) {
                    aCs.RemoveAt(k);
                } else {
                    aCs[k] = aCsTemp[0];
                    for (int l = 1; l < cClip; l++) {
                        aCs.Add(aCsTemp[l]);
                    }
                }
            }
        }

        // A copy of the unjoined segments is kept only for gizmo drawing.
        m_aryCsLast = new List<ChainSeg>(aCs);

        // Given that we know the intersection of all passable regions with the (world, obstacle) bounding
        // boxes, group the points together quickly.
        while (aCs.Count > 0) {
            ChainSeg csLast = aCs[aCs.Count - 1];
            aCs.RemoveAt(aCs.Count - 1);
            Region reg = Region.New;
            reg.points.Add(csLast.pos0);
            while (true) {
                reg.points.Add(csLast.pos1);
                int iCsNext = -1;
                for (int i = aCs.Count - 1; i >= 0; i--) {
                    ChainSeg csNext = aCs[i];
                    Vector2 dPos = csNext.pos0 - csLast.pos1;
                    if (dPos.sqrMagnitude < SEGMENT_TOUCH_EPS) {
                        iCsNext = i;
                        break;
                    }
                }
                if (iCsNext < 0) {
                    // Found a region with no return, this shouldn't ever be possible
                    // since we've mathematically verified this earlier.
                    break;
                }
                csLast = aCs[iCsNext];
                aCs.RemoveAt(iCsNext);
                if ((csLast.pos1 - reg.points[0]).sqrMagnitude < SEGMENT_TOUCH_EPS) {
                    break;
                }
            }
            // Chains with fewer than 4 points cannot form a rectangle-like region and are dropped.
            if (reg.points.Count < 4) {
                if (reg.points.Count == 3) {
                    // NOTE: Technically this state happens because a rectangle
                    // was clipped by a rectangle perfectly.
                }
            } else {
                // Snapping comes before UpdateMinMax so that the bounds and orientation are
                // computed from the snapped points.
                reg.Rectangularize();
                reg.UpdateMinMax();
                m_aryReg.Add(reg);
            }
        }
    }

    static Vector2 PosXz(Vector3 pos) {
        Vector2 posXz;
        posXz.x = pos.x;
        posXz.y = pos.z;
        return posXz;
    }

    static Vector3 PosXzAndY(Vector2 posXz, float y) {
        Vector3 pos;
        pos.x = posXz.x;
        pos.y = y;
        pos.z = posXz.y;
        return pos;
    }

    void OnDrawGizmos() {
        if (m_aryObs != null && m_aryObs.Count > 0) {
            Gizmos.color = Color.magenta;
            for (int i = 0; i < m_aryObs.Count; i++) {
                Obstacle obs = m_aryObs[i];
                Vector3 min = PosXzAndY(obs.mm.min, 0.0f);
                Vector3 max = PosXzAndY(obs.mm.max, 0.0f);
                Gizmos.DrawWireCube((min + max) * 0.5f, max - min);
            }
        }

        if (m_aryCsLast != null && m_aryCsLast.Count > 0) {
            Gizmos.color = Color.yellow;
            for (int i = 0; i < m_aryCsLast.Count; i++) {
                var cs = m_aryCsLast[i];
                Vector3 pos0 = PosXzAndY(cs.pos0, DEBUG_CHAIN_SEGMENT_Y);
                Vector3 pos1 = PosXzAndY(cs.pos1, DEBUG_CHAIN_SEGMENT_Y + 1.0f);
                Gizmos.DrawLine(pos0, pos1);
            }
        }

        if (m_aryReg != null && m_aryReg.Count > 0) {
            for (int i = 0; i < m_aryReg.Count; i++) {
                Region reg = m_aryReg[i];
                if (reg.points.Count == 0) {
                    continue;
                }
                Gizmos.color = reg.isCcw ? Color.green : Color.red;

                // Each region is drawn at its own height so overlapping outlines stay visible.
                Vector3 pos0 = PosXzAndY(reg.points[reg.points.Count - 1], DEBUG_CHAIN_Y + i);
                for (int j = 0; j < reg.points.Count; j++) {
                    Vector3 pos1 = PosXzAndY(reg.points[j], DEBUG_CHAIN_Y + i);
                    Gizmos.DrawLine(pos0, pos1);
                    pos0 = pos1;
                }
            }
        }
    }
}
