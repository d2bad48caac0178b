/*
 * Enumerates cubes whose six faces are each plain, stud or hole, with the +z face always a hole,
 * and groups them up to rotation. Equals tests two cubes under 24 rotation products, using a
 * per-side comparison delegate. The two Create methods run the 3^5 = 243 side combinations through
 * Equals to keep one cube per class. PrintAll logs and writes both groupings, plus a
 * cross-reference against the all-non-plain cubes.
 */
using System.Collections.Generic;
using UnityEngine;

public class CubePart
{
    /// <summary>
    /// Together with AdditionalRs, gives the rotations Equals tries; each of these six carries +y
    /// to a different face direction.
    /// </summary>
    private static Quaternion[] BaseRs = {
        Quaternion.AngleAxis(0, Vector3.right)
        ,Quaternion.AngleAxis(180, Vector3.right)
        ,Quaternion.AngleAxis(90, Vector3.right)
        ,Quaternion.AngleAxis(-90, Vector3.right)
        ,Quaternion.AngleAxis(90, Vector3.forward)
        ,Quaternion.AngleAxis(-90, Vector3.forward)
    };

    /// <summary>
    /// Quarter turns about y. Equals combines each of these with each BaseRs entry, giving 6 × 4 =
    /// 24 products.
    /// </summary>
    private static Quaternion[] AdditionalRs = {
        Quaternion.AngleAxis(0, Vector3.up)
        , Quaternion.AngleAxis(90, Vector3.up)
        , Quaternion.AngleAxis(180, Vector3.up)
        , Quaternion.AngleAxis(270, Vector3.up)
    };

    /// <summary>
    /// Values stored per side in m_sides; PrintAll's legend prints them as 0:empty, 1:stud, 2:hole.
    /// </summary>
    public const int SPlain = 0;
    public const int SStud = 1;
    public const int SHole = 2;

    /// <summary>
    /// Reference patterns, each given as five sides with the sixth forced to hole. PrintAll treats
    /// the last entry, with no plain side, as the target list, so it must stay last.
    /// </summary>
    public static CubePart[] RefCubes  = {
        new CubePart(new int[]{0,0,0,0,0}), //all plain
        new CubePart(new int[]{0,0,0,0,2}),
        new CubePart(new int[]{0,0,0,2,0}),
        new CubePart(new int[]{0,0,0,2,2}),
        new CubePart(new int[]{0,2,0,2,0}),
        new CubePart(new int[]{0,0,2,2,2}),
        new CubePart(new int[]{0,2,2,2,0}),
        new CubePart(new int[]{0,2,2,2,2}), //one plain
        new CubePart(new int[]{2,2,2,2,2}), //no plain
    };

    /// <summary>
    /// Indexed as Index2Point maps it: 0/1 = -x/+x, 2/3 = -y/+y, 4/5 = -z/+z.
    /// </summary>
    private int[] m_sides;
    public int NumPlain
    {
        get
        {
            // -1 marks the count as not yet computed. The sides never change after construction,
            // so the count is computed once and cached.
            if (m_numPlain < 0)
            {
                m_numPlain = 0;
                foreach (int i in m_sides)
                {
                    if (i == SPlain) m_numPlain++;
                }
            }
            return m_numPlain;
        }
    }

    private int m_numPlain = -1;

    /// <summary>
    /// Copies the values rather than keeping ss, because the Create methods keep mutating one
    /// testValues array after constructing each part. ss must hold at least five entries; extra
    /// entries are ignored.
    /// </summary>
    private CubePart(int[] ss)
    {
        m_sides = new int[6];
        for (int i = 0; i < 5; i++)
        {
            m_sides[i] = ss[i];
        }
        m_sides[5] = SHole;
    }

    /// <summary>
    /// Even index gives the negative unit axis, odd the positive: index 3 → 3 / 2 = 1 (y), odd →
    /// (0, 1, 0).
    /// </summary>
    private Vector3 Index2Point(int index)
    {
        Vector3 result = Vector3.zero;
        int i = index / 2;
        if (index % 2 == 0)
        {
            result[i] = -1;
            return result;
        }

        result[i] = 1;
        return result;
    }

