/*
 * Turns the connectors found in a part tree (studs, holes, axles, sliders, hinges, balls and fixed
 * joints) into binary or text records. The binary path copies every valid connector into one
 * coordinate frame and folds its Y scale into its length. It then drops studs and holes whose
 * cells are all matched by the other kind. Remaining studs and holes that lie on one plane are
 * turned to a common front and merged where their overlap scores above zero. Grid work happens in
 * grid units, found by projecting corner cells onto each connector's front and right axes. Turning
 * and merging replace cell arrays, sizes and transforms in place on the copies, not on the model's
 * own connectors.
 */
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using Util;
using Object = UnityEngine.Object;


public class ConnFromPEFile : ExporterOfPEFile
{
    /// <summary>
    /// Distance tolerance in world units for matching cell positions and plane offsets; it is also
    /// the shortest length a scaled connector may keep.
    /// </summary>
    const float EpsLength = 0.5f;
    /// <summary>
    /// Unitless tolerance for comparing direction vectors, dot products and scale factors.
    /// </summary>
    const float EpsRate = 0.02f;
    /// <summary>
    /// Divides world distances into medium-grid units; UnitCoeff below multiplies them back, so
    /// GetMinMax and Merge stay consistent.
    /// </summary>
    static float UnitCoeffReverse = 1f / Extenstions.UnitValueXZ(GridType.Medium);
    static float UnitCoeff = Extenstions.UnitValueXZ(GridType.Medium);

    /// <summary>
    /// Hole types are detected and connectivity groups normalized before collection starts. The
    /// coordinate matrix becomes the ancestor of every collected transform, so all records share
    /// one frame.
    /// </summary>
    public static void WriteConnBinaryToBuilder(BinaryWriter bw, PEFile file, bool hasOneSelectedPart, bool preserveOrigin)
    {
        if (file == null || file.ActiveModel == null)
            return;
        foreach (var subPart in file.ActiveModel.ChildList)
        {
            HoleTypeDetector.DetectHoleTypeWithPart(subPart);
        }

        // 坐标系
        var coordMatrix = NormalizeMatrix(file.ActiveModel, hasOneSelectedPart, preserveOrigin);

        var connList = new List<Connectivity>();
        PENormalizer.NormalizeConnectivityGroupInModel(file.ActiveModel);
        CollectConnectivity(file.ActiveModel, connList, coordMatrix);
        // Only studs and holes are removed or merged here; other types pass through. Records are
        // then written back to back with no count or separator.
        connList = NormalizeStudAndHole(connList);
        foreach (var conn in connList)
        {
            byte[] b = conn.writeBytes();
            bw.Write(b);
        }
    }

    /// <summary>
    /// Writes one line for this part only, with no recursion. The transform is composed as
    /// ancestor, then part, then the connector's local matrix, and is applied to a copy.
    /// </summary>
    public static void WriteConnTextToBuilder(StringBuilder stringBuilder, PEPart part, Matrix4x4 ancestorMatrix)
    {
        if (!part.Model.IsConnectivity)
            return;
        PEModelConnectivity modelConn = part.Model as PEModelConnectivity;
        if (modelConn == null)
            return;
        Connectivity connCopy = CopyConnectivity(modelConn.Connectivity);
        connCopy.TransformMatrix = ancestorMatrix * part.TransformMatrix * connCopy.TransformMatrix;
        stringBuilder.AppendFormat("{0} {1}\r\n", "0 PE_CONN", connCopy.write());
    }

