/*
 * Adds outline (edge-line) meshes to a copied part tree, or strips them off. Triangle edges from
 * each non-tool part's face and color meshes go to a shared static generator, and segments already
 * drawn by an existing edge mesh are cut out before being handed over. The generator's per-part
 * output is merged with the part's old edge lines, deduplicated and stored back in local space.
 * The three static helpers are created lazily, shared by every call and emptied after each run, so
 * runs must not overlap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


public class PEOutliner
{
    /// <summary>
    /// Accumulates triangle edges between CollectEdges and GenerateOutlines, then is cleared;
    /// created on first use by either the property setter or GenerateOutlines.
    /// </summary>
    private static OutlineGenerator s_generator = null;
    /// <summary>
    /// Lines of the current run's existing edge meshes, matched within Eps so nearly equal lines
    /// share one entry.
    /// </summary>
    private static NearHashSet<Line> s_existingLineSet = null;
    /// <summary>
    /// Two scratch lists that AddEdge alternates between while subtracting existing segments; each
    /// is cleared before AddEdge returns.
    /// </summary>
    private static List<EdgeBase>[] s_tempEdgeLists = null;

    private const float Eps = 0.05f;

    // 数字が小さいほど検出する線の数が減る。
    public static float Sensitivity
    {
        get
        {
            // Before the generator exists, the default 0.71 is reported without creating it.
            return s_generator == null ? 0.71f : s_generator.Sensitivity;
        }
        set
        {
            if (s_generator == null)
            {
                s_generator = new OutlineGenerator(Eps);
            }
            s_generator.Sensitivity = value;
        }
    }
    public static PEPart GenerateOutlines(PEPart part)
    {
        if (part == null)
        {
            return null;
        }

        if (s_generator == null)
        {
            s_generator = new OutlineGenerator(Eps);
        }
        if (s_existingLineSet == null)
        {
            s_existingLineSet = new NearHashSet<Line>(Eps);
        }
        if (s_tempEdgeLists == null)
        {
            s_tempEdgeLists = new List<EdgeBase>[2];
            s_tempEdgeLists[0] = new List<EdgeBase>();
            s_tempEdgeLists[1] = new List<EdgeBase>();
        }

        // All changes go to the copy, and the caller's part is left untouched.
        PEPart outputPart = part.Copy();

        // 対象パートに既に存在するEdgeをset内に格納しておく。
        CollectExistingEdges(outputPart);

        // 対象パートのEdgeを収集する。
        CollectEdges(outputPart);

        // Existing lines are only needed while edges are being filtered, so they are dropped
        // before the next run can see them.
        s_existingLineSet.Clear();

        Dictionary<PEPart, List<Vector3>> vertexListDic = new Dictionary<PEPart, List<Vector3>>();
        Dictionary<PEPart, List<int>> indexListDic = new Dictionary<PEPart, List<int>>();

        // The generator fills one vertex list and one index list per part, with vertices in global
        // space like the edges fed to it.
        s_generator.GenerateOutlines(vertexListDic, indexListDic);
        s_generator.Clear();

        foreach (KeyValuePair<PEPart, List<Vector3>> pair in vertexListDic)
        {
            PEPart p = pair.Key;
            List<Vector3> vertexList = pair.Value;
            List<int> indexList = indexListDic[p];

            if (p.Model.MeshEdge != null && p.Model.MeshEdge.vertices != null)
            {
                // The old edge vertices go after the new ones, so their indices are shifted by
                // this count, e.g. 40 new vertices turn old index 3 into 43.
                int indexOffset = vertexList.Count;
                vertexList.AddRange(p.Model.MeshEdge.vertices.CreateTransformedArray(p.GlobalTransformMatrix));
                foreach (int oldIndex in p.Model.MeshEdge.GetIndices(0))
                {
                    indexList.Add(oldIndex + indexOffset);
                }
            }

            OutlineGenerator.RemoveDuplicatedVertices(vertexList, indexList);

            // Vertices were gathered in global space, so the inverse transform brings them back to
            // the part's local space before the mesh is rebuilt.
            p.Model.CreateMeshEdge(vertexList.ToArray().CreateTransformedArray(p.GlobalTransformMatrix.inverse), indexList.ToArray());
        }

        return outputPart;
    }
    public static void GenerateOutlines(PEPart part, Action<PEPart> onFinalize)
    {
        // Runs synchronously; on null input the callback still gets null, unless the callback
        // itself is null.
        if (part == null || onFinalize == null)
        {
            onFinalize?.Invoke(null);
            return;
        }

        PEPart outputPart = GenerateOutlines(part);
        onFinalize(outputPart);
    }
    public static void RemoveOutlines(PEPart part, Action<PEPart> onFinalize)
    {
        if (part == null || onFinalize == null)
        {
            onFinalize?.Invoke(null);
            return;
        }

        PEPart copied = part.Copy();

        RemoveEdges(copied);

        onFinalize(copied);
    }

    // EdgeのみのPEPartを含めて、何かを削除していたら trueを返す。
    private static bool RemoveEdges(PEPart part)
    {
        // Also turns true when a child removed something, so ModelModified reaches every ancestor
        // of a changed part.
        bool removed = false;   // meshを削除したかどうか

        int childCount = part.Model.ChildCount;
        if (childCount > 0)
        {
            bool[] removedFlags = new bool[part.Model.ChildCount];
            for (int i = 0; i < childCount; i++)
            {
                PEPart child = part.Model.ChildAt(i);

                // 子Partsを先に処理しておく
                bool ret = RemoveEdges(child);
                removed |= ret;

                if (child.Model.IsEmptyModel())
                {
                    // EdgeのみのPart なので、削除するためのマーキングだけしておく
                    removedFlags[i] = true;

                    removed = true;
                }
                else
                {
                    removedFlags[i] = false;
                }
            }

            // 後ろから削除していく
            for (int i = childCount - 1; i >= 0; i--)
            {
                // Going backwards keeps the lower indices valid while children are removed.
                if (removedFlags[i])
                {
                    part.Model.RemoveChildAt(i);
                }
            }
        }

        // 辺のメッシュを削除する
        if (part.Model.MeshEdge != null)
        {
            part.Model.ClearEdge();

            removed = true;
        }

        if (removed)
        {
            part.ModelModified();
        }

        return removed;
    }
    private static void CollectExistingEdges(PEPart part)
    {
        // Tool parts and their whole subtrees are skipped, both here and in CollectEdges.
        if (part.Model.IsTool)
        {
            return;
        }

        // EdgeのMeshが存在していたら追加する
        if (part.Model.MeshEdge != null)
        {
            Vector3[] vertices = part.Model.MeshEdge.vertices;
            int[] indices = part.Model.MeshEdge.GetIndices(0);
            int count = indices.Length;
            // Indices are read in pairs as line segments, and a trailing odd index is ignored.
            for (int i = 0; i < count - 1; i += 2)
            {
                // index順に Topology = Lines で描画されるものとする。
                Vector3 v1 = part.GlobalTransformMatrix.MultiplyPoint3x4(vertices[indices[i]]);
                Vector3 v2 = part.GlobalTransformMatrix.MultiplyPoint3x4(vertices[indices[i + 1]]);
                EdgeBase edgeBase = new EdgeBase(v1, v2, Eps);

                Line line = new Line(edgeBase);

                // Add hands back the line already stored for a matching key, so collinear segments
                // gather in one Line's edge list.
                line = s_existingLineSet.Add(line);
                line.Add(edgeBase);
            }
        }

        // 子にも対して再帰的に処理する
        foreach (PEPart child in part.Model.ChildList)
        {
            if (!child.Model.IsTool)
            {
                CollectExistingEdges(child);
            }
        }
    }

    // 対象PEPartのEdgeを収集する。
    private static void CollectEdges(PEPart part)
    {
        if (part.Model.IsTool)
        {
            return;
        }

        // Edges from both meshes are collected, and a triangle edge shared by both is passed
        // twice.
        Mesh[] meshes = new Mesh[] { part.Model.MeshFace, part.Model.MeshColor };
        foreach (Mesh mesh in meshes)
        {
            if(mesh == null) continue;

            Vector3[] vertices = mesh.vertices;
            int[] indices = mesh.triangles;
            int count = indices.Length;
            for (int i = 0; i < count - 2; i += 3)
            {
                Vector3 v0 = part.GlobalTransformMatrix.MultiplyPoint3x4(vertices[indices[i]]);
                Vector3 v1 = part.GlobalTransformMatrix.MultiplyPoint3x4(vertices[indices[i + 1]]);
                Vector3 v2 = part.GlobalTransformMatrix.MultiplyPoint3x4(vertices[indices[i + 2]]);

                Vector3 diff01 = v1 - v0;
                Vector3 diff02 = v2 - v0;

                // triangleがおかしい可能性がある場合は無視する
                if (Mathf.Abs(Vector3.Dot(diff01.normalized, diff02.normalized)) > 0.9999f)
                {
                    continue;
                }

                // The triangle is skipped when its two sides from v0 are almost parallel (|cos|
                // above 0.9999), because the normal would be unreliable.
                Vector3 normal = Vector3.Cross(diff01, diff02).normalized;
                AddEdge(v0, v1, normal, part);
                AddEdge(v1, v2, normal, part);
                AddEdge(v2, v0, normal, part);
            }
        }

        // 子にも対して再帰的に処理する
        foreach (PEPart child in part.Model.ChildList)
        {
            if (!child.Model.IsTool)
            {
                CollectEdges(child);
            }
        }
    }

    // EdgeをgeneratorのEdgeListに追加
    // 既存の線と重複した部分があれば、除外した線を追加する。
    private static void AddEdge(Vector3 v1, Vector3 v2, Vector3 faceNormal, PEPart part)
    {
        EdgeBase edgeBase = new EdgeBase(v1, v2, Eps);
        Line tmpLine = new Line(edgeBase);

        // With no matching existing line the whole edge goes straight to the generator.
        if (!s_existingLineSet.TryGetValue(tmpLine, out Line existingLine))
        {
            s_generator.AddEdge(v1, v2, faceNormal, part);
            return;
        }

        int toggle1 = 0;
        int toggle2 = 1;

        s_tempEdgeLists[toggle1].Add(edgeBase);

        foreach (EdgeBase edge in existingLine.EdgeList)
        {
            // 既存の線の一部が data内容と重複している場合はEdgeを分割し、分割したエッジのうち
            // 重複してないものを dataとして追加する。
            foreach (EdgeBase data in s_tempEdgeLists[toggle1])
            {
                RemoveIntersection(edge, data, s_tempEdgeLists[toggle2]);
            }
            s_tempEdgeLists[toggle1].Clear();

            // Pieces that survive one existing segment become the input for the next, e.g. list 0
            // feeds list 1, then list 1 feeds list 0.
            toggle1 = toggle2;
            toggle2 = (toggle1 + 1) % 2;
        }

        // After the loop, toggle1 points at the list holding what no existing segment covered,
        // which may be empty.
        foreach (EdgeBase edge in s_tempEdgeLists[toggle1])
        {
            s_generator.AddEdge(edge.Vertices[0], edge.Vertices[1], faceNormal, part);
        }
        s_tempEdgeLists[toggle1].Clear();
    }

    // 線が重なっている部分を除去する。
    private static void RemoveIntersection(EdgeBase existingEdge, EdgeBase inputEdge, List<EdgeBase> outputEdgeList)
    {
        // The axis is the one where the second vertex exceeds the first by the most, and ordering
        // along it decides overlap.
        int axis = 0;
        float span = inputEdge.Vertices[1][0] - inputEdge.Vertices[0][0];
        for (int i = 1; i < 3; i++)
        {
            float span2 = inputEdge.Vertices[1][i] - inputEdge.Vertices[0][i];
            if (span2 > span)
            {
                span = span2;
                axis = i;
            }
        }

        // 線が交わっていなかったら data配列に線を追加して終わり
        if (inputEdge.Vertices[0][axis] > existingEdge.Vertices[1][axis] || inputEdge.Vertices[1][axis] < existingEdge.Vertices[0][axis])
        {
            // On that axis the segments are disjoint, so the input edge passes through unchanged.
            outputEdgeList.Add(inputEdge);
            return;
        }

        // 交わっているなら重なっていない部分だけを data配列に追加する。
        if (inputEdge.Vertices[0][axis] < existingEdge.Vertices[0][axis])
        {
            // Keeps the piece before the existing segment starts, e.g. input 0..10 against
            // existing 3..6 gives 0..3.
            outputEdgeList.Add(new EdgeBase(inputEdge.Vertices[0], existingEdge.Vertices[0], Eps));
        }

        if (inputEdge.Vertices[1][axis] > existingEdge.Vertices[1][axis])
        {
            // Keeps the piece after the existing segment ends (6..10 in the example), and an input
            // inside the existing segment yields nothing.
            outputEdgeList.Add(new EdgeBase(existingEdge.Vertices[1], inputEdge.Vertices[1], Eps));
        }
    }
}