    /// <summary>
    /// The 0.5 threshold absorbs float error left by quaternion rotation, e.g. 0.99999 or 1e-8. A
    /// vector with no component beyond ±0.5 yields 6.
    /// </summary>
    private int Point2Index(Vector3 point)
    {
        for (int i = 0; i < 3; i++)
        {
            if (Mathf.Abs(point[i]) <= 0.5) continue;

            int add = 0;
            if (point[i] > 0) add = 1;
            return i * 2 + add;
        }
        return 6;
    }

    delegate bool SideEqualDelegate(int refCubeSide, int testCubeSide);

    /// <summary>
    /// True if some rotation makes compare accept every side pair. For each ref side, the code
    /// rotates its outward direction, finds which test side lies there, and compares the two
    /// values. The delegate decides what counts as equal.
    /// </summary>
    static bool Equals(CubePart refCube, CubePart testCube, SideEqualDelegate compare)
    {
        foreach (Quaternion add in BaseRs)
        {
            foreach (Quaternion t in AdditionalRs)
            {
                // Product order matters: t * add applies add first, then the y turn.
                Quaternion symmetry = t * add;
                bool allSideCheck = true;
                for (int i = 0; i < 6; i++)
                {
                    Vector3 refSidePoint = refCube.Index2Point(i);
                    refSidePoint = symmetry * refSidePoint;
                    int testIndex = testCube.Point2Index(refSidePoint);

                    if (compare(refCube.m_sides[i], testCube.m_sides[testIndex]))
                    {
                        continue;
                    }
                    allSideCheck = false;
                    break;
                }

                if (allSideCheck) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns six lists indexed by how many of the five free sides are plain (0 to 5). A
    /// combination is added only if no cube already in its list matches it exactly under rotation.
    /// </summary>
    public static List<CubePart>[] CreateUniqueCubePartListByPlainCount()
    {
        List<CubePart>[] result = new List<CubePart>[6];
        for (int i = 0; i < 6; i++)
        {
            result[i] = new List<CubePart>();
        }

        int[] testValues = new int[5];
        for (testValues[0] = 0; testValues[0] < 3; testValues[0]++)
        {
            for (testValues[1] = 0; testValues[1] < 3; testValues[1]++)
            {
                for (testValues[2] = 0; testValues[2] < 3; testValues[2]++)
                {
                    for (testValues[3] = 0; testValues[3] < 3; testValues[3]++)
                    {
                        for (testValues[4] = 0; testValues[4] < 3; testValues[4]++)
                        {
                            int plainCount = 0;
                            for (int i = 0; i < 5; i++)
                            {
                                if (testValues[i] == SPlain) plainCount++;
                            }

                            List<CubePart> list = result[plainCount];

                            CubePart part = new CubePart(testValues);
                            bool exists = false;
                            foreach (CubePart listPart in list)
                            {
                                if (!Equals(listPart, part, UniqueEqual)) continue;

                                exists = true;
                                break;
                            }

                            if (!exists)
                            {
                                list.Add(part);
                            }
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Each of the 243 combinations joins the list of every reference cube it matches when stud and
    /// hole are treated as interchangeable. Exact rotational duplicates within that list are
    /// skipped. For example, {0,0,0,0,1} gives sides 0,0,0,0,1,2 and matches RefCubes[1] under the
    /// identity.
    /// </summary>
    public static List<CubePart>[] CreateUniqueCubePartListByRefCubes()
    {
        List<CubePart>[] result = new List<CubePart>[RefCubes.Length];
        for (int i = 0; i < RefCubes.Length; i++)
        {
            result[i] = new List<CubePart>();
        }

        int[] testValues = new int[5];
        for (testValues[0] = 0; testValues[0] < 3; testValues[0]++)
        {
            for (testValues[1] = 0; testValues[1] < 3; testValues[1]++)
            {
                for (testValues[2] = 0; testValues[2] < 3; testValues[2]++)
                {
                    for (testValues[3] = 0; testValues[3] < 3; testValues[3]++)
                    {
                        for (testValues[4] = 0; testValues[4] < 3; testValues[4]++)
                        {
                            CubePart part = new CubePart(testValues);

                            for (int index = 0; index < RefCubes.Length; index++)
                            {
                                // Equal plain counts are needed for StudHoleEqual to succeed, so
                                // this is a cheap exit before the 24-rotation test.
                                if (RefCubes[index].NumPlain != part.NumPlain) continue;
                                if (!Equals(RefCubes[index], part, StudHoleEqual)) continue;

                                bool exists = false;
                                foreach (CubePart i in result[index])
                                {
                                    if (!Equals(i, part, UniqueEqual)) continue;
                                    exists = true;
                                    break;
                                }

                                if (!exists)
                                {
                                    result[index].Add(part);
                                }
                            }
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Six comma-separated side values, e.g. "0, 0, 0, 0, 1, 2".
    /// </summary>
    public override string ToString()
    {
        string text = m_sides[0].ToString();
        for (int i = 1; i < 6; i++)
        {
            text += ", ";
            text += m_sides[i].ToString();
        }
        return text;
    }

    static bool UniqueEqual(int refCubeSide, int testCubeSide)
    {
        return refCubeSide == testCubeSide;
    }

    /// <summary>
    /// Plain must face plain; stud and hole may face each other or themselves.
    /// </summary>
    static bool StudHoleEqual(int refCubeSide, int testCubeSide)
    {
        if (refCubeSide == SPlain) return testCubeSide == SPlain;
        return testCubeSide != SPlain;
    }

    /// <summary>
    /// A plain reference side accepts any test value; other reference sides need an exact match.
    /// </summary>
    static bool RefPlainIgnoreEqual(int refCubeSide, int testCubeSide)
    {
        if (refCubeSide == SPlain) return true;
        return refCubeSide == testCubeSide;
    }

    /// <summary>
    /// Logs the per-plain-count list sizes and their total. It then builds text from the
    /// reference-cube grouping and writes it out as a file.
    /// </summary>
    public static void PrintAll()
    {
        List<string> allLines = new List<string>(); ;
        List<CubePart>[] partLists = CreateUniqueCubePartListByPlainCount();

        int total = 0;
        for (int i = 0; i < 6; i++)
        {
            Debug.Log("!!!! " + i + " count " + partLists[i].Count);
            total += partLists[i].Count;
        }

        Debug.Log("Total: " + total);

        // Each line ends in \r, and WriteAllLines adds its own line terminator after it.
        allLines.Add("0:empty, 1:stud, 2:hole\r");
        partLists = CreateUniqueCubePartListByRefCubes();
        for (int i = 0; i < RefCubes.Length; i++)
        {
            allLines.Add("!!!!  " + RefCubes[i] + "  count: " + partLists[i].Count + "\r");
            foreach (CubePart cp in partLists[i])
            {
                allLines.Add(cp.ToString() + "\r");
            }
        }

        allLines.Add(" \r");
        allLines.Add(" \r");

        allLines.Add("Max Cubes\r");
        // For each cube grouped under the other references, lists the all-non-plain cubes that
        // agree with it on every non-plain side under some rotation.
        List<CubePart> maxPartList = partLists[RefCubes.Length - 1];
        for (int i = 0; i < RefCubes.Length - 1; i++)
        {
            foreach (CubePart refCube in partLists[i])
            {
                allLines.Add("Target " + RefCubes[i] + " => " + refCube + "\r");
                foreach (CubePart maxPart in maxPartList)
                {
                    if (!Equals(refCube, maxPart, RefPlainIgnoreEqual)) continue;

                    allLines.Add(maxPart.ToString() + "\r");
                }
            }
        }

        System.IO.File.WriteAllLines("/Users/user/Downloads/Cube.txt", allLines.ToArray());
    }
}
