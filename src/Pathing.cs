/*
 * Finds a path on the XZ plane with an A*-style search over a graph it grows on demand. The search
 * starts with one straight edge from start to goal. Whenever a physics raycast finds an edge
 * blocked, the collider's bounds, padded by standoffDistance, add corner nodes and detour edges
 * around both sides. Nodes and edges live in index lists, with hash maps that merge repeats, and
 * this cache is cleared at the start of each search, so the instance serves one query at a time.
 * The open list stays sorted with the cheapest estimate last, and the result walks predecessor
 * indices back from the goal.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class Pathing : MonoBehaviour
{
    /// <summary>
    /// Inspector toggle: Update runs one search from debugStart to debugEnd and then clears it.
    /// </summary>
    public bool debugFindPath;
    /// <summary>
    /// Padding added on every side of a blocking collider's XZ bounds before its corners become
    /// nodes.
    /// </summary>
    public float standoffDistance = 0.5f;
    /// <summary>
    /// Height at which gizmo lines are drawn.
    /// </summary>
    public float debugY = 1f;
    public Vector2 debugStart = Vector2.zero;
    public Vector2 debugEnd = Vector2.zero;

    /// <summary>
    /// Node lookup by truncated integer position, so positions that truncate to the same x and y
    /// share one node.
    /// </summary>
    private Dictionary<int, Node> m_mpHashNode = new Dictionary<int, Node>();
    /// <summary>
    /// Edge lookup by ordered (from, to) index pair, so A to B and B to A are separate edges.
    /// </summary>
    private Dictionary<int, Edge> m_mpHashEdge = new Dictionary<int, Edge>();
    /// <summary>
    /// Nodes in creation order; a node's index field is its slot here, and edges store these
    /// indices.
    /// </summary>
    private List<Node> m_aryNode			   = new List<Node>();
    /// <summary>
    /// Edges waiting to be expanded, sorted so the lowest estimated total cost is at the end.
    /// </summary>
    private List<Edge> m_aryEdgeOpen		   = new List<Edge>();
    private List<Edge> m_aryEdge			   = new List<Edge>();

    private class Node
    {
        /// <summary>
        /// The y component holds world z.
        /// </summary>
        public Vector2  pos;
        /// <summary>
        /// Best known cost from the start; stays MaxValue until the node is reached.
        /// </summary>
        public float    s = float.MaxValue;
        /// <summary>
        /// Straight-line distance to the goal, fixed when the node is created.
        /// </summary>
        public float    sHeur;
        public bool     isReached;
        /// <summary>
        /// Predecessor on the best path; the start keeps -1, which ends the back-walk in PathFind2.
        /// </summary>
        public int      iNodePrev = -1;
        public int      index = -1;
    }
    private class Edge
    {
        public int      iNodeFrom;
        public int      iNodeTo;
        /// <summary>
        /// Straight-line length between the two nodes, set once in AddEdge.
        /// </summary>
        public float    dS;
        /// <summary>
        /// isTested means the raycast has run, isClear caches its result, and isOpen means the edge
        /// is in m_aryEdgeOpen.
        /// </summary>
        public bool     isTested;
        public bool     isClear;
        public bool     isOpen;
        public int      index = -1;
    }

    private static Pathing s_instance;
    /// <summary>
    /// Creates a hidden, unsaved "pathing" object on first use if no instance has woken yet.
    /// </summary>
    public static Pathing instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new GameObject("pathing", typeof(Pathing)).GetComponent<Pathing>();
                s_instance.gameObject.hideFlags = HideFlags.DontSave;
            }
            return s_instance;
        }
    }

    /// <summary>
    /// The first instance to wake becomes the singleton; later ones do not replace it.
    /// </summary>
    private void Awake()
    {
        if (s_instance == null)
            s_instance = this;
    }
    void OnDestroy()
    {
        if (s_instance == this)
            s_instance = null;
    }

    void ClearCache()
    {
        m_aryNode.Clear();
        m_aryEdgeOpen.Clear();
        m_aryEdge.Clear();
        m_mpHashNode.Clear();
        m_mpHashEdge.Clear();
    }
    /// <summary>
    /// Returns the node index, or -1 when the point lies outside y 0..384 or outside Waa's left and
    /// right edges (with a tiny tolerance). A repeat position returns the existing node and keeps
    /// its first position.
    /// </summary>
    int AddNode(Vector2 pos)
    {
        if (pos.y < 0 || pos.y > 384f)
            return -1;
        if (pos.x < Waa.instance.leftEdge - 0.0001f || pos.x > Waa.instance.rightEdge + 0.0001f)
            return -1;

        int hashX = (int)pos.x;
        int hashZ = (int)pos.y;
        // Example: (3.7, 12.2) hashes to 3 ^ (12 << 16).
        int hash = hashX.GetHashCode() ^ (hashZ.GetHashCode() << 16);

        Node node;
        if (!m_mpHashNode.TryGetValue(hash, out node))
        {
            node = new Node();
            node.pos = pos;
            // Relies on m_posGoal already holding the current goal.
            node.sHeur = (pos - m_posGoal).magnitude;
            node.index	= m_aryNode.Count;
            m_mpHashNode.Add(hash, node);
            m_aryNode.Add(node);
        }
        return node.index;
    }

    /// <summary>
    /// Returns the existing index for a repeated ordered pair, so the length is computed only once.
    /// </summary>
    int AddEdge(int iNodeFrom, int iNodeTo)
    {
        int hash = iNodeFrom.GetHashCode() ^ (iNodeTo.GetHashCode() << 16);
        Edge edge;
        if (!m_mpHashEdge.TryGetValue(hash, out edge))
        {
            edge = new Edge();
            edge.iNodeFrom  = iNodeFrom;
            edge.iNodeTo    = iNodeTo;
            edge.dS         = (m_aryNode[iNodeTo].pos - m_aryNode[iNodeFrom].pos).magnitude;
            edge.index      = m_aryEdge.Count;
            m_mpHashEdge.Add(hash, edge);
            m_aryEdge.Add(edge);
        }
        return edge.index;
    }

    void OpenEdge(int iEdge)
    {
        Edge edge = m_aryEdge[iEdge];
        OpenEdge(edge);
    }

    void OpenEdge(Edge edge)
    {
        // An edge is queued at most once while open, and never again once its raycast result is
        // known.
        if (edge.isTested || edge.isOpen)
            return;
        edge.isOpen = true;
        m_aryEdgeOpen.Add(edge);
    }

    /// <summary>
    /// Scans every edge, so the cost grows with the size of the graph.
    /// </summary>
    void OpenEdgesFrom(int iNode)
    {
        for (int i = m_aryEdge.Count - 1; i >= 0; i--)
        {
            Edge edge = m_aryEdge[i];
            if (edge.iNodeFrom == iNode)
                OpenEdge(edge);
        }
    }

    Vector2 Vec3To2(Vector3 pos3)
    {
        return new Vector2(pos3.x, pos3.z);
    }
    Vector3 Vec2To3(Vector2 pos2, float y)
    {
        return new Vector3(pos2.x, y, pos2.y);
    }

    /// <summary>
    /// Picks the two box corners that form the outline seen from posRef, using
    /// PosFromSilhouetteAndBox's numbering. Example: a point left of and below the box gives left 3
    /// (min x, max y) and right 1 (max x, min y).
    /// </summary>
    void SilhouetteFromPointAndBox(Vector2 posRef, Vector2 posMin, Vector2 posMax, out int iPosLeft, out int iPosRight)
    {
        if (posRef.x < posMin.x)
        {
            if (posRef.y < posMin.y)
            {
                iPosLeft = 3; iPosRight = 1;
            }
            else if (posRef.y > posMax.y)
            {
                iPosLeft = 2; iPosRight = 0;
            }
            else
            {
                iPosLeft = 3; iPosRight = 0;
            }
        }
        else if (posRef.x > posMax.x)
        {
            if (posRef.y < posMin.y)
            {
                iPosLeft = 0; iPosRight = 2;
            }
            else if (posRef.y > posMax.y)
            {
                iPosLeft = 1; iPosRight = 3;
            }
            else
            {
                iPosLeft = 1; iPosRight = 2;
            }
        }
        else
        {
            if (posRef.y < posMin.y)
            {
                iPosLeft = 0; iPosRight = 1;
            }
            else
            {
                // A point within the box's x range and not below it gets the top corners 2 and 3.
                iPosLeft = 2; iPosRight = 3;
            }
        }
    }

    /// <summary>
    /// Corners run counterclockwise: 0 is min, 1 is (max x, min y), 2 is max and 3 is (min x, max
    /// y); any other index maps to 3.
    /// </summary>
    Vector2 PosFromSilhouetteAndBox(int iPos, Vector2 posMin, Vector2 posMax)
    {
        switch (iPos)
        {
            case 0:				return posMin;
            case 1:				return new Vector2(posMax.x, posMin.y);
            case 2:				return posMax;
            case 3:  default:	return new Vector2(posMin.x, posMax.y);
        }
    }

    /// <summary>
    /// Returns true when a ray at height 1 from posFrom to posTo hits nothing on the collider mask.
    /// Otherwise it adds detour nodes and edges around the hit collider's box and returns false.
    /// </summary>
    bool FIsClear(Vector2 posFrom, Vector2 posTo, int iNodeFrom, int iNodeTo)
    {
        Vector3 posOrigin = new Vector3(posFrom.x, 1f, posFrom.y);

        Vector3 posDelta = new Vector3(posTo.x, 1f, posTo.y) - posOrigin;
        float sDelta = posDelta.magnitude;
        posDelta /= sDelta;

        RaycastHit hit;
        if (!Physics.Raycast(posOrigin, posDelta, out hit, sDelta, WorldConstants.COLLIDER_LAYER_MASK))
            return true;

        Bounds bounds = hit.collider.bounds;
        Vector2 posMin = Vec3To2(bounds.min);
        Vector2 posMax = Vec3To2(bounds.max);

        Vector2 posBoxMin = posMin - new Vector2(standoffDistance, standoffDistance);
        Vector2 posBoxMax = posMax + new Vector2(standoffDistance, standoffDistance);

        // Corners of the padded box; an entry is -1 where AddNode rejected the corner.
        int[] aIPos =
        {
            AddNode(PosFromSilhouetteAndBox(0, posBoxMin, posBoxMax)),
            AddNode(PosFromSilhouetteAndBox(1, posBoxMin, posBoxMax)),
            AddNode(PosFromSilhouetteAndBox(2, posBoxMin, posBoxMax)),
            AddNode(PosFromSilhouetteAndBox(3, posBoxMin, posBoxMax))
        };

        for (int j = 0; j < aIPos.Length; j++)
            if (aIPos[j] >= 0)
                AddEdge(aIPos[j], 1);

        int iPosFromLeft, iPosFromRight;
        int iPosToLeft, iPosToRight;

        // Silhouette corners are chosen from the unpadded bounds, while the nodes sit on the
        // padded box.
        SilhouetteFromPointAndBox(posFrom, posMin, posMax, out iPosFromLeft, out iPosFromRight);
        SilhouetteFromPointAndBox(posTo, posMin, posMax, out iPosToLeft, out iPosToRight);

        {
            // Walks corners downward from the from-point's left corner to the to-point's right
            // corner, chaining edges. The index cycles through four values and the stop corner is
            // among them, so the walk ends within four steps.
            int iNodeFromSilhouette = iNodeFrom;
            for (int i = iPosFromLeft; ; i = ((i + 3) % 4))
            {
                int iPos = aIPos[i];
                // A rejected corner abandons this side, so no edge reaches iNodeTo from it.
                if (iPos < 0)
                {
                    iNodeFromSilhouette = -1;
                    break;
                }

                int iEdge = AddEdge(iNodeFromSilhouette, iPos);
                // Only the edge leaving the blocked edge's start node opens now; later links open
                // when their start node is reached.
                if (iNodeFromSilhouette == iNodeFrom)
                    OpenEdge(iEdge);

                iNodeFromSilhouette = iPos;
                if (i == iPosToRight)
                    break;
            }
            if (iNodeFromSilhouette >= 0)
                AddEdge(iNodeFromSilhouette, iNodeTo);
        }
        {
            int iNodeFromSilhouette = iNodeFrom;
            // The same walk around the other side, with corner indices rising.
            for (int i = iPosFromRight; ; i = ((i + 1) % 4))
            {

                int iPos = aIPos[i];
                if (iPos < 0)
                {
                    iNodeFromSilhouette = -1;
                    break;
                }

                int iEdge = AddEdge(iNodeFromSilhouette, iPos);
                if (iNodeFromSilhouette == iNodeFrom)
                    OpenEdge(iEdge);

                iNodeFromSilhouette = iPos;
                if (i == iPosToLeft)
                    break;
            }
            if (iNodeFromSilhouette >= 0)
                AddEdge(iNodeFromSilhouette, iNodeTo);
        }

        // New open edges must be in order before the next pop takes the last one.
        SortOpenEdges();
        return false;
    }

    /// <summary>
    /// Estimates total cost as the from-node cost plus edge length plus the to-node heuristic. It
    /// returns 1 when edge0 is cheaper, so sorting is descending and the cheapest ends up last.
    /// Example: estimates 5 and 7 give 1.
    /// </summary>
    int CompareEdgesByEstimatedLength(Edge edge0, Edge edge1)
    {
        float s0 = 0;
        {
            Node nodeF = m_aryNode[edge0.iNodeFrom];
            Node nodeT = m_aryNode[edge0.iNodeTo];

            s0 = nodeF.s + edge0.dS + nodeT.sHeur;
        }
        float s1 = 0;
        {
            Node nodeF = m_aryNode[edge1.iNodeFrom];
            Node nodeT = m_aryNode[edge1.iNodeTo];

            s1 = nodeF.s + edge1.dS + nodeT.sHeur;
        }

        if (s0 < s1)
            return 1;
        if (s1 < s0)
            return -1;
        return 0;
    }

    void SortOpenEdges()
    {
        m_aryEdgeOpen.Sort(CompareEdgesByEstimatedLength);
    }
    private const float DEFAULT_GOAL_TOLERANCE = 1f;

    Vector2 m_posGoal;

    /// <summary>
    /// Searches using only the x and z of the 3D positions.
    /// </summary>
    public WolPath PathFind(Vector3 posStart, Vector3 posGoal, float sGoal = DEFAULT_GOAL_TOLERANCE)
    {
        return PathFind2(Vec3To2(posStart), Vec3To2(posGoal), sGoal);
    }
    public WolPath PathFind2(Vector2 posStart, Vector2 posGoal, float sGoal = DEFAULT_GOAL_TOLERANCE)
    {
        int iRegion = PathMesh.RegionForPoint(posStart);

        // Both endpoints are snapped inside the start point's region.
        posStart = PathMesh.PosNearest(posStart, iRegion);
        posGoal = PathMesh.PosNearest(posGoal, iRegion);

        // Endpoints within sGoal give a two-point path of length 0, with no search and the cache
        // left as it was.
        if ((posGoal - posStart).magnitude <= sGoal)
        {
            WolPath pathSimple = new WolPath();
            pathSimple.points = new Vector3[]
            {
                Vec2To3(posStart, 0),
                Vec2To3(posGoal, 0),
            };
            pathSimple.length = 0;
            return pathSimple;
        }

        ClearCache();

        int iNodeStart;
        {
            iNodeStart = AddNode(posStart);
            if (iNodeStart < 0)
                return null;
            m_aryNode[iNodeStart].s = 0;
            m_aryNode[iNodeStart].isReached = true;
        }
        int iNodeGoal;
        {
            // The goal is set before its node is added, so its own heuristic and every later one
            // measure to this goal.
            m_posGoal = posGoal;
            iNodeGoal = AddNode(posGoal);
            if (iNodeGoal < 0)
                return null;
            // The search begins with only the direct edge open.
            OpenEdge(AddEdge(iNodeStart, iNodeGoal));
        }

        // Caps the loop at 1000 pops; after this exit the goal may be unreached, and the method
        // returns null.
        int circuitBreaker = 1000;
        while (m_aryEdgeOpen.Count > 0)
        {
            if (circuitBreaker-- <= 0)
            {
                Debug.LogError("Pathing: emergency exit!");
                break;
            }

            // Pops the cheapest edge from the end of the sorted list.
            Edge edge = m_aryEdgeOpen[m_aryEdgeOpen.Count - 1];
            edge.isOpen = false;
            m_aryEdgeOpen.RemoveAt(m_aryEdgeOpen.Count - 1);

            Node nodeFrom = m_aryNode[edge.iNodeFrom];
            Node nodeTo = m_aryNode[edge.iNodeTo];

            // Skips edges that cannot improve a node that is already reached.
            if (nodeTo.isReached && nodeTo.s <= nodeFrom.s + edge.dS)
                continue;

            // The raycast runs once per edge, and the result is reused if the edge is popped
            // again.
            if (!edge.isTested)
            {
                edge.isTested = true;
                edge.isClear = FIsClear(nodeFrom.pos, nodeTo.pos, edge.iNodeFrom, edge.iNodeTo);
            }
            // A blocked edge is dropped; FIsClear has already opened its detours.
            if (!edge.isClear)
                continue;

            nodeTo.isReached = true;
            nodeTo.iNodePrev = edge.iNodeFrom;
            nodeTo.s = nodeFrom.s + edge.dS;
            nodeTo.s = nodeFrom.s + edge.dS;

            // Stops the first time the goal is reached through a clear edge.
            if (edge.iNodeTo == iNodeGoal)
                break;
            OpenEdgesFrom(edge.iNodeTo);
            SortOpenEdges();
        }

        Node nodeCur = m_aryNode[iNodeGoal];
        // Null when the open list ran out or the cap hit before the goal was reached.
        if (!nodeCur.isReached)
            return null;

        // Builds the points from the goal back to the start, then reverses them.
        List<Vector3> array = new List<Vector3>();
        nodeCur = m_aryNode[iNodeGoal];
        array.Add(Vec2To3(nodeCur.pos, 0));
        int iNodePrev;
        while ((iNodePrev = nodeCur.iNodePrev) >= 0)
        {
            nodeCur = m_aryNode[iNodePrev];
            array.Add(Vec2To3(nodeCur.pos, 0));
        }
        array.Reverse();

        return new WolPath()
        {
            points = array.ToArray(),
            length = m_aryNode[iNodeGoal].s
        };
    }



    void Update()
    {
        // One-shot debug search triggered from the inspector.
        if (debugFindPath)
        {
            debugFindPath = false;
            PathFind2(debugStart, debugEnd);
        }
    }

    void OnDrawGizmosSelected()
    {
        // With no graph yet, marks the object's position with a 10-unit box.
        if (m_aryEdge.Count == 0)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawWireCube(transform.position, 10*Vector3.one);
            return;
        }

        // Node 0 is the start of the last search and seeds the bounds.
        Vector3 posMin = Vec2To3(m_aryNode[0].pos, debugY);
        Vector3 posMax = posMin;

        // Three passes draw untested edges in grey, then blocked ones in red, then clear ones in
        // yellow, so clear edges end on top.
        for (int s = 0; s < 3; s++)
        {
            foreach (Edge edge in m_aryEdge)
            {
                if (s == 0 && edge.isTested)
                    continue;
                if (s == 1 && (!edge.isTested || edge.isClear))
                    continue;
                if (s == 2 && !edge.isClear)
                    continue;

                Vector2 posFrom2 = m_aryNode[edge.iNodeFrom].pos;
                Vector2 posTo2 = m_aryNode[edge.iNodeTo].pos;

                Vector3 posFrom = Vec2To3(posFrom2, debugY);
                Vector3 posTo = Vec2To3(posTo2, debugY);

                if (!edge.isTested)
                    Gizmos.color = Color.grey;
                else if (edge.isClear)
                    Gizmos.color = Color.yellow;
                else
                    Gizmos.color = Color.red;
                Gizmos.DrawLine(posFrom, posTo);

                posMin = Vector3.Min(posMin, posFrom);
                posMin = Vector3.Min(posMin, posTo);
                posMax = Vector3.Max(posMax, posFrom);
                posMax = Vector3.Max(posMax, posTo);
            }
        }
        Gizmos.color = Color.magenta;
        // Box around all drawn edges, padded by one unit on each side.
        Gizmos.DrawWireCube((posMin + posMax) * 0.5f, posMax - posMin + 2 * Vector3.one);
    }
}
