/*
 * Merges several selected parts into one custom part by fusing their body meshes with CSG and
 * regrouping the other parts. MergeBody wraps each body in a BodyInfo that holds its polygon tree
 * and rotation matrices. It unions those trees and builds a Body part from the result, places that
 * part under a new group made from the non-body parts, registers the group with the loaded file
 * and hands it to the callback. When MakeBottomSpace is set, each body's empty bounding-box space
 * is subtracted. Each overlapping pair of bodies also gets a rough convex wall box, built from a
 * hull in a body's rotated frame, and the piece of solid inside it becomes a separate BottomTube
 * part. IsMergePossible walks a part tree on its own, looking for a part with a mesh.
 */
using System.Collections.Generic;
using UnityEngine;
using BL.CSG;
using Parabox.CSG;
using System.Linq;

public class PEBodyMerger : PEBooleanOperator {

    /// <summary>
    /// Point wrapper for a NearHashSet built with Eps, so that flattened vertices lying close
    /// together are stored once.
    /// </summary>
    private class NearCheckVertex : INearable {
        private Vector3 m_position;

        public NearCheckVertex(Vector3 position) {
            m_position = position;
        }

        public Vector3 Position {
            get { return m_position; }
        }

        public float[] KeyArray() {
            return new float[] { m_position.x, m_position.y, m_position.z };
        }
    }

    /// <summary>
    /// Per-body data computed once in the constructor: the polygon tree, the optional bottom space
    /// (null when MakeBottomSpace is off), the world transform, and a rotation-only matrix with its
    /// inverse for moving polygons into and out of the body's own axes.
    /// </summary>
    private class BodyInfo {
        public PEPart Part;
        public CSGRoot Node;
        public CSGRoot BottomNode;
        public Matrix4x4 RMatrix;
        public Matrix4x4 RInverseMatrix;
        public Matrix4x4 GlobalMatrix;

        public BodyInfo(PEPart part) {
            Part = part;
            Node = CSGRoot.CollectPolygons(part, false, null);
            if (MakeBottomSpace) {
                BottomNode = CreateBottomNode(Node, part, part.Model.MinPoint, part.Model.MaxPoint);
            }
            else {
                BottomNode = null;
            }            
            GlobalMatrix = part.GlobalTransformMatrix;
            // Only rotation is kept, so RInverseMatrix turns world points into the body's
            // axis-aligned frame without translating or scaling them.
            RMatrix = Matrix4x4.TRS(Vector3.zero, part.GlobalRotation, Vector3.one);
            RInverseMatrix = RMatrix.inverse;
        }
    }

    /// <summary>
    /// Tolerance used for coordinate, angle and turn comparisons throughout the hull code.
    /// </summary>
    private const float Eps = 1e-3f;
    /// <summary>
    /// Distance the wall box is pulled in at both ends of the main axis and raised at the bottom.
    /// </summary>
    private const float ShellLength = 4f;
    /// <summary>
    /// Global switch read by BodyInfo and by several steps of MergeBody; every step of one merge
    /// expects the same value.
    /// </summary>
    public static bool MakeBottomSpace = false;