    /// <summary>
    /// Picks the copy constructor by ConnType, and any unlisted type is copied as Fixed. An
    /// exception from a cast or constructor is logged and null is returned.
    /// </summary>
    public static Connectivity CopyConnectivity(Connectivity conn)
    {
        Connectivity ret = null;
        try
        {
            switch (conn.ConnType)
            {
                case PhysicalT.Stud:
                    ret = new Stud(conn as Stud);
                    break;

                case PhysicalT.Hole:
                    ret = new Hole(conn as Hole);
                    break;

                case PhysicalT.Axle:
                    ret = new Axle(conn as Axle);
                    break;

                case PhysicalT.Slider:
                    ret = new Slider(conn as Slider);
                    break;

                case PhysicalT.Hinge:
                    ret = new Hinge(conn as Hinge);
                    break;

                case PhysicalT.Ball:
                    ret = new Ball(conn as Ball);
                    break;

                default:
                    ret = new Fixed(conn as Fixed);
                    break;
            }
        }
        catch
        {
            Debug.LogError("Connectivity Copy Failure");
        }
        return ret;
    }

    /// <summary>
    /// Returns a detached copy placed in the caller's frame, or null when the child has no
    /// connector or the scaled result is too short. A Y scale more than EpsRate away from ±1 is
    /// folded into Length, and the matrix is rebuilt with Y scale ±1; X and Z scale are kept.
    /// Example: Length 1 with s.y = -2 gives Length 2 and s.y = -1. With s.y = 0.3 the length is
    /// 0.3, below EpsLength, so the result is null.
    /// </summary>
    public static Connectivity GetCopiedConnectivity(PEPart child, Matrix4x4 ancestorMatrix)
    {
        Vector3 s;
        Quaternion r;
        Vector3 t;
        PEModelConnectivity meshConn = child.Model as PEModelConnectivity;
        if (meshConn != null && meshConn.Connectivity != null)
        {
            Connectivity connCopy = CopyConnectivity(meshConn.Connectivity);
            var mat = ancestorMatrix * child.TransformMatrix * connCopy.TransformMatrix;
            Matrix4x4Util.GetTRS(mat, out t, out r, out s);
            //目前不支持缩放和翻转，需要将缩放和翻转转移到矩阵元素的长宽高上。
            if (Mathf.Abs(Mathf.Abs(s.y) - 1f) > EpsRate)
            {
                float tHeight = Mathf.Abs(s.y) * connCopy.Length;
                //太小部件过滤
                if (tHeight < EpsLength)
                    return null;
                connCopy.Length = tHeight;
                if (s.y > 0f)
                    s.y = 1f;
                else
                    s.y = -1f;
                mat = Matrix4x4.TRS(t, r, s);
            }
            connCopy.ParentPart = null;
            connCopy.TransformMatrix = mat;
            return connCopy;
        }
        return null;
    }
    /// <summary>
    /// Depth-first search in child order that stops at the first non-null copy. A valid
    /// connectivity part is never descended into; if its copy is null, the search moves to the next
    /// sibling.
    /// </summary>
    public static Connectivity GetFirstConnectivity(PEModel model, Matrix4x4 ancestorMatrix)
    {
        foreach (var part in model.ChildList)
        {
            Connectivity conn = null;
            if (part.Model.IsConnectivity && (part.Model as PEModelConnectivity).IsValid)
                conn = GetCopiedConnectivity(part, ancestorMatrix);
            else
                conn = GetFirstConnectivity(part.Model, ancestorMatrix * part.TransformMatrix);
            if (conn != null)
                return conn;
        }
        return null;
    }
    /// <summary>
    /// Uses the same traversal as GetFirstConnectivity but appends every non-null copy in
    /// depth-first child order. ancestorMatrix carries the product of all transforms above each
    /// part.
    /// </summary>
    public static void CollectConnectivity(PEModel model, List<Connectivity> connList, Matrix4x4 ancestorMatrix)
    {
        foreach (var part in model.ChildList)
        {
            if (part.Model.IsConnectivity && (part.Model as PEModelConnectivity).IsValid)
            {
                Connectivity conn = GetCopiedConnectivity(part, ancestorMatrix);
                if (conn != null)
                    connList.Add(conn);
            }
            else
                CollectConnectivity(part.Model, connList, ancestorMatrix * part.TransformMatrix);
        }
    }

