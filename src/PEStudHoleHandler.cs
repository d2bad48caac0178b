using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Static helpers that tidy a part's connectivity tree. Every walk is breadth-first and skips
/// children flagged IsBelongToParent, because those are written and handled together with their
/// parent.
/// </summary>
public class PEStudHoleHandler
{
    /// <summary>
    /// Tolerance shared by the size checks, the centre distance checks and the axis checks. Two
    /// centres count as the same place when the summed per-axis difference is at most 0.1.
    /// </summary>
    private const float Eps = 0.1f;

    /// <summary>
    /// Returns the body parts reachable from root without passing through a body. A body's own
    /// children are never searched. Non-body, non-part nodes end the walk down that branch.
    /// </summary>
    public static List<PEPart> CollectAndCreateBodyList(PEPart root)
    {
        List<PEPart> bodyList = new List<PEPart>();
        Queue<PEPart> queue = new Queue<PEPart>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            PEPart part = queue.Dequeue();
            if (part.Model.IsBody)
            {
                bodyList.Add(part);
            }
            else if (part.Model.IsPart)
            {
                foreach (PEPart child in part.Model.ChildList)
                {
                    if (!child.IsBelongToParent)
                    {
                        queue.Enqueue(child);
                    }
                }
            }
        }
        queue.Clear();
        return bodyList;
    }

    /// <summary>
    /// Appends the connectivity parts and repeat containers found under root to connList, which the
    /// caller owns. Nodes that are selectable in a group are skipped together with everything
    /// beneath them.
    /// </summary>
    public static void CollectConnList(PEPart root, List<PEPart> connList)
    {
        Queue<PEPart> queue = new Queue<PEPart>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            PEPart part = queue.Dequeue();
            if (part.Model.IsSelectableInGroup)
            {
                continue;
            }
            // A repeat container is collected as a whole and its children are not walked, so the
            // caller deals with its first child.
            if (part.Model.IsConnectivity || part.Model.IsConnectivityContainerForRepeat)
            {
                connList.Add(part);
                continue;
            }
            foreach (PEPart child in part.Model.ChildList)
            {
                if (!child.IsBelongToParent)
                {
                    queue.Enqueue(child);
                }
            }
        }
    }

    /// <summary>
    /// If a connectivity is not covered by any body, find a nearby body,
    /// then this body becomes its parent.
    /// </summary>
    /// <param name="root"></param>
    public static void MoveOrphanConnectivityToBody(PEPart root)
    {
        // When there are no bodies or no loose connectivities, the tree is left untouched.
        List<PEPart> bodyList = CollectAndCreateBodyList(root);
        if (bodyList == null || bodyList.Count == 0)
        {
            return;
        }
        List<PEPart> connList = new List<PEPart>();
        CollectConnList(root, connList);
        if (connList.Count == 0)
        {
            return;
        }
        foreach (PEPart part in connList)
        {
            PEPart toBeMoved = part;
            if (part.Model.IsConnectivityContainerForRepeat)
            {
                // A repeat container is not moved itself; only its first child is re-parented. The
                // container is still detached from its old parent below, so the other children
                // leave the tree with it.
                toBeMoved = part.Model.ChildAt(0);
            }

            foreach (PEPart body in bodyList)
            {
                // Only the first body that roughly intersects is used. A connectivity that touches
                // no body stays where it is.
                if (PEPart.RoughIntersect(toBeMoved, body))
                {
                    // Re-express the local matrix relative to the new parent so that the world
                    // placement is unchanged. Example: with a body at world x=10 and the
                    // connectivity at world x=12, the new local x is 2. This must run before
                    // ParentPart changes, because both global matrices are read under the old
                    // hierarchy.
                    toBeMoved.TransformMatrix = body.GlobalTransformMatrix.inverse * toBeMoved.GlobalTransformMatrix;
                    toBeMoved.IsTemp = true;
                    part.ParentPart.Model.RemoveChild(part);
                    toBeMoved.ParentPart = body;
                    toBeMoved.ParentTransformChanged();
                    body.Model.AddChild(toBeMoved);
                    body.ModifiedByModifier();
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Make sure one place only has one stud or one hole.
    /// </summary>
    /// <param name="root"></param>
    public static void RemoveDuplicates(PEPart root)
    {
        /// If the duplication exsists between two parts,
        /// 1. If these two parts belongs to the same category (stud-stud or hole-hole), 
        ///    A tube has higher importance than a connectivity.
        /// 2. If these two parts belongs to different categories (stud-hole),
        ///    Only a connectivity inside a tube can be kept.
        /// 3. So generally speaking, a connectivity in a tube always has higher importance than
        ///    the non-tube connectivity, as long as they do not belongs to the same category.
        /// 4. If there are multiple duplications of the same category, the connectivity in a tube 
        ///    first preserved, otherwise preserve the first stuied one.

        LinkedList<PEPart> studList = new LinkedList<PEPart>();
        // Only connectivities whose X and Z sizes match one coarse grid unit within Eps are
        // considered. Any other size is left as it is.
        LinkedList<PEPart> holeList = new LinkedList<PEPart>();
        Queue<PEPart> queue = new Queue<PEPart>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            PEPart part = queue.Dequeue();
            if (part.Model.IsConnectivity)
            {
                Vector3 size = part.Model.Size;
                if (Mathf.Abs(size.x - GridType.Coarse.UnitValueXZ()) > Eps || Mathf.Abs(size.z - GridType.Coarse.UnitValueXZ()) > Eps)
                {
                    continue;
                }
                PEModelConnectivity conn = (PEModelConnectivity)part.Model;
                if (conn.Connectivity.ConnType == PhysicalT.Stud)
                {
                    studList.AddLast(part);
                }
                else if (conn.Connectivity.ConnType == PhysicalT.Hole)
                {
                    holeList.AddLast(part);
                }
            }
            else
            {
                // A connectivity node is not descended into. Any other node, including bodies, is
                // searched.
                foreach (PEPart child in part.Model.ChildList)
                {
                    if (!child.IsBelongToParent)
                    {
                        queue.Enqueue(child);
                    }
                }
            }
        }

        // Deletions are gathered first and applied after both scans. The scans read ParentPart and
        // Center, and removing nodes during the scan would disturb those lookups.
        List<PEPart> toDeleteList = new List<PEPart>();
        FindDuplicatedStudHoleParts(studList, toDeleteList);
        FindDuplicatedStudHoleParts(holeList, toDeleteList);
        foreach (PEPart part in toDeleteList)
        {
            // For a stud on a bottom tube, the listed item is the tube part itself, so the whole
            // tube leaves its parent.
            part.ParentPart.Model.RemoveChild(part);
        }
    }

    /// <summary>
    /// Studs and holes are compared only within their own list. Each pass takes the head as the
    /// survivor candidate and strips its duplicates from the rest. The list is consumed, so the
    /// cost is O(n²) comparisons.
    /// </summary>
    private static void FindDuplicatedStudHoleParts(LinkedList<PEPart> partList, List<PEPart> toDeleteList)
    {
        while (partList.Count > 1)
        {
            PEPart outerPart = partList.First.Value;
            partList.RemoveFirst();
            LinkedListNode<PEPart> prev = null;
            LinkedListNode<PEPart> innerNode = partList.First;
            while (innerNode != null)
            {
                PEPart innerPart = innerNode.Value;
                if (IsDuplicatedConnParts(outerPart, innerPart))
                {
                    // When the inner part ranks higher, swap roles so the more important part
                    // survives as outerPart and keeps absorbing later duplicates. On a tie, the
                    // earlier part in the scan order is kept.
                    if (CompareImportance(outerPart, innerPart) < 0)
                    {
                        innerPart = outerPart;
                        outerPart = innerNode.Value;
                    }

                    // A duplicate sitting on a bottom tube is removed by deleting the whole tube.
                    if (innerPart.ParentPart.Model.IsStudBottomTube)
                    {
                        toDeleteList.Add(innerPart.ParentPart);
                    }
                    else
                    {
                        toDeleteList.Add(innerPart);
                    }
                    partList.Remove(innerNode);
                    // After removing a node, resume from the node after prev, or from the new head
                    // when nothing earlier has been kept.
                    innerNode = (prev == null) ? partList.First : prev.Next;
                }
                else
                {
                    prev = innerNode;
                    innerNode = prev.Next;
                }
            }
        }
    }

    /// <summary>
    /// Returns positive when a is more important than b, negative when b is, and zero on a tie. A
    /// part whose parent is a bottom tube beats one whose parent is not.
    /// </summary>
    private static int CompareImportance(PEPart a, PEPart b)
    {
        bool isStudOnTubeA = a.ParentPart.Model.IsStudBottomTube;
        bool isStudOnTubeB = b.ParentPart.Model.IsStudBottomTube;

        if (isStudOnTubeA && !isStudOnTubeB)
        {
            return 1;
        }
        else if (isStudOnTubeB && !isStudOnTubeA)
        {
            return -1;
        }
        else if (!isStudOnTubeA && !isStudOnTubeB)
        {
            return 0;
        }

        /// else: isStudOnTubeA && isStudOnTubeB

        if (a.ParentPart.FileName == b.ParentPart.FileName)
        {
            /// don't consider the size yet.
            return 0;
        }

        if (a.ParentPart.Model.IsStud)
        {
            // The cast assumes that when the parent is a stud, both connectivities are Stud.
            // Element [1,1] of the matrix is read as the representative altitude, and the higher
            // altitude wins.
            Stud studA = (Stud)((PEModelConnectivity)a.Model).Connectivity;
            Stud studB = (Stud)((PEModelConnectivity)b.Model).Connectivity;
            if (studA.MatrixItems[1, 1].Altitude > studB.MatrixItems[1, 1].Altitude)
            {
                return 1;
            }
            else if (studA.MatrixItems[1, 1].Altitude < studB.MatrixItems[1, 1].Altitude)
            {
                return -1;
            }
        }

        /// else: isStudOnTubeA && isStudOnTubeB and their father tube is different ...
        return 0;
    }

    /// <summary>
    /// Two parts are duplicates when they are at the same centre within Eps, share an up axis, and
    /// have front axes that are at right angles within Eps. The rotations are built without
    /// translation so that only orientation is compared.
    /// </summary>
    private static bool IsDuplicatedConnParts(PEPart a, PEPart b)
    {
        if (Vector3Util.ManhattanDistance(a.Center, b.Center) > Eps)
        {
            return false;
        }

        Matrix4x4 transformA = Matrix4x4.TRS(Vector3.zero, a.GlobalRotation, Vector3.one);
        Matrix4x4 transformB = Matrix4x4.TRS(Vector3.zero, b.GlobalRotation, Vector3.one);

        /// zAxis comparison is not necessary according to the rules
        if (!Matrix4x4Util.HasSameUp(transformA, transformB, Eps) || !Matrix4x4Util.HasRightAngleFront(transformA, transformB, Eps))
        {
            return false;
        }

        // Parts that are not on tubes duplicate on position and orientation alone. A tube part and
        // a non-tube part also duplicate on position and orientation alone.
        if (!a.ParentPart.Model.IsStudBottomTube && !b.ParentPart.Model.IsStudBottomTube)
        {
            return true;
        }
        else if (a.ParentPart.Model.IsStudBottomTube != b.ParentPart.Model.IsStudBottomTube)
        {
            return true;
        }

        /// else: both StudBottomTube ...
        if (a.ParentPart.FileName == b.ParentPart.FileName)
        {
            // Two tube parts count as duplicates only when their tubes share a file name and the
            // tubes themselves are centred at the same point.
            if (Vector3Util.ManhattanDistance(a.ParentPart.Center, b.ParentPart.Center) > Eps)
            {
                return false;
            }

            return true;
        }

        /// else: both StudBottomTube but with different shape ...
        return false;
    }
}