    /// <summary>
    /// onFinalize receives (null, null) when nothing is merged: fewer than two source parts, fewer
    /// than two bodies after collection, an invalid CSG result, or no part built from it. On
    /// success it gets the source list and a one-item list holding the new group.
    /// </summary>
    public static void MergeBody(List<PEPart> srcPartList, System.Action<List<PEPart>, List<PEPart>> onFinalize, MonoBehaviour anyActiveBehavior = null) {
        if (srcPartList == null || srcPartList.Count <= 1 || onFinalize == null) {
            if (onFinalize != null) {
                onFinalize(null, null);
            }
            return;
        }

        List<PEPart> actualSelectedPartList = new List<PEPart>();
        List<PEPart> nonBodyPartList = new List<PEPart>();
        Dictionary<PEPart, List<PEPart>> bodySubPartListDict = new Dictionary<PEPart, List<PEPart>>();
        Dictionary<PETextureAtlas, int> atlasNewIndexDict = new Dictionary<PETextureAtlas, int>();
        // The first list filled here becomes the bodies that are fused, and the non-body list is
        // carried into the new group unchanged.
        CollectSrcParts(srcPartList, null, actualSelectedPartList, nonBodyPartList, bodySubPartListDict, atlasNewIndexDict, true);

        List<BodyInfo> bodyInfoList = new List<BodyInfo>();
        foreach (PEPart part in actualSelectedPartList) {
            bodyInfoList.Add(new BodyInfo(part));
        }

        if (bodyInfoList.Count < 2) {
            onFinalize(null, null);
            return;
        }

        List<CSGRoot> bottomBoundNodeList = null;
        if (MakeBottomSpace) {
            // Walls are built from the separate, unmerged bodies because they depend on where each
            // pair overlaps.
            bottomBoundNodeList = GetRoughBottomWallBetweenBodyParts(bodyInfoList);
        }

        CSGRoot mergedNode = GetMergedNodeOfBodyParts(bodyInfoList);

        if (mergedNode == null) {
            onFinalize(null, null);
            return;
        }

        // Each wall cuts its piece out of the merged solid only when the intersection is valid,
        // and that piece is kept for a BottomTube part. Later walls act on the already-cut solid.
        List<CSGRoot> topNodeList = new List<CSGRoot>();
        if (MakeBottomSpace) {
            foreach (CSGRoot bottomNode in bottomBoundNodeList) {
                CSGRoot topNode = CSGRoot.Intersect(mergedNode, bottomNode);
                if (IsValidRoot(topNode)) {
                    mergedNode = CSGRoot.Subtract(mergedNode, bottomNode);
                    topNodeList.Add(topNode);
                }
            }
        }

        string namePrefix = srcPartList[0].FileName + "_merged";
        PEPart mainPart = CreatePartFromNode(mergedNode, -1, null, PEModel.ModelTypeT.Body, namePrefix, false, false);
        if (mainPart == null) {
            onFinalize(null, null);
            return;
        }

        PEPart newPart = CreateMergedPartWithoutBody(namePrefix, nonBodyPartList);
        // The body part is linked both ways: it is added to the group model's children and gets
        // the group as its parent.
        newPart.Model.AddChild(mainPart);
        mainPart.ParentPart = newPart;

        if (MakeBottomSpace) {
            foreach (CSGRoot topNode in topNodeList) {
                PEPart mainTopPart = CreatePartFromNode(topNode, -1, null, PEModel.ModelTypeT.BottomTube, namePrefix, false, false);
                if (mainTopPart != null) {
                    newPart.Model.AddChild(mainTopPart);
                }

            }
        }

        // Runs after every child, body and tube, is attached, so the stud and hole handler sees
        // the finished tree.
        PEStudHoleHandler.MoveOrphanConnectivityToBody(newPart);
        PEStudHoleHandler.RemoveDuplicates(newPart);

        BLPartEditor.Instance.LoadedPEFile.AddModel(newPart.Model, -1);
        newPart.Model.DescHelper = PartDescHelper.Create("Custom Part", srcPartList);

        List<PEPart> tmp = new List<PEPart>();
        tmp.Add(newPart);
        if (onFinalize!=null)
        onFinalize(srcPartList, tmp);
    }

