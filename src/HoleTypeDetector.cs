/*
 * Assigns a subtype (stud, one of three axle kinds, or plain hole) to Hole connectivities and
 * saves each part's connectivity list as a binary file. DetectHoleTypeForAll is a coroutine that
 * makes three passes over the .conn files. The first uses only the part's other connectivities;
 * the second adds the model's bounding box for files left unresolved. The third raycasts against
 * an instantiated part. DetectWithConnList holds the per-hole chain: nearby stud or axle, then
 * bounding box, then raycast, else plain hole. DetectHoleTypeWithPart runs that chain on
 * world-space copies of one part's connectivities and copies the subtypes back.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MEC;

public class HoleTypeDetector
{
    /// <summary>
    /// All three lengths are compared against distances in the units of connectivity positions;
    /// anything closer than PlateLength along the hole axis counts as a stud.
    /// </summary>
    private const float EpsLength = 2f; // Allowed error length
    private const float AxleLengthMargin = 3f; // Marginal value for checking whether an axle is inside of a hole
    private const float PlateLength = 14f; // A plate's height

    /// <summary>
    /// Yields null between chunks of work, so the caller must run it as a coroutine. Each pass
    /// reports progress to the progress box.
    /// </summary>
    public static IEnumerator DetectHoleTypeForAll()
    {
        ProgressBox.Instance(true, true);

        string dir = StudioPathInfoManager.LDrawHomeDirectory + "connectivity";
        List<string> fileList = new List<string>();
        List<string> fileLeftList = new List<string>();
        Dictionary<string, PEPart> nameToPartDic = new Dictionary<string, PEPart>();
        Dictionary<string, List<Connectivity>> nameToConnDic = new Dictionary<string, List<Connectivity>>();

        foreach (string file in Directory.GetFiles(dir))
        {
            if (file.ToLower().EndsWith(".conn"))
            {
                // Backslashes are normalised so the last '/' splits off the bare file name on
                // either path style.
                string f = file.Replace("\\", "/");
                int index = f.LastIndexOf('/');
                fileList.Add(f.Substring(index + 1));
            }
        }

        int nFilesPerFrame = 100;

        ProgressBox.current.Text = "Detect Hole Types with Connectivities";
        ProgressBox.current.TotalCount = fileList.Count;
        ProgressBox.current.CurrentCount = 0;

        yield return null;

        int currentCount = 0;
        // Files whose connectivity is not loaded yet are deferred to the next round after a yield.
        // The loop ends only once every listed file has been handled.
        while (fileList.Count > 0)
        {
            for (int i = 0; i < fileList.Count; ++i)
            {
                // Yields once per 100 files, at indices 99, 199 and so on.
                if (i % nFilesPerFrame == nFilesPerFrame - 1)
                {
                    ProgressBox.current.CurrentCount = currentCount;
                    yield return null;
                }
                if (!ConnectivityLibrary.Instance.isConnectivityForModelLoaded(fileList[i]))
                {
                    fileLeftList.Add(fileList[i]);
                    continue;
                }

                List<IConnectivity> connList1 = ConnectivityLibrary.Instance.getConnectivityForName(fileList[i]);
                if (connList1 == null || connList1.Count == 0)
                {
                    ++currentCount;
                    continue;
                }
                List<Connectivity> connList = new List<Connectivity>(connList1.Count);
                foreach (IConnectivity conn in connList1)
                {
                    connList.Add(conn as Connectivity);
                }
                bool hasHole = false;
                foreach (Connectivity conn in connList)
                {
                    if (conn.ConnType == PhysicalT.Hole)
                    {
                        hasHole = true;
                        break;
                    }
                }
                if (!hasHole)
                {
                    ++currentCount;
                    continue;
                }

                // forceDetect is true here, so even holes already marked as stud or axle are
                // re-detected using only the other connectivities. Success means every hole in the
                // file was matched.
                if (DetectWithConnList(fileList[i], connList, null, Matrix4x4.identity, null, true)) // 1st chance w/ force update
                {
                    WriteConnList(fileList[i], connList);

                    ++currentCount;
                }
                else
                {
                    ++currentCount;
                    // The same Connectivity objects carry into later passes, so subtypes found
                    // here are kept.
                    nameToConnDic.Add(fileList[i], connList);
                }
            }

            // Swaps the lists to reuse them: deferred files become the next round's work, and the
            // finished list is cleared to collect new leftovers.
            var temp = fileList;
            fileList = fileLeftList;
            fileLeftList = temp;
            fileLeftList.Clear();

            ProgressBox.current.CurrentCount = currentCount;
            yield return null;
        }
        // fileList is empty after the loop, so this refills it with only the files that are still
        // unresolved.
        fileList.AddRange(nameToConnDic.Keys);

        ProgressBox.current.Text = "Detect Hole Types with Models";
        ProgressBox.current.TotalCount = fileList.Count;
        ProgressBox.current.CurrentCount = 0;

        yield return null;

        currentCount = 0;
        while (fileList.Count > 0)
        {
            for (int i = 0; i < fileList.Count; ++i)
            {
                if (i % nFilesPerFrame == nFilesPerFrame - 1)
                {
                    ProgressBox.current.CurrentCount = currentCount;
                    yield return null;
                }

                List<Connectivity> connList = nameToConnDic[fileList[i]];

                // A null model means it is not loaded yet, so the file is retried next round.
                PEModel model = GetModel(fileList[i]);
                if (model == null)
                {
                    fileLeftList.Add(fileList[i]);
                    continue;
                }

                // A model with neither mesh nor children offers nothing to test, so the file is
                // counted but not written.
                if (model.Mesh == null && model.ChildCount == 0)
                {
                    ++currentCount;
                    continue;
                }

                // forceDetect is false, so holes already given a special subtype in the first pass
                // are skipped and only plain or unmatched holes are retried with the bounding box.
                if (DetectWithConnList(fileList[i], connList, model, Matrix4x4.identity, null, false))
                {
                    WriteConnList(fileList[i], connList);

                    ++currentCount;
                }
                else
                {
                    ++currentCount;

                    // Parts still unresolved are instantiated here for the raycast pass.
                    PEPart part = new PEPart();
                    part.Model = model;
                    part.Instantiate();
                    nameToPartDic.Add(fileList[i], part);
                }
            }

            var temp = fileList;
            fileList = fileLeftList;
            fileLeftList = temp;
            fileLeftList.Clear();

            ProgressBox.current.CurrentCount = currentCount;
            yield return null;
        }
        fileList.AddRange(nameToConnDic.Keys);

        ProgressBox.current.Text = "Detect Hole Types with Raycast";
        ProgressBox.current.TotalCount = nameToPartDic.Count;
        ProgressBox.current.CurrentCount = 0;

        yield return null;

        string errorContent = "";
        currentCount = 0;
        int failCount = 0;
        foreach (KeyValuePair<string, PEPart> pair in nameToPartDic)
        {
            string fileName = pair.Key;
            PEPart part = pair.Value;

            List<Connectivity> connList = nameToConnDic[fileName];

            // Each failed add is undone and retried a frame later, until the part is in the world;
            // then one more frame passes before detection.
            while (!GameWorld.Current.AddPartRecursively(part))
            {
                GameWorld.Current.OnRemovePart(part);
                yield return null;
            }
            yield return null;

            // Failures are collected and counted, but the list is written either way, with
            // unmatched holes already set to plain Hole.
            if (!DetectWithConnList(fileName, connList, part.Model, Matrix4x4.identity, part, false))
            {
                errorContent += fileName + " : " + part.Model.FileName + " : " + part.Model.Description + "\r\n";
                ++failCount;
            }

            WriteConnList(fileName, connList);

            // Every part is placed at the identity transform, so removing it keeps it out of the
            // next part's raycasts.
            GameWorld.Current.OnRemovePart(part);

            ++currentCount;
            ProgressBox.current.CurrentCount = currentCount;
            yield return null;
        }
        UnityEngine.Debug.Log("Fail: " + failCount);

        ProgressBox.current.Complete();
    }

    /// <summary>
    /// Works on copies of the connectivities placed by the part's global transform, with
    /// forceDetect on. The resulting subtypes are copied back only onto the original Hole objects
    /// recorded in the dictionary.
    /// </summary>
    public static void DetectHoleTypeWithPart(PEPart part)
    {
        Dictionary<Hole, Hole> origToCopiedHoleDic = new Dictionary<Hole, Hole>();
        List<Connectivity> connList = new List<Connectivity>();
        CollectConnectivity(part.Model, part.GlobalTransformMatrix, origToCopiedHoleDic, connList);

        DetectWithConnList(part.FileName, connList, part.Model, part.GlobalTransformMatrix, part, true);

        foreach (KeyValuePair<Hole, Hole> pair in origToCopiedHoleDic)
        {
            Hole origHole = pair.Key;
            Hole copiedHole = pair.Value;

            origHole.SubType = copiedHole.SubType;
        }
    }

    /// <summary>
    /// A plain Hole subtype is not special, so it is detected again even when forceDetect is off.
    /// </summary>
    private static bool IsSpecialHole(int subType)
    {
        HoleT holeType = (HoleT)subType;
        if (holeType == HoleT.Stud
            || holeType == HoleT.Axle
            || holeType == HoleT.AxleGoovedJoint
            || holeType == HoleT.AxleCross)
        {
            return true;
        }
        return false;
    }

    private static bool DetectWithHoleAndOtherConn(string fileName, Hole hole, Connectivity otherConn)
    {
        // Directions must be near parallel or opposite: an absolute dot of normalised vectors of
        // at least 0.9, about 25.8 degrees. Only studs and axles can decide a hole's type.
        if (Mathf.Abs(Vector3.Dot(hole.DirectionVector.normalized, otherConn.DirectionVector.normalized)) < 0.9)
        {
            return false;
        }

        PhysicalT connType = otherConn.ConnType;
        if (connType == PhysicalT.Stud)
        {
            return DetectWithHoleAndStud(fileName, hole, otherConn as Stud);
        }
        else if (connType == PhysicalT.Axle)
        {
            return DetectWithHoleAndAxle(fileName, hole, otherConn as Axle);
        }

        return false;
    }

    /// <summary>
    /// Checks hole cells at odd indices with altitude other than -1 against every stud cell, after
    /// projecting both onto the plane across the hole normal. A Manhattan distance under EpsLength
    /// is a match; the full distance then picks Stud (under PlateLength) or Hole. Example: with
    /// normal (0,1,0), hole at (0,0,0) and stud at (0,-8,1), the projections differ by 1, and the
    /// distance of about 8.06 gives Stud. The first match wins.
    /// </summary>
    private static bool DetectWithHoleAndStud(string fileName, Hole hole, Stud stud)
    {
        Vector3 normal = hole.DirectionVector.normalized;

        MatrixItem[,] holeMatrix = hole.MatrixItems;
        MatrixItem[,] studMatrix = stud.MatrixItems;

        for (int i = 1; i < holeMatrix.GetLength(0); i += 2)
        {
            for (int j = 1; j < holeMatrix.GetLength(1); j += 2)
            {
                if (holeMatrix[i, j].Altitude != -1)
                {
                    Vector3 holePos = holeMatrix[i, j].Position;
                    Vector3 holePosProj = ProjectedPosition(holePos, normal);
                    for (int k = 0; k < studMatrix.GetLength(0); k++)
                    {
                        for (int p = 0; p < studMatrix.GetLength(1); p++)
                        {
                            if (studMatrix[k, p].Altitude != -1)
                            {
                                Vector3 studPos = studMatrix[k, p].Position;
                                Vector3 studPosProj = ProjectedPosition(studPos, normal);
                                if (Vector3Util.ManhattanDistance(holePosProj, studPosProj) < EpsLength)
                                {
                                    if (Vector3.Distance(holePos, studPos) < PlateLength)
                                    {
                                        hole.SubType = (int)HoleT.Stud;
                                    }
                                    else
                                    {
                                        hole.SubType = (int)HoleT.Hole;
                                    }
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
        }

        return false;
    }

    private static bool DetectWithHoleAndAxle(string fileName, Hole hole, Axle axle)
    {
        // Other axle subtypes never classify a hole.
        if (axle.SubType != (int)AxleT.Axle
            && axle.SubType != (int)AxleT.Lego_refrigerator
            && axle.SubType != (int)AxleT.Classic_fancy)
        {
            return false;
        }

        Vector3 normal = axle.DirectionVector.normalized;
        Vector3 pos1 = axle.Position;
        Vector3 pos1Proj = ProjectedPosition(pos1, normal);
        // pos2 is the far end of the axle, Length back along its direction from pos1.
        Vector3 pos2 = pos1 - axle.Length * normal;

        MatrixItem[,] holeMatrix = hole.MatrixItems;
        for (int i = 1; i < holeMatrix.GetLength(0); i += 2)
        {
            for (int j = 1; j < holeMatrix.GetLength(1); j += 2)
            {
                if (holeMatrix[i, j].Altitude == -1)
                {
                    continue;
                }

                Vector3 holePos = holeMatrix[i, j].Position;
                Vector3 holePosProj = ProjectedPosition(holePos, normal);
                // The hole must sit on the axle's line and within Length + 3 of both ends.
                // Example: length 20, pos1 at y 0 and pos2 at y -20, both on the hole's line. A
                // hole at y -10 is 10 from each end and matches; at y -25 it is 25 from pos1, over
                // 23, and fails.
                if (Vector3Util.ManhattanDistance(holePosProj, pos1Proj) < EpsLength
                    && Vector3.Distance(holePos, pos1) < axle.Length + AxleLengthMargin
                    && Vector3.Distance(holePos, pos2) < axle.Length + AxleLengthMargin)
                {
                    if (axle.SubType == (int)AxleT.Axle)
                    {
                        hole.SubType = (int)HoleT.Axle;
                    }
                    else if (axle.SubType == (int)AxleT.Lego_refrigerator)
                    {
                        hole.SubType = (int)HoleT.AxleGoovedJoint;
                    }
                    else if (axle.SubType == (int)AxleT.Classic_fancy)
                    {
                        hole.SubType = (int)HoleT.AxleCross;
                    }
                    else
                    {
                        UnityEngine.Debug.Log(fileName + " " + ((AxleT)axle.SubType).ToString());
                    }

                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Removes the component along direction; this is a true projection only for unit vectors,
    /// which every caller passes.
    /// </summary>
    private static Vector3 ProjectedPosition(Vector3 position, Vector3 direction)
    {
        float dot = Vector3.Dot(position, direction);
        Vector3 vec = dot * direction;
        return position - vec;
    }

    /// <summary>
    /// Measures how far the model's max corner, then its min corner, lies along the reversed hole
    /// direction. A corner between EpsLength and PlateLength means Stud. Example: max corner 8
    /// units beyond gives Stud. At 20 units beyond it returns false at once, without trying the min
    /// corner.
    /// </summary>
    private static bool DetectHoleWithModel(Hole hole, PEModel model, Matrix4x4 modelMatrix)
    {
        Vector3 normal = -hole.DirectionVector.normalized;

        Vector3 posTest = modelMatrix.MultiplyPoint3x4(model.MaxPoint) - hole.Position;
        float dot = Vector3.Dot(normal, posTest);
        if (dot > EpsLength)
        {
            if (dot < PlateLength)
            {
                hole.SubType = (int)HoleT.Stud;
                return true;
            }
            else
            {
                return false;
            }
        }
        posTest = modelMatrix.MultiplyPoint3x4(model.MinPoint) - hole.Position;
        dot = Vector3.Dot(normal, posTest);
        if (dot > EpsLength && dot < PlateLength)
        {
            hole.SubType = (int)HoleT.Stud;
            return true;
        }

        return false;
    }

    private static bool DetectWithHoleAndRaycast(Hole hole)
    {
        Vector3 normal = -hole.DirectionVector.normalized;
        MatrixItem[,] matrix = hole.MatrixItems;

        // Offsets lie in the hole's local X-Z plane and are turned into world space by its
        // transform. The four diagonals use 3.89, since 3.89 times the square root of 2 is about
        // 5.5, the same radius as the straight offsets.
        Vector3[] testPositions = {
            new Vector3(0, 0, 0), // Center
            hole.TransformMatrix.MultiplyVector(new Vector3(11f / 2f, 0, 0)), // To right
            hole.TransformMatrix.MultiplyVector(new Vector3(-11f / 2f, 0, 0)), // To left
            hole.TransformMatrix.MultiplyVector(new Vector3(0, 0, 11f / 2f)), // To front
            hole.TransformMatrix.MultiplyVector(new Vector3(0, 0, -11f / 2f)), // To back
            hole.TransformMatrix.MultiplyVector(new Vector3(3.89f, 0, 3.89f)), // R45F45
            hole.TransformMatrix.MultiplyVector(new Vector3(3.89f, 0, -3.89f)), // R45B45
            hole.TransformMatrix.MultiplyVector(new Vector3(-3.89f, 0, 3.89f)), // L45F45
            hole.TransformMatrix.MultiplyVector(new Vector3(-3.89f, 0, -3.89f)), // L45B45
        };

        for (int i = 1; i < matrix.GetLength(0); i += 2)
        {
            for (int j = 1; j < matrix.GetLength(1); j += 2)
            {
                if (matrix[i, j].Altitude != -1)
                {
                    foreach (Vector3 testPos in testPositions)
                    {
                        Vector3 rayPos = matrix[i, j].Position + testPos;
                        RaycastHit hitInfo;
                        // Rays go against the hole direction and only hit colliders on the
                        // hole-detection layer.
                        if (Physics.Raycast(new Ray(rayPos, normal), out hitInfo, float.PositiveInfinity, BLPartEditor.LayerMaskHoleDetection))
                        {
                            // A hit closer than EpsLength is ignored and the next test position is
                            // tried.
                            if (hitInfo.distance < EpsLength)
                            {
                                continue;
                            }

                            if (hitInfo.distance < PlateLength)
                            {
                                hole.SubType = (int)HoleT.Stud;
                            }
                            else
                            {
                                hole.SubType = (int)HoleT.Hole;
                            }

                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    private static bool DetectWithConnList(string fileName, List<Connectivity> connList, PEModel model, Matrix4x4 modelMatrix, PEPart part, bool forceDetect)
    {
        // Every hole it checks must be classified for this to return true; holes skipped as
        // special leave the result unchanged.
        bool ret = true;
        foreach (Connectivity conn in connList)
        {
            if (conn.ConnType != PhysicalT.Hole)
            {
                continue;
            }
            if (!forceDetect && IsSpecialHole(conn.SubType))
            {
                continue;
            }

            Hole hole = conn as Hole;
            bool holeTypeIsUpdated = false;
            foreach (Connectivity conn2 in connList)
            {
                if (conn2 == conn)
                {
                    continue;
                }
                if (DetectWithHoleAndOtherConn(fileName, hole, conn2))
                {
                    holeTypeIsUpdated = true;
                    break;
                }
            }

            // The bounding-box test needs a model, and the raycast needs both a model and a part,
            // so null arguments cut the chain short.
            if (!holeTypeIsUpdated && model != null)
            {
                holeTypeIsUpdated = DetectHoleWithModel(hole, model, modelMatrix);

                if (!holeTypeIsUpdated && part != null)
                {
                    if (DetectWithHoleAndRaycast(hole))
                    {
                        holeTypeIsUpdated = true;
                    }
                }
            }

            // A stud match that chose Hole still counts as classified; only holes that no stage
            // classified fall back here and make the result false.
            if (!holeTypeIsUpdated)
            {
                hole.SubType = (int)HoleT.Hole;
            }
            ret = ret && holeTypeIsUpdated;
        }
        return ret;
    }

    /// <summary>
    /// Maps name.conn to name.dat and returns null while that model is not loaded, so the caller
    /// retries. A model with geometry is used directly. Otherwise the first mapping found by LDraw
    /// name, item number, item key or studio number names a replacement LDraw model. The empty
    /// model is returned when there is no mapping or the mapped number is empty.
    /// </summary>
    private static PEModel GetModel(string fileName)
    {
        string datName = fileName.Substring(0, fileName.Length - ".conn".Length) + ".dat";
        if (!PEModelLibrary.Instance.IsModelLoaded(datName, true))
        {
            return null;
        }

        PEModel model = PEModelLibrary.Instance.GetModel(datName, true);
        if (model.Mesh != null || model.ChildCount > 0)
        {
            return model;
        }

        List<PartInfo> infos = PartIdInfoManager.Instance.GetMappingInfoFromLDraw(datName);
        PartInfo info = null;
        if (infos == null || infos.Count == 0)
        {
            // Strips the four-character ".dat" extension.
            string nameWOKeyExt = datName.Substring(0, datName.Length - 4);
            infos = PartIdInfoManager.Instance.GetMappingInfoFromBLItemNo(nameWOKeyExt);
            if (infos == null || infos.Count == 0)
            {
                infos = PartIdInfoManager.Instance.GetMappingInfoFromBLItemKey(nameWOKeyExt);
                if (infos == null || infos.Count == 0)
                {
                    info = PartIdInfoManager.Instance.GetMappingInfoFromStudioItemNo(nameWOKeyExt);
                    if (info == null)
                    {
                        return model;
                    }
                }
                else
                {
                    info = infos[0];
                }
            }
            else
            {
                info = infos[0];
            }
        }
        else
        {
            info = infos[0];
        }

        if (string.IsNullOrEmpty(info.ldrawItemNo))
        {
            return model;
        }

        if (!PEModelLibrary.Instance.IsModelLoaded(info.ldrawItemNo, true))
        {
            return null;
        }

        model = PEModelLibrary.Instance.GetModel(info.ldrawItemNo, true);

        return model;
    }

    /// <summary>
    /// Writes each connectivity's binary record in list order into the custom connectivity folder
    /// under the same .conn name, replacing any existing file.
    /// </summary>
    private static void WriteConnList(string fileName, List<Connectivity> connList)
    {
        BinaryWriter bw = new BinaryWriter(new FileStream(StudioPathInfoManager.CustomConnectivityDir + fileName, FileMode.Create));
        foreach (Connectivity conn in connList)
        {
            bw.Write(conn.writeBytes());
        }
        bw.Flush();
        bw.Close();
    }

    /// <summary>
    /// Walks the model tree, multiplying transforms so each copied connectivity is in the
    /// coordinates of the top model. Connectivity children are leaves and are not walked into. Each
    /// original Hole is mapped to its copy so results can be written back.
    /// </summary>
    private static void CollectConnectivity(PEModel model, Matrix4x4 ancestorMatrix, Dictionary<Hole, Hole> origToCopiedHoleDic, List<Connectivity> connList)
    {
        foreach (PEPart part in model.ChildList)
        {
            if (part.Model.IsConnectivity && (part.Model as PEModelConnectivity).IsValid)
            {
                Connectivity conn = ConnFromPEFile.GetCopiedConnectivity(part, ancestorMatrix);
                if (conn != null)
                {
                    if (conn.ConnType == PhysicalT.Hole)
                    {
                        origToCopiedHoleDic.Add((part.Model as PEModelConnectivity).Connectivity as Hole, conn as Hole);
                    }
                    connList.Add(conn);
                }
                continue;
            }

            CollectConnectivity(part.Model, ancestorMatrix * part.TransformMatrix, origToCopiedHoleDic, connList);
        }
    }
}