    //塑料球脚连接件与板的孔连接件数据格式不同，不能单块合并，只能整板合并
    private static List<Connectivity> NormalizeStudAndHole(List<Connectivity> connList)
    {
        // Types other than stud and hole go to the result first. After covered pairs are removed,
        // holes and then studs are grouped: the last item seeds a group, and each remaining item
        // on the same plane as that seed joins it. Membership is tested against the seed only, not
        // chained through other members. A group of one is kept as it is, and larger groups are
        // merged.
        var retList = new List<Connectivity>();
        var studList = new List<Connectivity>();    // CHAR_TYPE_STUD: 1
        var holeList = new List<Connectivity>();    // CHAR_TYPE_HOLE: 0
        int CHAR_TYPE;
        foreach (var conn in connList)
        {
            if (conn.ConnType == PhysicalT.Stud)
                CHAR_TYPE = 1;
            else if (conn.ConnType == PhysicalT.Hole)
                CHAR_TYPE = 0;
            else
            {
                retList.Add(conn);
                continue;
            }

            if (CHAR_TYPE == 0)
                holeList.Add(conn);
            else
                studList.Add(conn);
        }

        RemoveCombinedStudAndHole(holeList, studList);

        var samePlaneList = new List<Connectivity>();
        var currList = new List<Connectivity>[] { holeList, studList };
        foreach (var collectList in currList)
        {
            while (collectList.Count > 0)
            {
                int index = collectList.Count - 1;
                var lastOne = collectList[index];
                samePlaneList.Add(lastOne);
                collectList.RemoveAt(index);
                // Walking downward lets RemoveAt drop matched items without shifting the indices
                // still to be visited.
                for (int i = index - 1; i >= 0; i--)
                {
                    var item = collectList[i];
                    if (IsOnSamePlane(lastOne, item))
                    {
                        samePlaneList.Add(item);
                        collectList.RemoveAt(i);
                    }
                }
                if (samePlaneList.Count == 1)
                    retList.Add(samePlaneList[0]);
                else
                    MergeConnsOnSamePlane(samePlaneList, retList);
                samePlaneList.Clear();
            }
        }
        return retList;
    }
    /// <summary>
    /// Returns an all-false flag grid with the same shape as the cell array, used to mark covered
    /// cells. It is null if the array is missing or has zero rows and zero columns.
    /// </summary>
    private static bool[,] CreateBoolMatrixForStudHole(Connectivity conn)
    {
        var connMatrix = conn.MatrixItems;
        if (connMatrix == null)
            return null;
        int rowCont = connMatrix.GetLength(0);
        int colCont = connMatrix.GetLength(1);
        if (rowCont == 0 && colCont == 0)
            return null;
        var matrixBoolFlag = new bool[rowCont, colCont];
        for (int i = 0; i < rowCont; ++i)
        {
            for (int j = 0; j < colCont; ++j)
            {
                matrixBoolFlag[i, j] = false;
            }
        }
        return matrixBoolFlag;
    }
    /// <summary>
    /// True only when every flag is set; a grid with no cells also gives true.
    /// </summary>
    private static bool CanRemoveByBoolMatrix(bool[,] matrix)
    {
        for (int i = 0; i < matrix.GetLength(0); ++i)
        {
            for (int j = 0; j < matrix.GetLength(1); ++j)
            {
                if (!matrix[i, j])
                    return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Only stud and hole pairs whose direction vectors differ by at most EpsRate are compared.
    /// Each hole cell is matched to the first stud cell within EpsLength, searching the stud's
    /// first index and then its second, and both cells are flagged. Hole flags are new for each
    /// hole. Stud flags persist in boolMatrixs for the whole call, so several holes together can
    /// cover one stud.
    /// </summary>
    private static void RemoveCombinedStudAndHole(List<Connectivity> holeList, List<Connectivity> studList)
    {
        var removeHoles = new List<Connectivity>();
        var boolMatrixs = new Dictionary<Connectivity, bool[,]>();
        foreach (var hole in holeList)
        {
            var tHole = hole as Hole;
            var ret = CreateBoolMatrixForStudHole(tHole);
            foreach (var stud in studList)
            {
                var tStud = stud as Stud;
                if (Vector3.Distance(tHole.DirectionVector, tStud.DirectionVector) > EpsRate)
                    continue;
                bool[,] tRet;
                // Flags are created lazily, so only studs compared with at least one hole can be
                // removed.
                if (!boolMatrixs.TryGetValue(tStud, out tRet))
                {
                    tRet = CreateBoolMatrixForStudHole(tStud);
                    boolMatrixs.Add(tStud, tRet);
                }
                for (int i = 0; i < ret.GetLength(0); ++i)
                {
                    for (int j = 0; j < ret.GetLength(1); ++j)
                    {
                        for (int x = 0; x < tRet.GetLength(0); ++x)
                        {
                            bool flag = false;
                            for (int y = 0; y < tRet.GetLength(1); ++y)
                            {
                                if (Vector3.Distance(tHole.MatrixItems[i, j].Position, tStud.MatrixItems[x, y].Position) < EpsLength)
                                {
                                    ret[i, j] = true;
                                    tRet[x, y] = true;
                                    flag = true;
                                    break;
                                }
                            }
                            if (flag)
                                break;
                        }
                    }
                }
            }
            if (CanRemoveByBoolMatrix(ret))
                removeHoles.Add(tHole);
        }
        // Removal waits until all comparisons end, so a removed hole or stud still helped cover
        // the others.
        foreach (var hole in removeHoles)
        {
            holeList.Remove(hole);
        }
        foreach (var stud in boolMatrixs)
        {
            var t = stud.Key;
            if (CanRemoveByBoolMatrix(stud.Value))
                studList.Remove(t);
        }
    }
    /// <summary>
    /// Uses a's axis and plane only: the directions must match, b's position must lie within
    /// EpsLength of the plane through a's position, and the front directions must differ by a
    /// multiple of 90 degrees. Fronts turned by any other angle are not grouped.
    /// </summary>
    private static bool IsOnSamePlane(Connectivity a, Connectivity b)
    {
        Vector3 direct = a.DirectionVector;
        if (Vector3.Distance(direct, b.DirectionVector) > EpsRate)    //圆柱轴线平行
            return false;
        Plane plane = new Plane(direct, a.Position);
        if (Mathf.Abs(plane.GetDistanceToPoint(b.Position)) > EpsLength)    //两个圆柱轴线与但是两端面位置（Position）不重合
            return false;
        float dot = Mathf.Abs(Vector3.Dot(a.FrontDirectionVector, b.FrontDirectionVector));
        if (dot < EpsRate || Mathf.Abs(dot - 1) < EpsRate)  //两个圆柱平行或垂直
            return true;
        return false;
    }
    /// <summary>
    /// Turns every member to the first member's front direction in place. It then takes small
    /// connectors from a queue and merges each with the member whose GetIntersectionArea score is
    /// highest and above zero. The merged result replaces both in samePlaneList and rejoins the
    /// queue's end while it is still small. A small connector with no positive-scoring partner
    /// leaves the queue but stays in the group. Every member that remains ends up in toAddList.
    /// </summary>
    private static void MergeConnsOnSamePlane(List<Connectivity> samePlaneList, List<Connectivity> toAddList)
    {
        var frontDirect = samePlaneList[0].FrontDirectionVector;
        var smallConnList = new List<Connectivity>();
        foreach (var conn in samePlaneList)
        {
            ChangeDirection(conn, frontDirect);
            if (IsSmallConnectivity(conn))
                smallConnList.Add(conn);
        }

        Connectivity lastMerged = null;
        while (smallConnList.Count > 0)
        {
            var testConn = smallConnList[0];
            smallConnList.RemoveAt(0);
            if (testConn == lastMerged)
            {
                toAddList.AddRange(samePlaneList);
                return;
            }
            else if (lastMerged == null)
                lastMerged = testConn;
            float area = 0f;
            Connectivity maxIntersectionConn = null;
            foreach (var conn in samePlaneList)
            {
                if (testConn == conn)
                    continue;
                float rate = GetIntersectionArea(testConn, conn);
                if (rate > area)
                {
                    area = rate;
                    maxIntersectionConn = conn;
                }
            }
            if (maxIntersectionConn != null)
            {
                lastMerged = null;
                samePlaneList.Remove(testConn);
                samePlaneList.Remove(maxIntersectionConn);
                // The partner may itself be queued; removing it stops a merged-away connector from
                // being tested again.
                if (smallConnList.Contains(maxIntersectionConn))
                    smallConnList.Remove(maxIntersectionConn);
                testConn = Merge(testConn, maxIntersectionConn);
                if (IsSmallConnectivity(testConn))
                    smallConnList.Add(testConn);
                samePlaneList.Add(testConn);
            }
        }
        toAddList.AddRange(samePlaneList);
    }
    /// <summary>
    /// Height and Width are the largest cell indices, so 5 means six cells along that side.
    /// </summary>
    private static bool IsSmallConnectivity(Connectivity conn)
    {
        int minSize = 5;
        if (conn.Height <= minSize || conn.Width <= minSize)
            return true;
        return false;
    }

    /// <summary>
    /// Scores a possible merge in grid units. It returns -1 when the grids are offset by a fraction
    /// of a cell or share no cell. The score is twice the shared cells minus the cells of the joint
    /// box covered by neither. Example: a spans 0..3 by 0..1 and b spans 2..5 by 0..1. They share
    /// 2×2 = 4 cells, the box holds 6×2 = 12, waste is 12-8-8+4 = 0, and the score is 8.
    /// Corner-touching 3×3 grids at 0..2 and 2..4 share 1 cell and waste 25-9-9+1 = 8, so the score
    /// is -6.
    /// </summary>
    private static float GetIntersectionArea(Connectivity a, Connectivity b)
    {
        Vector2 aMin, aMax, bMin, bMax;
        GetMinMax(a, out aMin, out aMax);
        GetMinMax(b, out bMin, out bMax);
        // Offsets are rounded to tenths of a cell. A 2.0 offset gives 20 % 10 = 0 and passes; a
        // 1.5 offset gives 15 % 10 = 5 and fails.
        if (Mathf.RoundToInt((aMin.x - bMin.x) * 10) % 10 != 0)
            return -1;
        if (Mathf.RoundToInt((aMin.y - bMin.y) * 10) % 10 != 0)
            return -1;
        Vector2 areaMin = Vector2.Max(aMin, bMin);
        Vector2 areaMax = Vector2.Min(aMax, bMax);
        Vector2 delta = areaMax - areaMin;
        float eps = 0.02f;
        // Cell counts add 1, so a delta of 0 still means one shared row. A delta of -1 means the
        // grids sit side by side without overlap.
        if (delta.x < -eps || delta.y < -eps)
            return -1;
        float intersectionNum = (delta.x + 1) * (delta.y + 1);
        Vector2 unionMin = Vector2.Min(aMin, bMin);
        Vector2 unionMax = Vector2.Max(aMax, bMax);
        float boundsNum = (unionMax.x - unionMin.x + 1) * (unionMax.y - unionMin.y + 1);
        float aNum = (aMax.x - aMin.x + 1) * (aMax.y - aMin.y + 1);
        float bNum = (bMax.x - bMin.x + 1) * (bMax.y - bMin.y + 1);
        float wasteNum = boundsNum - aNum - bNum + intersectionNum;
        return 2 * intersectionNum - wasteNum;
    }
    /// <summary>
    /// Projects the first and last cells onto front and onto right (direction × front), divided by
    /// the grid unit, to get grid-space corners. x follows the first array index and y the second.
    /// </summary>
    private static void GetMinMax(Connectivity conn, out Vector2 min, out Vector2 max)
    {
        var front = UnitCoeffReverse * conn.FrontDirectionVector;
        var right = UnitCoeffReverse * Vector3.Cross(conn.DirectionVector, conn.FrontDirectionVector);
        var a = conn.MatrixItems[0, 0].Position;
        var b = conn.MatrixItems[conn.Height, conn.Width].Position;
        min = Vector2.zero;
        max = Vector2.zero;
        min.x = Vector3.Dot(a, front);
        min.y = Vector3.Dot(a, right);
        max.x = Vector3.Dot(b, front);
        max.y = Vector3.Dot(b, right);
    }
    /// <summary>
    /// Builds the result from a copy of a, with a cell grid spanning the combined box. Cells
    /// covered by neither keep Altitude -1. a's cells are copied in, and b's cells replace them
    /// only where b is higher. Indices are combined directly, so a and b must already share a
    /// front, which MergeConnsOnSamePlane arranges. Example: aMin (2,0) and bMin (0,1) give
    /// mergeMin (0,0). a's cell [0,0] lands at [2,0], and the origin moves two cells back along
    /// front.
    /// </summary>
    public static Connectivity Merge(Connectivity a, Connectivity b)
    {
        var conn = Connectivity.copy(a) as Connectivity;
        Vector2 aMin, aMax, bMin, bMax;
        GetMinMax(a, out aMin, out aMax);
        GetMinMax(b, out bMin, out bMax);
        var mergeMin = Vector2.Min(aMin, bMin);
        var mergeMax = Vector2.Max(aMax, bMax);
        int w = Mathf.RoundToInt(mergeMax.x - mergeMin.x);
        int h = Mathf.RoundToInt(mergeMax.y - mergeMin.y);
        var items = new MatrixItem[w + 1, h + 1];
        for (int i = 0; i <= w; ++i)
        {
            for (int j = 0; j <= h; ++j)
            {
                items[i, j] = new MatrixItem();
                items[i, j].Altitude = -1;
                items[i, j].ColumnIndex = i;
                items[i, j].RowIndex = j;
                items[i, j].ParentConn = conn;
            }
        }
        var aHeight = a.Height;
        var aWidth = a.Width;
        for (int i = 0; i <= aHeight; ++i)
        {
            for (int j = 0; j <= aWidth; ++j)
            {
                int x = i + Mathf.RoundToInt(aMin.x - mergeMin.x);
                int y = j + Mathf.RoundToInt(aMin.y - mergeMin.y);
                items[x, y].Altitude = a.MatrixItems[i, j].Altitude;
                items[x, y].OccupiedArea = a.MatrixItems[i, j].OccupiedArea;
            }
        }
        var bHeight = b.Height;
        var bWidth = b.Width;
        for (int i = 0; i <= bHeight; ++i)
        {
            for (int j = 0; j <= bWidth; ++j)
            {
                int x = i + Mathf.RoundToInt(bMin.x - mergeMin.x);
                int y = j + Mathf.RoundToInt(bMin.y - mergeMin.y);
                if (b.MatrixItems[i, j].Altitude > items[x, y].Altitude)
                {
                    items[x, y].Altitude = b.MatrixItems[i, j].Altitude;
                    items[x, y].OccupiedArea = b.MatrixItems[i, j].OccupiedArea;
                }
            }
        }

        var front = UnitCoeff * a.FrontDirectionVector;
        var right = UnitCoeff * Vector3.Cross(a.DirectionVector, a.FrontDirectionVector);
        var offset = (Vector3)(mergeMin - aMin);
        var pos = a.Position + offset.x * front + offset.y * right;

        conn.TransformMatrix = Matrix4x4Util.SetPosition(a.TransformMatrix, pos);
        conn.MatrixItems = items;
        conn.Height = items.GetLength(0) - 1;
        conn.Width = items.GetLength(1) - 1;
        // A merged hole keeps the smaller SubType of the two.
        if (conn.ConnType == PhysicalT.Hole && conn.SubType > b.SubType)
            conn.SubType = b.SubType;
        return conn;
    }
    // 只调整朝向，不翻转正反面
    public static void ChangeDirection(Connectivity conn, Vector3 targetForward)
    {
        // Rebuilds the cell grid and transform in place so the front follows targetForward,
        // turning about DirectionVector. An opposite front turns 180 degrees and keeps the grid's
        // shape. Every other case is handled as a quarter turn that swaps Height and Width. The
        // sign of (target × old) along the direction picks +90 or -90 degrees. Cells are copied
        // with caches cleared and indices and parent reset, and the new transform has unit scale.
        var oldForward = conn.FrontDirectionVector;
        var dot = Vector3.Dot(oldForward, targetForward);
        if (Mathf.Abs(dot - 1) < EpsRate)  // 2个朝向相同
            return;
        var direct = conn.DirectionVector;
        var width = conn.Width;
        var height = conn.Height;
        var oldMatrixItemsArray = conn.MatrixItems;
        var pos = conn.Position;
        var rot = Matrix4x4Util.getQuaternionFromTransformMatrix(conn.TransformMatrix);
        MatrixItem[,] newMatrixItems;
        // New cell [i, j] takes old [H - i, W - j], so the old last cell becomes the first. The
        // origin is moved back by the rotated local offset of index (width, height).
        if (Mathf.Abs(dot + 1) < EpsRate)
        {
            newMatrixItems = new MatrixItem[height + 1, width + 1];
            for (var i = 0; i <= height; ++i)
            {
                for (var j = 0; j <= width; ++j)
                {
                    var index1 = height - i;
                    var index2 = width - j;

                    newMatrixItems[i, j] = new MatrixItem(oldMatrixItemsArray[index1, index2]);
                    newMatrixItems[i, j].ClearCache();
                    newMatrixItems[i, j].ColumnIndex = i;
                    newMatrixItems[i, j].RowIndex = j;
                    newMatrixItems[i, j].ParentConn = conn;
                }
            }
            rot = Quaternion.AngleAxis(180, direct) * rot;
            var d = rot * MatrixItem.LocalPositionWithIndex(width, height);
            pos -= d;
        }
        else
        {
            var left = Vector3.Cross(targetForward, oldForward);
            newMatrixItems = new MatrixItem[width + 1, height + 1];
            // This branch maps new cell [i, j] to old [H - j, i].
            if (Vector3.Dot(left, direct) < 0)
            {
                for (var i = 0; i <= width; ++i)
                {
                    for (var j = 0; j <= height; ++j)
                    {
                        var index1 = height - j;
                        var index2 = i;

                        newMatrixItems[i, j] = new MatrixItem(oldMatrixItemsArray[index1, index2]);
                        newMatrixItems[i, j].ClearCache();
                        newMatrixItems[i, j].ColumnIndex = i;
                        newMatrixItems[i, j].RowIndex = j;
                        newMatrixItems[i, j].ParentConn = conn;
                    }
                }
                rot = Quaternion.AngleAxis(90, direct) * rot;
                var d = rot * MatrixItem.LocalPositionWithIndex(height, 0);
                pos -= d;
            }
            else
            {
                // This branch maps new cell [i, j] to old [j, W - i].
                for (var i = 0; i <= width; ++i)
                {
                    for (var j = 0; j <= height; ++j)
                    {
                        var index1 = j;
                        var index2 = width - i;

                        newMatrixItems[i, j] = new MatrixItem(oldMatrixItemsArray[index1, index2]);
                        newMatrixItems[i, j].ClearCache();
                        newMatrixItems[i, j].ColumnIndex = i;
                        newMatrixItems[i, j].RowIndex = j;
                        newMatrixItems[i, j].ParentConn = conn;
                    }
                }
                rot = Quaternion.AngleAxis(-90, direct) * rot;
                var d = rot * MatrixItem.LocalPositionWithIndex(0, width);
                pos -= d;
            }
        }
        conn.TransformMatrix = Matrix4x4.TRS(pos, rot, Vector3.one);
        conn.Height = newMatrixItems.GetLength(0) - 1;
        conn.Width = newMatrixItems.GetLength(1) - 1;
        conn.MatrixItems = newMatrixItems;
    }
}