    /// <summary>
    /// Tries every unordered pair once; 3 bodies give (0,1), (0,2) and (1,2). Pairs without a valid
    /// wall are dropped, so the list may be empty.
    /// </summary>
    private static List<CSGRoot> GetRoughBottomWallBetweenBodyParts(List<BodyInfo> bodyInfoList) {
        List<CSGRoot> bottomBoundNodeList = new List<CSGRoot>();
        for (int i = 0; i < bodyInfoList.Count - 1; ++ i) {
            BodyInfo bodyA = bodyInfoList[i];
            for (int j = i + 1; j < bodyInfoList.Count; ++ j) {
                BodyInfo bodyB = bodyInfoList[j];
                CSGRoot bottomNode = GetRoughBottomWallNode(bodyA, bodyB);
                if (IsValidRoot(bottomNode)) {
                    bottomBoundNodeList.Add(bottomNode);
                }
            }
        }
        return bottomBoundNodeList;
    }

    /// <summary>
    /// Folds all body trees into one union starting from the first tree, then subtracts each valid
    /// bottom space in order. The tree is checked once per body, and null is returned the first
    /// time it is invalid, which MergeBody treats as failure.
    /// </summary>
    private static CSGRoot GetMergedNodeOfBodyParts(List<BodyInfo> bodyInfoList) {
        CSGRoot mergedNode = null;        
        foreach (BodyInfo bodyInfo in bodyInfoList) {
            if (mergedNode == null) {
                mergedNode = bodyInfo.Node;
            }
            else {
                mergedNode = CSGRoot.Union(mergedNode, bodyInfo.Node);
            }
        }
        foreach (BodyInfo bodyInfo in bodyInfoList) {
            if (IsValidRoot(bodyInfo.BottomNode)) {
                mergedNode = CSGRoot.Subtract(mergedNode, bodyInfo.BottomNode);
            }
            if (!IsValidRoot(mergedNode)) {
                return null;
            }
        }
        return mergedNode;
    }

    /// <summary>
    /// The bottom space is the body's bounding box minus the body, with RemoveTopPolygons cut at
    /// the world y of the model's minimum corner. A null subtraction gives null.
    /// </summary>
    private static CSGRoot CreateBottomNode(CSGRoot partNode, PEPart part, Vector3 modelMin, Vector3 modelMax) {
        CSGRoot bottomNode = CSGRoot.Subtract(CSGRoot.CreateBoundingBox(part, false, 0), partNode);
                
        if (bottomNode == null) {
            return null;
        }

        return RemoveTopPolygons(bottomNode, part.GlobalTransformMatrix.MultiplyPoint3x4(modelMin).y);
    }

    private static CSGRoot GetRoughBottomWallNode(BodyInfo bodyA, BodyInfo bodyB) {
        // A wall is built only for bodies whose up directions agree within Eps.
        if (!Matrix4x4Util.HasSameUp(bodyA.RMatrix, bodyB.RMatrix, Eps)) {
            return null;
        }

        // Trees are cloned before Invert so the BodyInfo nodes, reused for the union and for other
        // pairs, stay unchanged.
        CSGRoot reverseA = bodyA.Node.Clone();
        reverseA.Invert();

        CSGRoot reverseB = bodyB.Node.Clone();
        reverseB.Invert();

        // Each body is clipped against the other's inverted copy. The polygons left from both
        // clips are what the wall box is fitted around, and none left means no wall.
        CSGRoot intersectA = CSGRoot.Clip(bodyA.Node, reverseB, false, false, false);
        CSGRoot intersectB = CSGRoot.Clip(bodyB.Node, reverseA, false, false, false);

        List<CSG_Polygon> polygons = new List<CSG_Polygon>();
        if (IsValidRoot(intersectA)) {
            polygons.AddRange(intersectA.PolygonList);
        }
        if (IsValidRoot(intersectB)) {
            polygons.AddRange(intersectB.PolygonList);
        }
        if (polygons.Count == 0) {
            return null;
        }

        // The box is fitted in A's frame, and also in B's unless HasRightAngleFront holds for the
        // two rotations. When both boxes are valid they are unioned.
        CSGRoot boundNodeA = CreateConvexBoxWithPolygons(polygons, bodyA.RMatrix, bodyA.RInverseMatrix);
        CSGRoot boundNodeB = null;
        if (!Matrix4x4Util.HasRightAngleFront(bodyA.RMatrix, bodyB.RMatrix, Eps)) {
            boundNodeB = CreateConvexBoxWithPolygons(polygons, bodyB.RMatrix, bodyB.RInverseMatrix);
        }

        bool validA = IsValidRoot(boundNodeA);
        bool validB = IsValidRoot(boundNodeB);
        if (validA && validB) {
            return CSGRoot.Union(boundNodeA, boundNodeB);
        }
        else if (validA) {
            return boundNodeA;
        }
        else if (validB) {
            return boundNodeB;
        }
        return null;
    }

