/*
 * Builds a 2D walkability map on the world XZ plane from axis-aligned obstacle boxes and uses it
 * to clamp and redirect movement. A rebuild is requested through Rebuild or throttled
 * obstacle-move notices and runs in Update. It gathers inflated collider bounds, cuts their edges
 * and the world box's edges against each other into ChainSeg pieces, and links the pieces into
 * Region loops. Counterclockwise loops are walkable areas and clockwise loops are obstacle
 * outlines. The static queries RegionForPoint, PosNearest and PosLimit read these loops through
 * the single s_pm instance set in Awake, and PosLimit slides a move along the first edge it hits.
 */
using System.Collections.Generic;
using UnityEngine;

public class PathMesh : MonoBehaviour
{
    /// <summary>
    /// One-shot switch: Update clears it and, if Waa.instance exists, queues a rebuild using its
    /// rightEdge as the world width.
    /// </summary>
    public bool DEBUG_AUTO_POPULATE = false;
    // hacky singleton
    static PathMesh s_pm;

    /// <summary>
    /// Axis-aligned box in the XZ plane, stored as a 2D min/max pair; both tests treat shared
    /// borders as inside.
    /// </summary>
    struct Mm
    {
        public Vector2 min;
        public Vector2 max;
        /// <summary>
        /// Counts mere contact as overlap: boxes spanning x 0..1 and 1..2 still touch, because only
        /// a strict gap on some axis returns false.
        /// </summary>
        public bool FTouches(Mm mm)
        {
            if (max.x < mm.min.x
                || mm.max.x < min.x
                || max.y < mm.min.y
                || mm.max.y < min.y)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// True when mm lies wholly inside this box, borders included, so an identical box counts
        /// as contained.
        /// </summary>
        public bool FContains(Mm mm)
        {
            if (mm.min.x < min.x
                || mm.max.x > max.x
                || mm.min.y < min.y
                || mm.max.y > max.y)
            {
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// A polygon loop built by MakeChains; points are in order with an implied edge from the last
    /// point back to the first, mm is filled by UpdateMinMax, and isCcw marks a walkable area
    /// (true) versus an obstacle outline (false).
    /// </summary>
    struct Region
    {
        public List<Vector2> points;
        public Mm mm;
        public bool isCcw;
        /// <summary>
        /// Builds a fresh region with its own empty list on every read, so regions never share a
        /// points list.
        /// </summary>
        public static Region New
        {
            get
            {
                Region reg;
                reg.points = new List<Vector2>();
                reg.mm.min = Vector2.zero;
                reg.mm.max = Vector2.zero;
                reg.isCcw = true;
                return reg;
            }
        }
        /// <summary>
        /// Each point copies the previous point's x or y when within k_deltaApproxEpsilon of it,
        /// making near-vertical or near-horizontal edges exact: prev (3.0, 5.0) and pos (3.005,
        /// 8.0) give pos (3.0, 8.0). The first point is compared against the last point as it was
        /// before this pass.
        /// </summary>
        public void Rectangularize()
        {
            if (points.Count == 0)
            {
                return;
            }
            // simple approach that leaves diagonals: walk the edges - turn on the x adjustment every time the y changes
            Vector2 posPrev = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 pos = points[i];
                if (Mathf.Abs(pos.x - posPrev.x) < k_deltaApproxEpsilon)
                    pos.x = posPrev.x;
                if (Mathf.Abs(pos.y - posPrev.y) < k_deltaApproxEpsilon)
                    pos.y = posPrev.y;
                points[i] = pos;
                posPrev = pos;
            }
        }
        /// <summary>
        /// Computes the bounding box and twice the signed area (shoelace sum) in one pass; a
        /// positive sum means counterclockwise with x right and z up. For (0,1),(0,0),(1,0),(1,1)
        /// the sum is 2, so isCcw is true.
        /// </summary>
        public void UpdateMinMax()
        {
            if (points.Count == 0)
            {
                return;
            }
            Vector2 posPrev = points[points.Count - 1];
            mm.min = posPrev;
            mm.max = posPrev;
            float cross = 0;
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 pos = points[i];
                mm.min = Vector2.Min(mm.min, pos);
                mm.max = Vector2.Max(mm.max, pos);
                cross += posPrev.x * pos.y - posPrev.y * pos.x;
                posPrev = pos;
            }
            isCcw = cross > 0;
        }
        /// <summary>
        /// Inside test that discards the distance to the nearest crossing.
        /// </summary>
        public bool FContains(Vector2 pos)
        {
            float sNearestHit;
            return FContains(pos, out sNearestHit);
        }
        /// <summary>
        /// note! "left" here depends on winding order - so it's actually perpendicular right of the direction of the winding
        /// </summary>
        public bool FContains(Vector2 pos, out float sNearestLeft)
        {
            // Stays float.MaxValue when the point is outside the bounds or no edge crosses to its
            // left.
            sNearestLeft = float.MaxValue;
            // Cheap inclusive bounding-box rejection before the per-edge scan.
            if (pos.x < mm.min.x || pos.x > mm.max.x || pos.y < mm.min.y || pos.y > mm.max.y)
            {
                return false;
            }
            // cast left by one ray -- count number of hits
            int nHits = 0;
            // Even-odd rule with a ray toward -x: each edge whose y span holds pos.y is crossed at
            // some x, and only crossings at or left of pos count.
            Vector2 posPrev = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 pos1 = points[i];
                // The half-open span [min, max) counts a vertex shared by two edges once and skips
                // horizontal edges entirely, which also keeps the division below from dividing by
                // zero.
                if (pos.y >= Mathf.Min(pos1.y, posPrev.y) && pos.y < Mathf.Max(pos1.y, posPrev.y))
                {
                    float u = (pos.y - posPrev.y) / (pos1.y - posPrev.y);
                    float x = posPrev.x + (pos1.x - posPrev.x) * u;
                    if (pos.x >= x)
                    {
                        nHits++;
                        // Distance to the closest counted crossing; RegionForPoint uses it to
                        // choose between loops that both enclose the point.
                        sNearestLeft = Mathf.Min(sNearestLeft, pos.x - x);
                    }
                }
                posPrev = pos1;
            }
            // An odd count means inside, e.g. a single crossing to the left of a point within a
            // rectangle.
            return nHits % 2 == 1;
        }
        public Vector2 PosNearestWalkable(Vector2 pos)
        {
            bool fMoved;
            return PosNearestWalkable(pos, out fMoved);
        }
        /// <summary>
        /// Returns pos unchanged when it is already walkable for this loop, otherwise the closest
        /// point on the loop's boundary; the result lies on the edge itself, not pushed inside.
        /// </summary>
        public Vector2 PosNearestWalkable(Vector2 pos, out bool fMoved)
        {
            fMoved = false;
            if (points.Count == 0)
            {
                return pos;
            }
            // Walkable means inside a counterclockwise loop or outside a clockwise one, so
            // comparing the inside test to isCcw covers both kinds.
            if (FContains(pos) == isCcw)
            {
                return pos;
            }
            // it's currently nearby due to collider inflation or origin point quirks, check for what's closest nearby
            Vector2 posNearest = pos;
            float sNearest = float.MaxValue;
            Vector2 pos0 = points[points.Count - 1];
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 pos1 = points[i];
                Vector2 dPos = pos1 - pos0;
                float dPos2 = Vector2.Dot(dPos, dPos);
                Vector2 posT;
                // Edges with squared length at most SEGMENT_INTERSECT_TOLERANCE (length 0.001) are
                // treated as their start point to avoid dividing by a near-zero length.
                if (dPos2 <= SEGMENT_INTERSECT_TOLERANCE)
                {
                    posT = pos0;
                }
                else
                {
                    // u projects pos onto the edge's line; Vector2.Lerp clamps it to [0,1], so
                    // posT is the closest point on the segment. Example: edge (0,0)-(4,0) and pos
                    // (6,1) give u 1.5, clamped to (4,0).
                    float u = Vector2.Dot(pos - pos0, dPos) / dPos2;
                    posT = Vector2.Lerp(pos0, pos1, u);
                }
                float s = (posT - pos).sqrMagnitude;
                if (s < sNearest)
                {
                    sNearest = s;
                    posNearest = posT;
                    // The first finite distance sets fMoved, so it stays false only on the early
                    // returns above.
                    fMoved = true;
                }
                pos0 = pos1;
            }
            return posNearest;
        }
        /// <summary>
        /// Finds the first edge that the move from pos to pos+dPos crosses out of walkable space
        /// and returns the distance to it, or float.MaxValue for none. pos0 and pos1 are that
        /// edge's ends in loop order (the move's end point when nothing is hit), and the reflex
        /// flags report whether each end's neighbouring vertex lies back against the direction of
        /// travel.
        /// </summary>
        public float SGetHitSegment(Vector2 pos, Vector2 dPos, out Vector2 pos0, out Vector2 pos1, out bool fPos0Reflex, out bool fPos1Reflex)
        {
            pos0 = pos + dPos;
            pos1 = pos0;
            fPos0Reflex = false;
            fPos1Reflex = false;
            if (points.Count == 0)
            {
                return float.MaxValue;
            }
            // Segment hits have u at most 1.000001, so 2 is above any real hit and means none yet.
            float sBest = 2f;
            int iPos0 = -1, iPos1 = -1;
            int iPos0Prev = points.Count - 1;
            Vector2 pos0Prev = points[iPos0Prev];
            for (int iPos0Cur = 0; iPos0Cur < points.Count; iPos0Cur++)
            {
                Vector2 pos0Cur = points[iPos0Cur];
                // Only edges with dPos to their right count: edge (1,0) with dPos (0,-1) gives
                // cross -1. That is leaving a counterclockwise loop or entering a clockwise one,
                // so moving back into walkable space never registers a hit.
                if (PathMesh.GCross(pos0Cur - pos0Prev, dPos) < 0.0f)
                {
                    float uHit, vHit;
                    if (PathMesh.FIntersectSegments(pos, pos + dPos, pos0Prev, pos0Cur, out uHit, out vHit))
                    {
                        if (uHit < sBest)
                        {
                            sBest = uHit;
                            iPos0 = iPos0Prev;
                            iPos1 = iPos0Cur;
                        }
                    }
                }
                iPos0Prev = iPos0Cur;
                pos0Prev = pos0Cur;
            }
            if (iPos0 < 0 || iPos1 < 0)
            {
                return float.MaxValue;
            }
            pos0 = points[iPos0];
            pos1 = points[iPos1];
            // Neighbours use wraparound indexing because the loop is closed.
            var pos0Prev2 = points[(iPos0 + points.Count - 1) % points.Count];
            var pos1Next = points[(iPos1 + 1) % points.Count];
            // A negative dot means the vertex before pos0 lies behind pos0 relative to dPos; the
            // next line applies the same test to the vertex after pos1.
            fPos0Reflex = Vector2.Dot(dPos, pos0Prev2 - pos0) < 0;
            fPos1Reflex = Vector2.Dot(dPos, pos1Next - pos1) < 0;
            // uHit is a fraction of dPos, so scaling by its length turns it into a distance.
            return dPos.magnitude * sBest;
        }
    }
    // lots of range checking code to avoid having to distinguish horizontal and vertical chain segments
    struct ChainSeg
    {
        // note! the chain is defined to be clockwise!
        public Vector2 pos0;
        public Vector2 pos1;
        /// <summary>
        /// Clips this axis-aligned segment against box mm, writing up to three pieces into aCs
        /// (which must hold at least 3) and returning the count. Normal mode keeps the parts
        /// outside mm; fInverse keeps only the part inside. The segment must be horizontal or
        /// vertical, since only one axis of mm is used for the cut.
        /// </summary>
        public int CcsClip(Mm mm, ChainSeg[] aCs, bool fInverse)
        {
            Mm mmSeg;
            mmSeg.min = Vector2.Min(this.pos0, this.pos1);
            mmSeg.max = Vector2.Max(this.pos0, this.pos1);
            if (mm.FContains(mmSeg))
            {
                // clipped entirely
                if (fInverse)
                {
                    aCs[0] = this;
                    return 1;
                }
                return 0;
            }
            if (!mm.FTouches(mmSeg))
            {
                // didn't intersect at all - no change
                if (fInverse)
                {
                    return 0;
                }
                aCs[0] = this;
                return 1;
            }
            float u0, u1;
            bool fConnect;
            // Vertical segment: u0 and u1 are the fractions along it where it meets mm's bottom
            // and top. Example: (2,0)-(2,10) against y 3..6 gives u0 0.3 and u1 0.6.
            if (pos0.x == pos1.x)
            {
                // check against min/max y
                u0 = (mm.min.y - pos0.y) / (pos1.y - pos0.y);
                u1 = (mm.max.y - pos0.y) / (pos1.y - pos0.y);
                // if clipping against a corner, splice down or up instead of just leaving a stub
                fConnect = (pos0.x == mm.min.x || pos0.x == mm.max.x);
            }
            else
            {
                // check against min/max x
                u0 = (mm.min.x - pos0.x) / (pos1.x - pos0.x);
                u1 = (mm.max.x - pos0.x) / (pos1.x - pos0.x);
                fConnect = (pos0.y == mm.min.y || pos0.y == mm.max.y);
            }
            // Sorting makes u0 the cut nearer pos0 whichever way the segment runs: (2,10)-(2,0)
            // against y 3..6 gives 0.7 and 0.4, swapped to 0.4 and 0.7.
            if (u0 > u1)
            {
                float uSwap = u0;
                u0 = u1;
                u1 = uSwap;
            }
            if (fInverse)
            {
                // After the swap this only catches u0 equal to u1, a zero-length overlap.
                if (u1 <= u0)
                {
                    // no intersection, not inverted
                    return 0;
                }
                // Clamping keeps the piece within the original segment when mm extends past either
                // end.
                u0 = Mathf.Max(u0, 0);
                u1 = Mathf.Min(u1, 1);
                aCs[0].pos0 = Vector2.Lerp(pos0, pos1, u0);
                aCs[0].pos1 = Vector2.Lerp(pos0, pos1, u1);
                return 1;
            }
            // u0 at or below 0 means mm covers the segment's start.
            if (u0 <= 0f)
            {
                if (u1 >= 1f)
                {
                    // segment clipped entirely
                    return 0;
                }
                // clipped the start point
                aCs[0].pos0 = Vector2.Lerp(pos0, pos1, u1);
                aCs[0].pos1 = pos1;
                // On mm's border the covered part is kept as its own piece, so the segment is
                // split at the cut rather than shortened, leaving an endpoint at mm's corner for
                // the loop linking in MakeChains to meet.
                if (fConnect)
                {
                    aCs[1].pos0 = pos0;
                    aCs[1].pos1 = aCs[0].pos0;
                    return 2;
                }
                return 1;
            }
            if (u1 >= 1f)
            {
                // clipped the end point
                aCs[0].pos0 = pos0;
                aCs[0].pos1 = Vector2.Lerp(pos0, pos1, u0);
                if (fConnect)
                {
                    aCs[1].pos0 = aCs[0].pos1;
                    aCs[1].pos1 = pos1;
                    return 2;
                }
                return 1;
            }
            // split in two
            aCs[0].pos0 = pos0;
            aCs[0].pos1 = Vector2.Lerp(pos0, pos1, u0);
            aCs[1].pos0 = Vector2.Lerp(pos0, pos1, u1);
            aCs[1].pos1 = pos1;
            if (fConnect)
            {
                aCs[2].pos0 = aCs[0].pos1;
                aCs[2].pos1 = aCs[1].pos0;
                return 3;
            }
            return 2;
        }
    }
    /// <summary>
    /// An inflated collider footprint; only its box is used.
    /// </summary>
    struct Obstacle
    {
        public Mm mm;
    }