    /// <summary>
    /// Takes vertex bounds in the rotation-local frame and picks the longer horizontal span as the
    /// main axis (x on ties). It returns -1 axes when the overlap is under 12 along main, over 8
    /// across, or no taller than ShellLength.
    /// </summary>
    private static void CaculatePolygonInfoForBottomWall(List<CSG_Polygon> polygons, Matrix4x4 rMatrix, Matrix4x4 rInverseMatrix, out Vector3 min, out Vector3 max, out int mainAxis, out int subAxis) {
        min = rInverseMatrix.MultiplyPoint3x4(polygons[0].vertices[0].Pos);
        max = min;
        foreach (CSG_Polygon polygon in polygons) {
            foreach (CSG_Vertex vertex in polygon.vertices) {
                Vector3 transformedPos = rInverseMatrix.MultiplyPoint3x4(vertex.Pos);
                min = Vector3.Min(min, transformedPos);
                max = Vector3.Max(max, transformedPos);
            }
        }
        Vector3 size = max - min;
        mainAxis = 0;
        subAxis = 2;
        if (size.z > size.x) {
            mainAxis = 2;
            subAxis = 0;
        }
        if (size[mainAxis] < 12f || size[subAxis] > 8f || size.y <= (ShellLength)) {
            mainAxis = -1;
            subAxis = -1;
            return;
        }

        // Example: a main span of 0..20 becomes 4..16, and min.y is raised by 4.
        max[mainAxis] -= ShellLength;
        min[mainAxis] += ShellLength;
        // Both limits come from the original sub bounds, so the sub span widens only when it is
        // narrower than ShellLength + Eps: 0..2 becomes -2.001..4.001, while 0..8 stays as it is.
        float halfMinSubLimit = min[subAxis] + ShellLength + Eps;
        float halfMaxSubLimit = max[subAxis] - ShellLength - Eps;
        max[subAxis] = Mathf.Max(max[subAxis], halfMinSubLimit);
        min[subAxis] = Mathf.Min(min[subAxis], halfMaxSubLimit);
        min.y += ShellLength;
    }

    /// <summary>
    /// Computes the outline of the overlap seen along the sub axis. Vertices are moved into the
    /// local frame, pressed onto the min sub plane, de-duplicated, sorted around the lowest point
    /// and scanned in the main/y plane. A rejected size, or fewer than 3 distinct points, gives
    /// null.
    /// </summary>
    private static List<Vector3> CreateMinSubConvexVertexList(List<CSG_Polygon> polygons, Matrix4x4 rMatrix, Matrix4x4 rInverseMatrix, out Vector3 min, out Vector3 max, out int mainAxis, out int subAxis) {
        CaculatePolygonInfoForBottomWall(polygons, rMatrix, rInverseMatrix, out min, out max, out mainAxis, out subAxis);
        if (mainAxis < 0) {
            return null;
        }

        var flattenVertexSet = new NearHashSet<NearCheckVertex>(Eps);
        foreach (CSG_Polygon polygon in polygons) {
            foreach (CSG_Vertex vertex in polygon.vertices) {
                Vector3 localPos = rInverseMatrix.MultiplyPoint3x4(vertex.Pos);
                localPos[subAxis] = min[subAxis]; // flatten
                flattenVertexSet.Add(new NearCheckVertex(localPos));
            }
        }

        List<Vector3> sortedVertexList = CreateSortedPointList(flattenVertexSet.GetHashSet(), mainAxis);
        int n = sortedVertexList.Count;
        if (n < 3) {
            return null;
        }

        // The scan is seeded with the last sorted point and then the pivot, so the final turns
        // close the hull around the pivot.
        LinkedList<Vector3> scannedList = new LinkedList<Vector3>();
        scannedList.AddLast(sortedVertexList[n - 1]);
        scannedList.AddLast(sortedVertexList[0]);

        for (int i = 1; i < n; ++i) {
            // A turn below Eps (clockwise or collinear) pops the top. When only the two seeds
            // remain, the current point is skipped instead, unless it is the last one, which ends
            // the loop.
            while (CCW(scannedList.Last.Previous.Value, scannedList.Last.Value, sortedVertexList[i], mainAxis) < Eps) {
                if (scannedList.Count > 2) {                    
                    scannedList.RemoveLast();
                }
                else if (i == n - 1) {
                    break;
                }
                else {
                    ++ i; // skip current
                }
            }
            // The last sorted point is never appended because it is already at the front as a
            // seed.
            if (i < n - 1) {
                scannedList.AddLast(sortedVertexList[i]);
            }
        }

        // Checks the wrap-around turn at the front and drops the seed if it does not make a left
        // turn there.
        if (CCW(scannedList.Last.Value, scannedList.First.Value, scannedList.First.Next.Value, mainAxis) < Eps) {
            scannedList.RemoveFirst();
        }                

        sortedVertexList.Clear();
        // The order is reversed when main is x, so the winding handed to CreateConvexBox depends
        // on which horizontal axis is main.
        if (mainAxis == 0) {
            for (LinkedListNode<Vector3> vertex = scannedList.Last; vertex != null; vertex = vertex.Previous) {
                sortedVertexList.Add(ShrinkPoint(vertex.Value, min, max, mainAxis));
            }
        }
        else {
            foreach (Vector3 vertex in scannedList) {
                sortedVertexList.Add(ShrinkPoint(vertex, min, max, mainAxis));
            }
        }
        return sortedVertexList;
    }

    /// <summary>
    /// Clamps a hull point into the reduced box. A y below min.y + Eps is raised to min.y, so a
    /// point on an original floor of 0 goes to 4. The main coordinate is held within min..max with
    /// Eps snapping, and the sub coordinate stays flattened.
    /// </summary>
    private static Vector3 ShrinkPoint(Vector3 point, Vector3 min, Vector3 max, int mainAxis) {
        if (point.y < min.y + Eps) {
            point.y = min.y;
        }
        if (point[mainAxis] < min[mainAxis] + Eps) {
            point[mainAxis] = min[mainAxis];
        }
        if (point[mainAxis] > max[mainAxis] - Eps) {
            point[mainAxis] = max[mainAxis];
        }
        return point;
    }