    /// <summary>
    /// Set by Refresh and by throttled obstacle moves; Update rebuilds on the first frame it sees
    /// it set.
    /// </summary>
    bool m_fDirty = false;
    /// <summary>
    /// Set by OnObstacleMoved; becomes a rebuild only once minAutoRebuildInterval world seconds
    /// have passed since m_tRebuilt.
    /// </summary>
    bool m_fObstacleMoved = false;
    /// <summary>
    /// World clock time of the last rebuild.
    /// </summary>
    double m_tRebuilt = 0;
    /// <summary>
    /// World width along x for the walkable box, at least 1 once Refresh has run.
    /// </summary>
    float m_w = 0;
    public float minAutoRebuildInterval = 0.2f;
    /// <summary>
    /// Obstacle boxes from the last rebuild, with contained boxes removed in place by MakeChains;
    /// also drawn as gizmos.
    /// </summary>
    List<Obstacle> m_aryObs = new List<Obstacle>();
    /// <summary>
    /// Every loop from the last rebuild; region numbers returned by RegionForPoint are indices into
    /// this list and are invalidated by each rebuild.
    /// </summary>
    List<Region> m_aryReg = new List<Region>();
    /// <summary>
    /// Grows each obstacle box and shrinks the world box by this amount on every side.
    /// </summary>
    public float obstacleInflateDistance = 0.5f;
    /// <summary>
    /// With no PathMesh it returns 0 so callers see a single region; PosNearest and PosLimit
    /// likewise return early when s_pm is null.
    /// </summary>
    public static int RegionForPoint(Vector3 pos)
    {
        if (s_pm == null)
        {
            // this doesn't have a pathmesh, so everything is 'walkable' / do whatever you want to do
            return 0;
        }
        return RegionForPoint(PosXz(pos));
    }
    /// <summary>
    /// Requires s_pm to be set. Returns the counterclockwise loop containing pos with the nearest
    /// crossing to its left, else the counterclockwise loop whose boundary is closest, else -1 when
    /// there are none.
    /// </summary>
    public static int RegionForPoint(Vector2 pos)
    {
        float sNearest = float.MaxValue;
        int iNearest = -1;
        for (int i = 0; i < s_pm.m_aryReg.Count; i++)
        {
            Region reg = s_pm.m_aryReg[i];
            // Obstacle outlines are skipped; only walkable loops can be a point's region.
            if (!reg.isCcw)
            {
                continue;
            }
            float s;
            if (reg.FContains(pos, out s))
            {
                if (s < sNearest)
                {
                    sNearest = s;
                    iNearest = i;
                }
            }
        }
        if (iNearest >= 0)
        {
            return iNearest;
        }
        // not inside a walkable region: get the nearest walkable region
        float sBest = float.MaxValue;
        int iBest = -1;
        for (int i = 0; i < s_pm.m_aryReg.Count; i++)
        {
            Region reg = s_pm.m_aryReg[i];
            if (!reg.isCcw)
            {
                continue;
            }
            // Outside this loop, so posT is on its boundary; squared distances are enough for the
            // comparison.
            Vector2 posT = reg.PosNearestWalkable(pos);
            float s = (posT - pos).sqrMagnitude;
            if (s < sBest)
            {
                sBest = s;
                iBest = i;
            }
        }
        return iBest;
    }
    /// <summary>
    /// Keeps the input height; only x and z are corrected.
    /// </summary>
    public static Vector3 PosNearest(Vector3 pos, int nRegion)
    {
        if (s_pm == null)
        {
            return pos;
        }
        if (nRegion < 0 || nRegion >= s_pm.m_aryReg.Count)
        {
            return pos;
        }
        return PosXzAndY(PosNearest(PosXz(pos), nRegion), pos.y);
    }
    /// <summary>
    /// Moves pos onto region nRegion's boundary when it is outside it; when it is already inside,
    /// falls through to obstacle outlines so a point inside an obstacle is pushed to that
    /// obstacle's edge. An out-of-range region leaves pos unchanged.
    /// </summary>
    public static Vector2 PosNearest(Vector2 pos, int nRegion)
    {
        if (s_pm == null)
        {
            return pos;
        }
        if (nRegion < 0 || nRegion >= s_pm.m_aryReg.Count)
        {
            return pos;
        }
        bool fMoved;
        Vector2 posT = s_pm.m_aryReg[nRegion].PosNearestWalkable(pos, out fMoved);
        if (fMoved)
        {
            return posT;
        }
        // hmm, it's obstructed...try other regions
        for (int i = 0; i < s_pm.m_aryReg.Count; i++)
        {
            Region reg = s_pm.m_aryReg[i];
            // Only clockwise loops are tried, and the first one in list order that moves pos wins,
            // not the nearest.
            if (reg.isCcw)
            {
                continue;
            }
            posT = reg.PosNearestWalkable(pos, out fMoved);
            if (fMoved)
            {
                return posT;
            }
        }
        return pos;
    }
    /// <summary>
    /// Works in XZ and gives the result the starting height.
    /// </summary>
    public static Vector3 PosLimit(Vector3 pos, Vector3 dPos, int nRegion = -1)
    {
        Vector2 posXz = PosXz(pos);
        Vector2 dPosXz = PosXz(dPos);
        Vector2 posXzDest = PosLimit(posXz, dPosXz, nRegion);
        return PosXzAndY(posXzDest, pos.y);// oversimplification, needs to conform to the shape of the region in Y when on ramps etc.
    }
    /// <summary>
    /// Casts the move against walkable loop nRegion and every obstacle outline, skipping other
    /// walkable loops, and keeps the nearest hit with its edge and corner flags. Returns false when
    /// nothing is hit, leaving sBest at float.MaxValue.
    /// </summary>
    static bool FGetFirstHit(Vector2 pos, Vector2 dPos, int nRegion, out float sBest, out Vector2 pos0Best, out Vector2 pos1Best, out bool fPos0ReflexBest, out bool fPos1ReflexBest)
    {
        sBest = float.MaxValue;
        pos0Best = Vector2.zero;
        pos1Best = Vector2.zero;
        fPos0ReflexBest = false;
        fPos1ReflexBest = false;
        for (int i = 0; i < s_pm.m_aryReg.Count; i++)
        {
            Region reg = s_pm.m_aryReg[i];
            if (reg.isCcw && i != nRegion)
            {
                continue;
            }
            Vector2 pos0, pos1;
            bool fPos0Reflex, fPos1Reflex;
            float s = reg.SGetHitSegment(pos, dPos, out pos0, out pos1, out fPos0Reflex, out fPos1Reflex);
            if (s < sBest)
            {
                sBest = s;
                pos0Best = pos0;
                pos1Best = pos1;
                fPos0ReflexBest = fPos0Reflex;
                fPos1ReflexBest = fPos1Reflex;
            }
        }
        if (sBest == float.MaxValue)
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// Returns where a move of dPos from pos ends: the full destination if unobstructed, otherwise
    /// the hit point plus the remaining motion projected along the edge hit, with a snap toward a
    /// vertical edge's ends for moves along x. nRegion -1 means the region is found from pos.
    /// </summary>
    public static Vector2 PosLimit(Vector2 pos, Vector2 dPos, int nRegion = -1, bool fRelimit = true)
    {
        // Moves shorter than 0.001 skip collision entirely and are applied as given.
        if (dPos.sqrMagnitude < SEGMENT_INTERSECT_TOLERANCE)
        {
            return pos + dPos;
        }
        // Without a PathMesh no movement is allowed and pos comes back unchanged.
        if (s_pm == null)
        {
            return pos;
        }
        // start by getting the destination position
        if (nRegion < 0)
        {
            nRegion = RegionForPoint(pos);
        }
        if (nRegion < 0 || nRegion >= s_pm.m_aryReg.Count)
        {
            // in no region or could not find a region (shouldn't happen)
            return pos;
        }
        Vector2 pos0Best;
        Vector2 pos1Best;
        bool fPos0ReflexBest;
        bool fPos1ReflexBest;
        float sBest;
        if (!FGetFirstHit(pos, dPos, nRegion, out sBest, out pos0Best, out pos1Best, out fPos0ReflexBest, out fPos1ReflexBest))
        {
            // no hits (shouldn't happen)
            return pos + dPos;
        }
        // Length of the requested move, reused to scale the hit distance and redirected moves.
        float mDPosLen = dPos.magnitude;

        // The assist applies only when the move is along x alone and the hit edge runs along z
        // (vertical in this 2D view).
        if (Mathf.Abs(dPos.y) < 0.0001f && Mathf.Abs(pos0Best.x - pos1Best.x) < 0.0001f)
        {
            // is about to hit a vertical segment - magnetize to the end of the segment to provide a bit of magnetic assistance
            float yMove = fPos0ReflexBest ? -1000 : -0.25f;
            float yMove2 = fPos1ReflexBest ? 1000 : 0.25f;
            // Flip signs so each target still lies beyond its own end when pos0 is the upper end.
            if (pos0Best.y > pos1Best.y)
            {
                yMove = -yMove;
                yMove2 = -yMove2;
            }
            Vector2 pos0MoveDown = pos0Best;
            pos0MoveDown.y += yMove;
            Vector2 pos1MoveUp = pos1Best;
            pos1MoveUp.y += yMove2;
            // The target nearer pos in y wins. Example: pos (0,5), move (2,0), edge x=1 from y 0
            // to 6: targets at y -0.25 and 6.25, dy 5.25 and 1.25, so (1,6.25) is chosen.
            float dy0 = Mathf.Abs(pos0MoveDown.y - pos.y);
            float dy1 = Mathf.Abs(pos1MoveUp.y - pos.y);
            Vector2 posMove;
            float dyNearest;
            if (dy0 < dy1)
            {
                posMove = pos0MoveDown;
                dyNearest = dy0;
            }
            else
            {
                posMove = pos1MoveUp;
                dyNearest = dy1;
            }
            // Within 15 units in y the move is redirected toward the target at its original
            // length. Continuing the example: d is (1,1.25) with length about 1.6, less than the
            // move's 2, so PosLimit reruns with about (1.25,1.56).
            if (dyNearest <= MAGNETIC_ASSIST_DISTANCE)
            {
                Vector2 d = posMove - pos;
                float m2 = d.sqrMagnitude;
                if (m2 > 0.0001f)
                {
                    float m = d.magnitude;
                    if (mDPosLen < m)
                    {
                        // not going to magnetize after all
                        return pos + d * mDPosLen / m;
                    }
                    // The rerun passes fRelimit false, so a second assist ends here instead of
                    // recursing again.
                    if (!fRelimit)
                    {
                        return pos + d;
                    }
                    // limit movement toward/away from edge now - don't proceed after snap as it will cause an infinite loop
                    return PosLimit(pos, (Vector2)((Vector3)d * mDPosLen / m), nRegion, fRelimit: false);
                }
            }
        }

        // dPosBlocked reaches exactly to the hit, and the rest is projected onto the edge
        // direction to slide. Example: pos (0,0), move (2,2), edge (5,1) to (-5,1): hit at (1,1),
        // remainder (1,1), direction (-1,0), cPar -1, result (2,1).
        Vector2 dPosBlocked = dPos * sBest / mDPosLen;
        Vector2 dPosMove = dPos - dPosBlocked;
        Vector2 dirEdge = (pos1Best - pos0Best).normalized;
        float cPar = Vector2.Dot(dPosMove, dirEdge);
        // Sliding toward pos0 past a reflex corner stops at that corner; otherwise the slide
        // continues along the edge's line by the full projected amount.
        if (cPar < 0)
        {
            if (fPos0ReflexBest)
            {
                float mToEnd = (pos0Best - (pos + dPosBlocked)).magnitude;
                if (-cPar > mToEnd)
                {
                    return pos0Best;
                }
            }
        }
        else if (fPos1ReflexBest)
        {
            // Same rule for sliding toward pos1.
            float mToEnd = (pos1Best - (pos + dPosBlocked)).magnitude;
            if (cPar > mToEnd)
            {
                return pos1Best;
            }
        }
        dPosMove = dirEdge * cPar;
        // The result lies on the hit edge's line, with no offset back into walkable space.
        return pos + dPosBlocked + dPosMove;
    }
    /// <summary>
    /// Queues a rebuild for world width w; the work happens in the next Update.
    /// </summary>
    public static void Rebuild(float w)
    {
        if (s_pm == null)
        {
            return;
        }
        s_pm.Refresh(w);
    }
    /// <summary>
    /// Requests a throttled rebuild; repeated calls before it runs just set the same flag.
    /// </summary>
    public static void OnObstacleMoved()
    {
        if (s_pm == null)
        {
            return;
        }
        s_pm.OnObstacleMovedInternal();
    }
    /// <summary>
    /// The most recently awakened PathMesh becomes the one all static queries use.
    /// </summary>
    private void Awake()
    {
        s_pm = this;
    }
    /// <summary>
    /// Clears the static reference only when it is this instance, so destroying an older one does
    /// not disconnect a newer one.
    /// </summary>
    private void OnDestroy()
    {
        if (s_pm == this)
        {
            s_pm = null;
        }
    }
    /// <summary>
    /// Widths below 1 are raised to 1.
    /// </summary>
    void Refresh(float width)
    {
        m_w = Mathf.Max(width, 1);// sanity
        m_fDirty = true;
    }
    void OnObstacleMovedInternal()
    {
        m_fObstacleMoved = true;
    }
    /// <summary>
    /// Runs at most one rebuild per frame: collects obstacle boxes from colliders, then MakeChains
    /// turns them into m_aryReg. Both flags are cleared before the rebuild starts.
    /// </summary>
    private void Update()
    {
        if (DEBUG_AUTO_POPULATE)
        {
            DEBUG_AUTO_POPULATE = false;
            if (Waa.instance != null)
            {
                Refresh(Waa.instance.rightEdge);
            }
        }
        // Throttling uses the world clock; a move reported within minAutoRebuildInterval of the
        // last rebuild keeps its flag set until the interval has passed.
        double tWorld = ClockState.T(ClockState.Clock.World);
        if (m_fObstacleMoved && tWorld >= m_tRebuilt + minAutoRebuildInterval)
        {
            m_fDirty = true;// auto-refresh
        }
        if (!m_fDirty)
        {
            // no refresh needed
            return;
        }
        m_fDirty = false;
        m_fObstacleMoved = false;//  don't spam
        m_tRebuilt = tWorld;// for auto refresh every N seconds if needed

        m_aryObs.Clear();
        m_aryReg.Clear();
        // Obstacles grow and the world box shrinks by the same amount, giving the same clearance
        // from both.
        Vector2 posInflate = new Vector2(obstacleInflateDistance, obstacleInflateDistance);
        Mm mmWorld;
        mmWorld.min = posInflate;
        // The world box spans x from the inflate distance to m_w minus it, and z from the inflate
        // distance to 384 minus it.
        mmWorld.max = new Vector2(m_w, 256 + 128) - posInflate;// magic numbers out of convenience for level k.14

        // adjust bounds positions based on on player size to avoid sticking points at edges that are too narrow to fit the player
        if (PlayerController.instance != null)
        {
            // Half the player size comes off each side of the world box.
            Vector2 posPlayerInflate = PlayerController.instance.playerSize * 0.5f;
            mmWorld.min += posPlayerInflate;
            mmWorld.max -= posPlayerInflate;
        }

        foreach (Element el in Waa.instance.GetComponentsInChildren<Element>())
        {
            Collider coll = el.coll;
            if (coll == null)
            {
                continue;
            }
            Bounds bounds = coll.bounds;
            // Colliders with no extent in x or z give no footprint and are skipped.
            if (bounds.size.x < 0.0001f || bounds.size.z < 0.0001f)
            {
                continue;
            }
            Obstacle obs;
            // Example: with inflate 0.5, collider bounds x 2..4 become 1.5..4.5.
            obs.mm.min = PosXz(bounds.min) - posInflate;
            obs.mm.max = PosXz(bounds.max) + posInflate;
            m_aryObs.Add(obs);
        }

        // Every collider under each ClutterSystem is added the same way.
        foreach (ClutterSystem cs in Waa.instance.GetComponentsInChildren<ClutterSystem>())
        {
            foreach (Collider coll in cs.GetComponentsInChildren<Collider>())
            {
                if (coll == null)
                {
                    continue;
                }
                Bounds bounds = coll.bounds;
                if (bounds.size.x < 0.0001f || bounds.size.z < 0.0001f)
                {
                    continue;
                }
                Obstacle obs;
                obs.mm.min = PosXz(bounds.min) - posInflate;
                obs.mm.max = PosXz(bounds.max) + posInflate;
                m_aryObs.Add(obs);
            }
        }
        // MakeChains also removes contained boxes from m_aryObs in place.
        MakeChains(mmWorld, m_aryObs);
    }
    /// <summary>
    /// Snapping distance used by Rectangularize.
    /// </summary>
    const float k_deltaApproxEpsilon = 0.01f;
    /// <summary>
    /// Builds the loops: each box's edges minus the parts inside other boxes, kept only within the
    /// world box, plus the world box's edges minus the parts inside obstacles, all linked end to
    /// start into Regions. Obstacle edges run clockwise and world edges counterclockwise, which is
    /// what later sets isCcw.
    /// </summary>
    void MakeChains(Mm mmWorld, List<Obstacle> aryObsIn)
    {
        // pull out contained obstacles
        for (int i = aryObsIn.Count - 1; i >= 0; i--)
        {
            // Swap-remove avoids shifting; going downward, the element moved into slot i was
            // already checked. Of two identical boxes each contains the other, so the
            // higher-indexed one is removed and the other survives.
            Obstacle obsA = aryObsIn[i];
            for (int j = aryObsIn.Count - 1; j >= 0; j--)
            {
                if (i == j)
                {
                    continue;
                }
                Obstacle obsB = aryObsIn[j];
                if (obsB.mm.FContains(obsA.mm))
                {
                    // can't ever be walked on
                    aryObsIn[i] = aryObsIn[aryObsIn.Count - 1];
                    aryObsIn.RemoveAt(aryObsIn.Count - 1);
                    break;// continue outer loop
                }
            }
        }
        List<ChainSeg> aryCs = new List<ChainSeg>();
        // add all obstacle edges plus the window for collision
        ChainSeg[] aCs = new ChainSeg[3];
        for (int nObs = 0; nObs < aryObsIn.Count; nObs++)
        {
            Obstacle obs = aryObsIn[nObs];
            int iCsStart = aryCs.Count;
            ChainSeg cs;
            // Starts at (max.x, min.y) and goes to (min.x, min.y), (min.x, max.y), (max.x, max.y)
            // and back: clockwise, so the enclosed area is negative.
            cs.pos1 = new Vector2(obs.mm.max.x, obs.mm.min.y);
            for (int i = 0; i < 4; i++)
            {
                cs.pos0 = cs.pos1;
                cs.pos1.x = (i / 2 == 0) ? obs.mm.min.x : obs.mm.max.x;
                cs.pos1.y = ((i + 1) / 2 == 1) ? obs.mm.max.y : obs.mm.min.y;
                aryCs.Add(cs);
            }
            // clip segments in this set against other obstacles
            for (int nClipAgainst = 0; nClipAgainst < aryObsIn.Count; nClipAgainst++)
            {
                if (nClipAgainst == nObs)
                {
                    continue;
                }
                Obstacle obsClipAgainst = aryObsIn[nClipAgainst];
                // Boxes that do not touch cannot cut this box's edges.
                if (!obs.mm.FTouches(obsClipAgainst.mm))
                {
                    continue;
                }
                // Walks backward over only this box's segments; pieces appended at the end sit
                // past i and are not cut again by the same box, but are by later boxes.
                for (int i = aryCs.Count - 1; i >= iCsStart; i--)
                {
                    int cSegNew = aryCs[i].CcsClip(obsClipAgainst.mm, aCs, false);
                    if (cSegNew == 0)
                    {
                        aryCs.RemoveAt(i);
                    }
                    else
                    {
                        aryCs[i] = aCs[0];
                        for (int j = 1; j < cSegNew; j++)
                        {
                            aryCs.Add(aCs[j]);
                        }
                    }
                }
            }
        }
        // in world space, clip all segments to it
        for (int i = aryCs.Count - 1; i >= 0; i--)
        {
            // Inverse mode keeps only the parts inside the world box.
            int cSegNew = aryCs[i].CcsClip(mmWorld, aCs, true);
            if (cSegNew == 0)
            {
                aryCs.RemoveAt(i);
            }
            else
            {
                aryCs[i] = aCs[0];
                for (int j = 1; j < cSegNew; j++)
                {
                    aryCs.Add(aCs[j]);
                }
            }
        }
        // World edges start here; the later loop clips only these against obstacles, since
        // obstacle edges were already cut against each other.
        int iCsNoClip = aryCs.Count;
        {
            ChainSeg cs;
            // Goes (min.x, max.y), (min.x, min.y), (max.x, min.y), (max.x, max.y) and back:
            // counterclockwise, so the walkable area is positive.
            cs.pos1 = new Vector2(mmWorld.min.x, mmWorld.max.y);
            for (int i = 0; i < 4; i++)
            {
                cs.pos0 = cs.pos1;
                cs.pos1.x = ((i + 1) / 2 == 1) ? mmWorld.max.x : mmWorld.min.x;
                cs.pos1.y = (i / 2 == 0) ? mmWorld.min.y : mmWorld.max.y;
                aryCs.Add(cs);
            }
        }
        // in world space, clip all segments to all obstacles
        for (int nObs = 0; nObs < aryObsIn.Count; nObs++)
        {
            Obstacle obs = aryObsIn[nObs];
            for (int i = aryCs.Count - 1; i >= iCsNoClip; i--)
            {
                int cSegNew = aryCs[i].CcsClip(obs.mm, aCs, false);
                if (cSegNew == 0)
                {
                    aryCs.RemoveAt(i);
                }
                else
                {
                    aryCs[i] = aCs[0];
                    for (int j = 1; j < cSegNew; j++)
                    {
                        aryCs.Add(aCs[j]);
                    }
                }
            }
        }
        // Copy drawn by OnDrawGizmos, taken before linking empties aryCs.
        m_aryCsLast = new List<ChainSeg>(aryCs);// for debug
        // make closed loops
        while (aryCs.Count > 0)
        {
            // Each loop starts from the last remaining segment and repeatedly takes a segment
            // whose start lies within 0.01 (squared 0.0001) of the current end.
            ChainSeg cs = aryCs[aryCs.Count - 1];
            aryCs.RemoveAt(aryCs.Count - 1);
            Region region = Region.New;
            region.points.Add(cs.pos0);
            while (true)
            {
                region.points.Add(cs.pos1);
                int iNext = -1;
                for (int i = aryCs.Count - 1; i >= 0; i--)
                {
                    Vector2 delta = aryCs[i].pos0 - cs.pos1;
                    if (delta.sqrMagnitude < 0.0001f)
                    {
                        iNext = i;
                        break;
                    }
                }
                if (iNext < 0)
                {
                    break;
                }
                cs = aryCs[iNext];
                aryCs.RemoveAt(iNext);
                Vector2 closed = cs.pos1 - region.points[0];// closed if we made it back to the start
                if (closed.sqrMagnitude < 0.0001f)
                {
                    break;
                }
            }
            // A closed rectangle gives exactly 4 points, because the closing segment's end equals
            // the first point and is not added again.
            if (region.points.Count < 4)
            {
                // zero or 1 actual other point
                continue;
            }
            // Snap before UpdateMinMax so the bounds and winding come from the final points.
            region.Rectangularize();// for convenience to have actual rectangles
            region.UpdateMinMax();
            m_aryReg.Add(region);
        }
    }
    /// <summary>
    /// Maps world x and z to 2D x and y; height is dropped.
    /// </summary>
    static Vector2 PosXz(Vector3 pos)
    {
        Vector2 posXz;
        posXz.x = pos.x;
        posXz.y = pos.z;
        return posXz;
    }
    /// <summary>
    /// Inverse of PosXz with an explicit height.
    /// </summary>
    static Vector3 PosXzAndY(Vector2 posXz, float y)
    {
        Vector3 pos;
        pos.x = posXz.x;
        pos.y = y;
        pos.z = posXz.y;
        return pos;
    }
    /// <summary>
    /// Used both as a squared-length cutoff and as the smallest determinant treated as
    /// non-parallel.
    /// </summary>
    const float SEGMENT_INTERSECT_TOLERANCE = 0.000001f;
    /// <summary>
    /// Largest y (world z) gap over which PosLimit snaps toward a vertical edge's end.
    /// </summary>
    const float MAGNETIC_ASSIST_DISTANCE = 15;

    /// <summary>
    /// Z component of the 3D cross product: positive when v1 turns counterclockwise from v0, e.g.
    /// (1,0) and (0,1) give 1.
    /// </summary>
    public static float GCross(Vector2 v0, Vector2 v1)
    {
        return v0.x * v1.y - v0.y * v1.x;
    }
    /// <summary>
    /// Both fractions must lie in [0,1] with 1e-6 slack, so touching at an endpoint counts;
    /// parallel or collinear segments return false.
    /// </summary>
    public static bool FIntersectSegments(Vector2 pos0, Vector2 pos1, Vector2 pos2, Vector2 pos3, out float uHit, out float vHit)
    {
        if (!FIntersectLines(pos0, pos1, pos2, pos3, out uHit, out vHit))
        {
            return false;
        }
        if (uHit < -1e-6f || vHit < -1e-6f || uHit > 1.000001f || vHit > 1.000001f)
        {
            // nonintersecting segments
            return false;
        }
        return true;
    }
    /// <summary>
    /// Solves pos0 + u(pos1-pos0) = pos2 + v(pos3-pos2). Example: (0,0)-(2,0) against (1,-1)-(1,1)
    /// gives det 4, u 0.5 and v 0.5, meeting at (1,0).
    /// </summary>
    public static bool FIntersectLines(Vector2 pos0, Vector2 pos1, Vector2 pos2, Vector2 pos3, out float uHit, out float vHit)
    {
        // straight up cramer's rule
        Vector2 v0 = pos1 - pos0, v1 = pos3 - pos2;
        float det = v0.x * v1.y - v0.y * v1.x;
        if (Mathf.Abs(det) < SEGMENT_INTERSECT_TOLERANCE)
        {
            uHit = 0;
            vHit = 0;
            return false;
        }
        Vector2 v2 = pos0 - pos2;
        float uNumerator = v1.x * v2.y - v1.y * v2.x;
        float vNumerator = v0.x * v2.y - v0.y * v2.x;
        uHit = uNumerator / det;
        vHit = vNumerator / det;
        return true;
    }
    /// <summary>
    /// Chain segments from the last rebuild, kept only for gizmo drawing.
    /// </summary>
    List<ChainSeg> m_aryCsLast = null;
    /// <summary>
    /// Height for chain segments; each segment's end is drawn 1 higher than its start so its
    /// direction is visible.
    /// </summary>
    public float DEBUG_CHAIN_SEGMENT_Y = 5;
    /// <summary>
    /// Base height for loops; each region is drawn one unit above the previous so overlapping loops
    /// stay apart.
    /// </summary>
    public float DEBUG_CHAIN_Y = 10;
    /// <summary>
    /// Editor drawing: obstacle boxes in magenta at height 0, raw chain segments in yellow,
    /// walkable loops green and obstacle outlines red.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (m_aryObs != null && m_aryObs.Count > 0)
        {
            Gizmos.color = Color.magenta;
            for (int i = 0; i < m_aryObs.Count; i++)
            {
                Obstacle obs = m_aryObs[i];
                Vector3 min = PosXzAndY(obs.mm.min, 0);
                Vector3 max = PosXzAndY(obs.mm.max, 0);
                Gizmos.DrawWireCube((min + max) * 0.5f, max - min);
            }
        }
        if (m_aryCsLast != null && m_aryCsLast.Count > 0)
        {
            Gizmos.color = Color.yellow;
            for (int i = 0; i < m_aryCsLast.Count; i++)
            {
                ChainSeg cs = m_aryCsLast[i];
                Vector3 pos0 = PosXzAndY(cs.pos0, DEBUG_CHAIN_SEGMENT_Y);
                Vector3 pos1 = PosXzAndY(cs.pos1, DEBUG_CHAIN_SEGMENT_Y + 1);
                Gizmos.DrawLine(pos0, pos1);
            }
        }
        if (m_aryReg != null && m_aryReg.Count > 0)
        {
            for (int i = 0; i < m_aryReg.Count; i++)
            {
                Region reg = m_aryReg[i];
                if (reg.points.Count == 0)
                {
                    continue;
                }
                Gizmos.color = reg.isCcw ? Color.green : Color.red;
                Vector3 pos0 = PosXzAndY(reg.points[reg.points.Count - 1], DEBUG_CHAIN_Y + i);
                for (int j = 0; j < reg.points.Count; j++)
                {
                    Vector3 pos1 = PosXzAndY(reg.points[j], DEBUG_CHAIN_Y + i);
                    Gizmos.DrawLine(pos0, pos1);
                    pos0 = pos1;
                }
            }
        }
    }
}