    /// <summary>
    /// Orders points for the scan. The pivot is the lowest point, with ties within Eps going to the
    /// smaller main value. Points level with the pivot come first, ascending along main. The rest
    /// follow by angle from +main around the pivot, nearer first at equal angles except at 180
    /// degrees, where farther comes first.
    /// </summary>
    private static List<Vector3> CreateSortedPointList(HashSet<NearCheckVertex> vertexSet, int mainAxis) {
        var list = new List<Vector3>(vertexSet.Count);
        Vector3 minPoint = Vector3.zero;
        minPoint.y = float.PositiveInfinity;
        minPoint[mainAxis] = float.PositiveInfinity;

        foreach (NearCheckVertex nearCheck in vertexSet) {
            Vector3 pos = nearCheck.Position;
            list.Add(pos);
            if (pos.y < minPoint.y - Eps) {
                minPoint = pos;
            }
            else if (pos.y < minPoint.y + Eps && pos[mainAxis] < minPoint[mainAxis]) {
                minPoint = pos;
            }
        }

        Vector3 baseVector = Vector3.zero;
        baseVector[mainAxis] = 1.0f;
        list.Sort((a, b) => {
            if (a.y < minPoint.y + Eps && b.y < minPoint.y + Eps) {
                if (a[mainAxis] < b[mainAxis] - Eps) {
                    return -1;
                }
                else if (b[mainAxis] < a[mainAxis] - Eps) {
                    return 1;
                }   
                return 0;
            }
            if (a.y < minPoint.y + Eps) {
                return -1;
            }
            if (b.y < minPoint.y + Eps) {
                return 1;
            }

            float angleA = Vector3.Angle(baseVector, a - minPoint);
            float angleB = Vector3.Angle(baseVector, b - minPoint);
            if (angleA > angleB + Eps) {
                return 1;
            }
            if (angleA < angleB - Eps) {
                return -1;
            }
            float distA = (a - minPoint).sqrMagnitude;
            float distB = (b - minPoint).sqrMagnitude;
            if (angleA < 180f) {
                if (distA > distB + Eps) {
                    return 1;
                }
                else if (distA < distB - Eps) {
                    return -1;
                }
            }
            else {
                if (distA > distB + Eps) {
                    return -1;
                }
                else if (distA < distB - Eps) {
                    return 1;
                }
            }
            return 0;
        });
        return list;

    } 

    /// <summary>
    /// Twice the signed triangle area in the main/y plane, positive for a counterclockwise turn:
    /// (0,0),(1,0),(1,1) gives 1*1 - 0*1 = 1.
    /// </summary>
    private static float CCW(Vector3 p1, Vector3 p2, Vector3 p3, int mainAxis) // only two coordinate, from 1 to main coordinate, from 2 to sub coordinate
    {
        return (p2[mainAxis] - p1[mainAxis]) * (p3.y - p1.y) - (p2.y - p1.y) * (p3[mainAxis] - p1[mainAxis]);
    }


    private static CSGRoot CreateConvexBoxWithPolygons(List<CSG_Polygon> polygons, Matrix4x4 rMatrix, Matrix4x4 rInverseMatrix) {
        Vector3 min, max;
        int mainAxis, subAxis;
        var sortedVertexList = CreateMinSubConvexVertexList(polygons, rMatrix, rInverseMatrix, out min, out max, out mainAxis, out subAxis);
        if (sortedVertexList == null) {
            return null;
        }
        return CSGRoot.CreateConvexBox(sortedVertexList, rMatrix, min, max, mainAxis, subAxis);
    }

    /// <summary>
    /// Groups the non-body parts under a fresh custom file name built from the prefix; the merged
    /// body is attached afterwards.
    /// </summary>
    private static PEPart CreateMergedPartWithoutBody(string namePrefix, List<PEPart> nonBodyPartList) {        
        return PEPart.CreateGroup(BLPartEditor.Instance.NewCustomFileName(namePrefix, ""), nonBodyPartList);
    }

    /// <summary>
    /// Breadth-first search that descends only through parts that are a body or not selectable in a
    /// group, skipping tool parts along with their children. It returns true at the first such part
    /// with a mesh and false if none has one, so root must itself qualify for anything below it to
    /// be visited.
    /// </summary>
    public static bool IsMergePossible(PEPart root) {
        Queue<PEPart> queue = new Queue<PEPart>();
        queue.Enqueue(root);
        while (queue.Count > 0) {
            PEPart part = queue.Dequeue();
            if (!part.Model.IsSelectableInGroup || part.Model.IsBody) {
                if (part.Model.IsTool) {
                    continue;
                }
                if (part.Model.Mesh != null) {
                    return true;
                }
                foreach (var child in part.Model.ChildList) {
                    queue.Enqueue(child);
                }
            }
        }
        return false;
    }
}
