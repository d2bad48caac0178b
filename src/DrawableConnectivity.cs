/*
 * Builds the editor visual for one connectivity of a part, and computes the bounding boxes the
 * model caches for that connectivity. Create ties a part and its connectivity to a new GameObject.
 * CreatePrimitives then either instantiates a ConnMeshManager mesh stretched to the connectivity's
 * length, or falls back to Unity primitives parented under this object on the connectivity layer.
 * The static UpdateModelMinMax path repeats the mesh-and-cap and stud-grid choices without
 * creating objects, and hands min/max points to the model through AddCachedMinMaxPoint.
 * UpdateColor hides the object or paints every descendant renderer with one material.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every object this class builds is parented under this transform, so hiding the root or walking
/// its descendants in UpdatePartColorRecursively reaches all of them.
/// </summary>
public class DrawableConnectivity : Drawable
{
    /// <summary>
    /// Assigned only in Create, before any primitive is built; every builder and the coloring path
    /// read it, so it must be set first.
    /// </summary>
    private Connectivity m_conn;

    private static GameObject s_meshPrefab;

    private const string MeshName = "Mesh";

    /// <summary>
    /// Loaded lazily into a static shared by all instances; if Resources.Load finds nothing, the
    /// field stays null and the load is retried on the next access.
    /// </summary>
    private static GameObject MeshPrefab
    {
        get
        {
            if (s_meshPrefab == null)
            {
                s_meshPrefab = Resources.Load("Prefabs/GameWorld/MeshPrefab") as GameObject;
            }
            return s_meshPrefab;
        }
    }

    public Connectivity Conn
    {
        get { return m_conn; }
    }

    /// <summary>
    /// Does nothing for connectivities; their children are built once, in Create, through
    /// CreatePrimitives.
    /// </summary>
    public override void UpdatePartMesh(bool isInverted = false)
    {
    }

    public static DrawableConnectivity Create(PEPart part)
    {
        var gameObject = new GameObject();
        var drawable = gameObject.AddComponent<DrawableConnectivity>();
        // Instantiate runs before Model is read; the cast needs a PEModelConnectivity, otherwise
        // model is null and the next line throws.
        part.Instantiate();
        var model = part.Model as PEModelConnectivity;
        // m_part and m_conn must be assigned before CreatePrimitives, which reads m_conn, and
        // before UpdateColor, which reads m_part.IModel.
        drawable.m_part = part;
        drawable.m_conn = model.Connectivity;
        drawable.CreatePrimitives();
        drawable.UpdateColor();
        // Only the root's layer is set here; each created child sets the same layer itself.
        gameObject.layer = BLPartEditor.LayerConn;
        return drawable;
    }

    /// <summary>
    /// Computes the bounds the AddMesh mesh would cover without creating any GameObject, so it must
    /// use the same cap flags, the same length rule and the same top-anchored stretch as AddMesh.
    /// Returns false when ConnMeshManager has no mesh for the combination.
    /// </summary>
    private static bool UpdateModelMinMaxByMesh(PEModelConnectivity model, int subType, Vector3 moveVector)
    {
        bool isCappedStart = false;
        bool isCappedEnd = false;
        // Only axles and sliders carry cap flags; every other type looks up its mesh with both
        // flags false.
        if (model.Connectivity.ConnType == PhysicalT.Axle)
        {
            var conn = model.Connectivity as Axle;
            isCappedStart = conn.IsStartCapped;
            isCappedEnd = conn.IsEndCapped;
        }
        else if (model.Connectivity.ConnType == PhysicalT.Slider)
        {
            var conn = model.Connectivity as Slider;
            isCappedStart = conn.IsStartCapped;
            isCappedEnd = conn.IsEndCapped;
        }
        var peMeshPart = ConnMeshManager.Instance.CreatePart(model.Connectivity.ConnType, subType, isCappedStart, isCappedEnd);
        if (peMeshPart == null) return false;
        float lengthLenghtened = 0f;
        float realLength = 0f;
        if (model.Connectivity.ConnType == PhysicalT.Axle)
        {
            realLength = (model.Connectivity as Axle).Length;
        }
        else if (model.Connectivity.ConnType == PhysicalT.Slider)
        {
            realLength = (model.Connectivity as Slider).Length;
        }
        // A positive length stretches the mesh: the part beyond baseLength is replaced by the real
        // length. Example: Size.y 10, baseLength 8 and realLength 20 give 10 - 8 + 20 = 22.
        if (realLength > 0)
        {
            float baseLength = ConnMeshManager.Instance.GetBaseLength(model.Connectivity.ConnType, subType, isCappedStart, isCappedEnd);
            lengthLenghtened = peMeshPart.Size.y - baseLength + realLength;
        }
        // The offset is applied first, so min and max are read at the shifted position, such as a
        // stud cell placed on the grid.
        peMeshPart.Position = peMeshPart.Position + moveVector;
        var minPoint = peMeshPart.MinPoint;
        var maxPoint = peMeshPart.MaxPoint;
        // The stretched mesh keeps its top, so only the bottom moves. With a max y of 0 and a
        // length of 22, min y becomes -22; x and z keep the unscaled extent.
        if (lengthLenghtened > 0)
        {
            minPoint.y = peMeshPart.MaxPoint.y - lengthLenghtened;
        }
        // Stud and hole bounds are added with the flag false; every other type is added with true.
        bool isCached = (model.Connectivity.ConnType != PhysicalT.Stud && model.Connectivity.ConnType != PhysicalT.Hole);
        model.AddCachedMinMaxPoint(minPoint, maxPoint, isCached);
        return true;
    }

    /// <summary>
    /// Adds a child holding the ConnMeshManager mesh for this connectivity and subtype, offset by
    /// moveVector and stretched along y to the connectivity's length. Returns false without
    /// creating anything when no mesh exists, so callers fall back to primitives. CreateStud passes
    /// a cell altitude as the subtype.
    /// </summary>
    private bool AddMesh(int subType, Vector3 moveVector)
    {
        bool isCappedStart = false;
        bool isCappedEnd = false;
        if (m_conn.ConnType == PhysicalT.Axle)
        {
            isCappedStart = (m_conn as Axle).IsStartCapped;
            isCappedEnd = (m_conn as Axle).IsEndCapped;
        }
        else if (m_conn.ConnType == PhysicalT.Slider)
        {
            isCappedStart = (m_conn as Slider).IsStartCapped;
            isCappedEnd = (m_conn as Slider).IsEndCapped;
        }
        var peMeshPart = ConnMeshManager.Instance.CreatePart(m_conn.ConnType, subType, isCappedStart, isCappedEnd);
        if (peMeshPart == null) return false;
        var scale = Vector3.one;
        float realLength = 0f;
        if (m_conn.ConnType == PhysicalT.Axle)
        {
            realLength = (m_conn as Axle).Length;
        }
        else if (m_conn.ConnType == PhysicalT.Slider)
        {
            realLength = (m_conn as Slider).Length;
        }
        // Uses the same length rule as UpdateModelMinMaxByMesh; the y factor maps the mesh height
        // to the stretched length, e.g. 22 / 10 = 2.2.
        if (realLength > 0)
        {
            float baseLength = ConnMeshManager.Instance.GetBaseLength(m_conn.ConnType, subType, isCappedStart, isCappedEnd);
            float lengthLenghtened = peMeshPart.Size.y - baseLength + realLength;
            scale.y = lengthLenghtened / peMeshPart.Size.y;
        }
        var meshObj = GameObject.Instantiate(Drawable.s_drawablePrefab);
        meshObj.transform.name = MeshName;
        meshObj.transform.SetParent(transform);
        meshObj.layer = BLPartEditor.LayerConn;
        // The offset goes in before scaling, so the max point captured for re-anchoring already
        // includes it.
        peMeshPart.Position = peMeshPart.Position + moveVector;
        // Factors within 0.1 of one in total Manhattan distance are left unscaled; a length equal
        // to baseLength gives exactly 1 and skips this block.
        if (Vector3Util.ManhattanDistance(scale, Vector3.one) > 0.1f)
        {
            //scale!=Vector3.one
            var maxPEMeshPoint = peMeshPart.MaxPoint;
            // Scaling moves the max point, so the old max is captured first and the mesh is
            // shifted back by the difference. The top stays fixed and the mesh grows downward,
            // which is the bound UpdateModelMinMaxByMesh records.
            PEScaler.PEScale(peMeshPart, scale);
            var maxPoint = peMeshPart.MaxPoint;
            moveVector = maxPEMeshPoint - maxPoint;
            peMeshPart.Position = peMeshPart.Position + moveVector;
        }
        // The prefab must carry a Drawable. The mesh is drawn into it, then its transform is
        // updated, then RemovePartInfo is called, in that order.
        var drawablePart = meshObj.transform.GetComponent<Drawable>();
        drawablePart.DrawForRenderTexture(peMeshPart, true, false);
        drawablePart.OnUpdatePartTransform();
        drawablePart.RemovePartInfo();
        return true;
    }

    /// <summary>
    /// Passes Unknown as the model type, so no switch case matches and the material is requested
    /// with the validity flag false.
    /// </summary>
    public void UpdateColor()
    {
        UpdatePartColorRecursively(-1, ToolManager.Instance.ShowConnectivity, PEModel.ModelTypeT.Unknown);
    }

    /// <summary>
    /// newColorCode is not read, and every path returns true.
    /// </summary>
    protected override bool UpdatePartColorRecursively(int newColorCode, bool showConnectivity, PEModel.ModelTypeT modelType)
    {
        //modelType is used to check whether the conn is vaild in diffent part
        if (!showConnectivity || !((m_part.IModel as PEModelConnectivity).IsValid))
        {
            // Deactivating the root hides every child primitive and mesh at once; the cast
            // requires m_part.IModel to be a PEModelConnectivity.
            this.gameObject.SetActive(false);
            return true;
        }
        this.gameObject.SetActive(true);
        // The flag depends on the model type. Stud accepts any connectivity except a stud,
        // BottomTube any except a hole, and Accessory only studs and holes; any other type leaves
        // it false.
        bool isVaild = false;
        switch (modelType)
        {
            case PEModel.ModelTypeT.Stud:
                if (m_conn.ConnType != PhysicalT.Stud)
                {
                    isVaild = true;
                }
                break;

            case PEModel.ModelTypeT.BottomTube:
                if (m_conn.ConnType != PhysicalT.Hole)
                {
                    isVaild = true;
                }
                break;

            case PEModel.ModelTypeT.Accessory:
                if (m_conn.ConnType == PhysicalT.Stud || m_conn.ConnType == PhysicalT.Hole)
                {
                    isVaild = true;
                }
                break;
        }
        // The material depends only on the connectivity and the flag, and the same instance goes
        // to every renderer below.
        var connColor = MaterialForDrawable.GetMaterialForConn(m_conn, isVaild);
        // Uses Unity's implicit bool on the material: when none is returned, the renderers keep
        // their current material.
        if (connColor)
        {
            // A breadth-first walk that visits descendants at any depth. The root's own renderer,
            // if it has one, is never changed, because only children are visited.
            var queue = new Queue<Transform>();
            queue.Enqueue(this.transform);
            while (queue.Count > 0)
            {
                var transform = queue.Dequeue();
                for (int i = 0; i < transform.childCount; i++)
                {
                    var childTransform = transform.GetChild(i);
                    var meshRenderer = childTransform.GetComponent<MeshRenderer>();
                    if (meshRenderer != null)
                    {
                        meshRenderer.material = connColor;
                    }
                    queue.Enqueue(childTransform);
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Static bounds counterpart of CreatePrimitives. Types other than studs and holes add their
    /// mesh bounds and then their cap bounds; studs and holes add bounds for stemmed cells of their
    /// grid. When a non-stud/hole type has no mesh, nothing is added.
    /// </summary>
    public static void UpdateModelMinMax(PEModelConnectivity model)
    {
        if (model.Connectivity.ConnType != PhysicalT.Stud && model.Connectivity.ConnType != PhysicalT.Hole)
        {
            bool isCreated = UpdateModelMinMaxByMesh(model, model.Connectivity.SubType, Vector3.zero);
            if (isCreated)
            {
                UpdateModelMinMaxByCap(model);
                return;
            }
        }
        else
        {
            UpdateModelMinMaxByStudHoleBase(model);
        }
        return;
    }

    /// <summary>
    /// The condition short-circuits, so AddMesh runs only for types other than studs and holes, and
    /// a successful mesh gets its caps. A stud, a hole or a type without a mesh goes to the switch,
    /// whose axle and slider builders add their own caps.
    /// </summary>
    private void CreatePrimitives()
    {
        if (m_conn.ConnType != PhysicalT.Stud
            && m_conn.ConnType != PhysicalT.Hole
            && AddMesh(m_conn.SubType, Vector3.zero)
            )
        {
            CreateCapForSliderOrAxle();
        }
        else
        {
            switch (m_conn.ConnType)
            {
                case PhysicalT.Stud:
                    {
                        CreatePrimitivesForStud();
                        break;
                    }
                case PhysicalT.Hole:
                    {
                        CreatePrimitivesForHole();
                        break;
                    }
                case PhysicalT.Axle:
                    {
                        CreatePrimitivesForAxle();
                        break;
                    }
                case PhysicalT.Slider:
                    {
                        CreatePrimitivesForSlider();
                        break;
                    }
                case PhysicalT.Hinge:
                    {
                        CreatePrimitivesForHinge();
                        break;
                    }
                default:
                    {
                        // Any connectivity type not listed above gets a sphere with a cube hanging
                        // below it.
                        CreatePrimitivesForBallFixed();
                        break;
                    }
            }
        }
    }

    private void CreatePrimitivesForStud()
    {
        // Base boxes come first, then each stemmed cell gets a stud mesh or the fallback tube.
        CreateStudHoleBase();
        CreateStud();
    }

    private void CreatePrimitivesForHole()
    {
        // Uses exactly the same builders as studs; GetStudHoleInfo supplies the hole's own grid.
        CreateStudHoleBase();
        CreateStud();
    }

    /// <summary>
    /// Must keep the same subtype-to-factor table as CreateCapForSliderOrAxle and the cap factors
    /// in CreatePrimitivesForAxle, or the cached bounds stop matching the drawn caps. Even subtypes
    /// map 14 to 0.5, 2 or 10 to 1.4 and others to 1. Odd subtypes map 13 to 0.8, 17 to 0.5 and
    /// others to 1. Sliders use 0.5.
    /// </summary>
    private static void UpdateModelMinMaxByCap(PEModelConnectivity model)
    {
        if (model.Connectivity.ConnType == PhysicalT.Axle)
        {
            if (model.Connectivity.SubType % 2 == 0)
            {
                float capSize = 1f;
                if (model.Connectivity.SubType == 14)
                {
                    capSize = 0.5f;
                }
                else if (model.Connectivity.SubType == 2
                    || model.Connectivity.SubType == 10)
                {
                    capSize = 1.4f;
                }
                UpdateModelMinMaxByCapSize(model, capSize);
            }
            else
            {
                float capSize = 1f;
                if (model.Connectivity.SubType == 13)
                {
                    capSize = 0.8f;
                }
                else if (model.Connectivity.SubType == 17)
                {
                    capSize = 0.5f;
                }
                UpdateModelMinMaxByCapSize(model, capSize);
            }
        }
        else if (model.Connectivity.ConnType == PhysicalT.Slider)
        {
            UpdateModelMinMaxByCapSize(model, 0.5f);
        }
    }

    /// <summary>
    /// Adds caps after a successful AddMesh; the factors match UpdateModelMinMaxByCap, e.g. subtype
    /// 10 gives 1.4, which CreateCap multiplies by the grid unit.
    /// </summary>
    private void CreateCapForSliderOrAxle()
    {
        if (m_conn.ConnType == PhysicalT.Axle)
        {
            if (m_conn.SubType % 2 == 0)
            {
                float capSize = 1f;
                if (m_conn.SubType == 14)
                {
                    capSize = 0.5f;
                }
                else if (m_conn.SubType == 2
                    || m_conn.SubType == 10)
                {
                    capSize = 1.4f;
                }

                CreateCap(capSize);
            }
            else
            {
                float capSize = 1f;
                if (m_conn.SubType == 13)
                {
                    capSize = 0.8f;
                }
                else if (m_conn.SubType == 17)
                {
                    capSize = 0.5f;
                }

                CreateCap(capSize);
            }
        }
        else if (m_conn.ConnType == PhysicalT.Slider)
        {
            CreateCap(0.5f);
        }
    }

    /// <summary>
    /// Fallback used when no mesh exists. Even subtypes draw a guide tube and a cap with the same
    /// factor. Odd subtype 7 draws boxed bars with cap factor 1; 13 a 0.65 guide with 0.8 caps; 17
    /// a thin pin with forced 0.2 end caps plus flag-driven 0.5 caps; any other odd subtype a
    /// factor-1 guide and cap.
    /// </summary>
    private void CreatePrimitivesForAxle()
    {
        if (m_conn.SubType % 2 == 0)
        {
            float radius = 1f;
            if (m_conn.SubType == 14)
            {
                radius = 0.5f;
            }
            else if (m_conn.SubType == 2
                || m_conn.SubType == 10)
            {
                radius = 1.4f;
            }
            CreateAxleGuide(radius);
            CreateCap(radius);
        }
        else
        {
            float radius = 1f;
            if (m_conn.SubType == 7)
            {
                CreateAxleBar_Cross();
            }
            else if (m_conn.SubType == 13)
            {
                CreateAxleGuide(0.65f);
                radius = 0.8f;
            }
            else if (m_conn.SubType == 17)
            {
                CreateAxleBar_Pin();
                // Forced, so both ends get a 0.2 cap whatever IsStartCapped and IsEndCapped say.
                CreateCapForBar(0.2f);
                radius = 0.5f;
            }
            else
            {
                CreateAxleGuide();
            }
            CreateCap(radius);
        }
    }

    private void CreatePrimitivesForSlider()
    {
        float length = m_conn.Length;
        // The cube is 4 wide in x and z and centered at -length/2, so it spans y from 0 to
        // -length, the same span the end caps mark.
        CreateCube(4f, length, -length / 2);
        CreateCap(0.5f);
    }

    private void CreatePrimitivesForHinge()
    {
        // The radius is a third of the grid unit; the cylinder is 2 tall and centered at 0, with a
        // marker cube below it.
        float cylinderRadius = Extenstions.UnitValueXZ(GridType.Medium) / 3f;
        CreateCylinderWithDirection(cylinderRadius, 2f, 0f);
    }

    private void CreatePrimitivesForBallFixed()
    {
        // The sphere primitive has diameter 1, so a scale of 6 gives diameter 6. The 0.5-wide,
        // 5-tall cube centered at -2.5 spans y from 0 to -5. The sphere keeps its default
        // collider.
        float ballRadius = 6f;

        GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        ball.layer = BLPartEditor.LayerConn;
        ball.transform.SetParent(transform);
        ball.transform.localScale = new Vector3(ballRadius, ballRadius, ballRadius);

        CreateCube(0.5f, 5f, -2.5f);
    }

    private static void GetStudHoleInfo(Connectivity conn, out MatrixItem[,] matrixItems, out int height, out int width)
    {
        // Any connectivity that is not a Stud is read as a Hole, so callers must pass only those
        // two types; the as-cast would give null for anything else.
        if (conn.ConnType == PhysicalT.Stud)
        {
            var stud = conn as Stud;
            height = stud.Height;
            width = stud.Width;
            matrixItems = stud.MatrixItems;
        }
        else
        {
            var hole = conn as Hole;
            height = hole.Height;
            width = hole.Width;
            matrixItems = hole.MatrixItems;
        }
    }

    /// <summary>
    /// Walks every grid cell, mapping row i to z and column j to x at unit spacing. Only altitudes
    /// 10, 20, 30 and 60 get geometry; every other cell, including -1, is skipped.
    /// </summary>
    private void CreateStud()
    {
        MatrixItem[,] matrixItems;
        int height;
        int width;
        GetStudHoleInfo(m_conn, out matrixItems, out height, out width);
        float unit = Extenstions.UnitValueXZ(GridType.Medium);
        float tubeOutRadius = unit / 1.6f;
        float tubeInRadius = tubeOutRadius - 0.1f;
        float tubeHeight = 4f;
        {
            Vector3 position = new Vector3();
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    int altitude = matrixItems[i, j].Altitude;
                    switch (altitude)
                    {
                        case 10:
                        case 20:
                        case 30:
                        case 60:
                            break;
                        default:
                            continue;
                    }
                    position.x = unit * j;
                    position.y = 0;
                    position.z = unit * i;
                    // The altitude doubles as the mesh subtype. Without a mesh, a 3.9-tall tube
                    // centered at -1.95 spans y from 0 to -3.9, and a 0.1 cylinder centered at
                    // -3.95 closes it from -3.9 to -4.0. The inner radius is 0.1 less than unit /
                    // 1.6.
                    if (!this.AddMesh(altitude, position))
                    {
                        CreateTube(tubeOutRadius, tubeInRadius, tubeHeight - 0.1f, position + new Vector3(0f, -(tubeHeight - 0.1f) / 2, 0f));
                        CreateCylinder(tubeOutRadius, 0.1f, position + new Vector3(0f, -(tubeHeight - 0.05f), 0f));
                    }
                }
            }
        }
    }

    private void CreateHoleGuide()
    {
        MatrixItem[,] matrixItems;
        int height;
        int width;
        GetStudHoleInfo(m_conn, out matrixItems, out height, out width);

        float unit = Extenstions.UnitValueXZ(GridType.Medium);
        float tubeOutRadius = unit / 1.2f;

        Vector3 baseVector3;
        List<Vector3> vertexList = new List<Vector3>();
        List<int> triangleList = new List<int>();

        for (int i = 0; i < height; i=i+2)
        {
            for (int j = 0; j < width; j=j+2)
            {
                if (matrixItems[i + 1, j+ 1].Altitude != -1)
                {
                    baseVector3.x = unit * (1 + j);
                    baseVector3.y = 0.2f;
                    baseVector3.z = unit * (1 + i);
                    int lastIndex = vertexList.Count;
                    vertexList.Add(baseVector3 + new Vector3(tubeOutRadius, 0.0f, 0));
                    vertexList.Add(baseVector3 + new Vector3(-tubeOutRadius, 0.0f, 0));
                    vertexList.Add(baseVector3 + new Vector3(0, 0.0f, tubeOutRadius / 2));
                    vertexList.Add(baseVector3 + new Vector3(0, 0.0f, -tubeOutRadius / 2));
                    vertexList.Add(baseVector3 + new Vector3(0, 0.0f, tubeOutRadius));
                    vertexList.Add(baseVector3 + new Vector3(0, 0.0f, -tubeOutRadius));
                    vertexList.Add(baseVector3 + new Vector3(tubeOutRadius / 2, 0.0f, 0));
                    vertexList.Add(baseVector3 + new Vector3(-tubeOutRadius / 2, 0.0f, 0));

                    triangleList.Add(lastIndex);
                    triangleList.Add(lastIndex + 2);
                    triangleList.Add(lastIndex + 3);
                    triangleList.Add(lastIndex + 3);
                    triangleList.Add(lastIndex + 2);
                    triangleList.Add(lastIndex);

                    triangleList.Add(lastIndex + 1);
                    triangleList.Add(lastIndex + 2);
                    triangleList.Add(lastIndex + 3);
                    triangleList.Add(lastIndex + 3);
                    triangleList.Add(lastIndex + 2);
                    triangleList.Add(lastIndex + 1);

                    triangleList.Add(lastIndex + 4);
                    triangleList.Add(lastIndex + 6);
                    triangleList.Add(lastIndex + 7);
                    triangleList.Add(lastIndex + 7);
                    triangleList.Add(lastIndex + 6);
                    triangleList.Add(lastIndex + 4);

                    triangleList.Add(lastIndex + 5);
                    triangleList.Add(lastIndex + 6);
                    triangleList.Add(lastIndex + 7);
                    triangleList.Add(lastIndex + 7);
                    triangleList.Add(lastIndex + 6);
                    triangleList.Add(lastIndex + 5);
                }
            }
        }

        var mesh = new Mesh();
        mesh.vertices = vertexList.ToArray();
        mesh.triangles = triangleList.ToArray();
        mesh.RecalculateNormals();
        var meshObj = GameObject.Instantiate(MeshPrefab);

        meshObj.name = "HoleGuide";
        meshObj.transform.GetComponent<MeshFilter>().mesh = mesh;
        meshObj.transform.GetComponent<MeshCollider>().sharedMesh = mesh;
        meshObj.transform.SetParent(transform);
        meshObj.SetActive(true);
    }

    /// <summary>
    /// Visits even grid lines plus the last one in each direction: width 4 gives 0, 2, 4 and width
    /// 3 gives 0, 2, 3. A box of size 2 goes at each point that has a non-empty diagonal neighbor
    /// and is not itself one of the four stud altitudes, so a base and a stud never share a point.
    /// The first index maps to z and the second to x, as in CreateStud.
    /// </summary>
    private void CreateStudHoleBase()
    {
        MatrixItem[,] matrixItems;
        int height;
        int width;
        GetStudHoleInfo(m_conn, out matrixItems, out height, out width);

        var baseCoord = new Vector2[4];
        baseCoord[0].Set(0, 0);
        baseCoord[1].Set(2, 0);
        baseCoord[2].Set(2, 2);
        baseCoord[3].Set(0, 2);
        float baseSize = 2f;
        float unit = Extenstions.UnitValueXZ(GridType.Medium);
        for (int stepZ = 0; stepZ <= width; stepZ = stepZ + 1)
        {
            if (stepZ % 2 == 1 && stepZ != width)
            {
                continue;
            }
            for (int stepX = 0; stepX <= height; stepX = stepX + 1)
            {
                if (stepX % 2 == 1 && stepX != height)
                {
                    continue;
                }
                if (HasValidNeighborForStudHole(matrixItems, stepX, stepZ)
                    && matrixItems[stepX, stepZ].Altitude != 10
                    && matrixItems[stepX, stepZ].Altitude != 20
                    && matrixItems[stepX, stepZ].Altitude != 30
                    && matrixItems[stepX, stepZ].Altitude != 60)
                {
                    // The box is centered on y 0, so it spans -1 to 1 vertically.
                    CreateBox(baseSize, baseSize, baseSize, new Vector3(unit * stepZ, 0f, unit * stepX));
                }
            }
        }
    }

    /// <summary>
    /// Checks only the four diagonal cells, row ±1 and column ±1, skips any outside the array, and
    /// returns on the first whose Altitude is not -1. Example: at (0, 0) only (1, 1) lies inside,
    /// so that cell alone decides.
    /// </summary>
    private static bool HasValidNeighborForStudHole(MatrixItem[,] matrixItems, int row, int column)
    {
        for (int stepX = -1; stepX <= 1; stepX += 2)
        {
            int checkRow = row + stepX;
            if (checkRow < 0 || checkRow >= matrixItems.GetLength(0))
            {
                continue;
            }
            for (int stepZ = -1; stepZ <= 1; stepZ += 2)
            {
                int checkColumn = column + stepZ;
                if (checkColumn < 0 || checkColumn >= matrixItems.GetLength(1))
                {
                    continue;
                }
                if (matrixItems[checkRow, checkColumn].Altitude != -1)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Walks 2×2 blocks whose center cell [stepX+1, stepZ+1] is not -1, and adds mesh bounds for
    /// stems found in them: altitude 20 at the far corner and altitude 30 at the two far edge
    /// midpoints. Offsets map the second index to x and the first to z, as in CreateStud.
    /// </summary>
    private static void UpdateModelMinMaxByStudHoleBase(PEModelConnectivity model)
    {
        MatrixItem[,] matrixItems;
        int height;
        int width;
        GetStudHoleInfo(model.Connectivity, out matrixItems, out height, out width);

        var baseCoord = new Vector2[4];
        baseCoord[0].Set(0, 0);
        baseCoord[1].Set(2, 0);
        baseCoord[2].Set(2, 2);
        baseCoord[3].Set(0, 2);
        float unit = Extenstions.UnitValueXZ(GridType.Medium);
        for (int stepZ = 0; stepZ + 1 < width; stepZ += 2)
        {
            for (int stepX = 0; stepX + 1 < height; stepX += 2)
            {
                if (matrixItems[stepX + 1, stepZ + 1].Altitude == -1)
                {
                    continue;
                }
                int checkRow;
                int checkColumn;
                // Of the four corners only (2, 2) passes the test, so each block checks just the
                // cell [stepX+2, stepZ+2].
                for (int stemBaseCount = 0; stemBaseCount < baseCoord.Length; stemBaseCount++)
                {
                    checkRow = stepZ + (int)baseCoord[stemBaseCount].x;
                    checkColumn = stepX + (int)baseCoord[stemBaseCount].y;
                    if (baseCoord[stemBaseCount].x == 2 && baseCoord[stemBaseCount].y == 2
                        && matrixItems[checkColumn, checkRow].Altitude == 20)
                    {
                        UpdateModelMinMaxByMesh(model, 20, new Vector3(unit * checkRow, 0, unit * checkColumn));
                    }
                }

                // Count 0 checks [stepX+2, stepZ+1] and count 1 checks [stepX+1, stepZ+2], the
                // midpoints of the block's two far edges.
                for (int stemStyleCount = 0; stemStyleCount < 2; stemStyleCount++)
                {
                    checkRow = stepZ + 1 + stemStyleCount;
                    checkColumn = stepX + 1 + (stemStyleCount + 1) % 2;
                    if (matrixItems[checkColumn, checkRow].Altitude == 30)
                    {
                        UpdateModelMinMaxByMesh(model, 30, new Vector3(unit * checkRow, 0, unit * checkColumn));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Gives the cap bounds an x/z extent of ±radius, converted from grid units. A start cap alone
    /// gives a flat box at y 0; an end cap replaces it with the full span from -length to 0. With
    /// neither flag set, a zero-size box at the origin is still added. Types other than axles and
    /// sliders add nothing.
    /// </summary>
    private static void UpdateModelMinMaxByCapSize(PEModelConnectivity model, float radius)
    {
        bool isCappedStart;
        bool isCappedEnd;
        if (model.Connectivity.ConnType == PhysicalT.Axle)
        {
            var conn = model.Connectivity as Axle;
            isCappedStart = conn.IsStartCapped;
            isCappedEnd = conn.IsEndCapped;
        }
        else if (model.Connectivity.ConnType == PhysicalT.Slider)
        {
            var conn = model.Connectivity as Slider;
            isCappedStart = conn.IsStartCapped;
            isCappedEnd = conn.IsEndCapped;
        }
        else
        {
            return;
        }
        radius = Extenstions.UnitValueXZ(GridType.Medium) * radius;
        float length = model.Connectivity.Length;
        var minPoint = Vector3.zero;
        var maxPoint = Vector3.zero;
        if (isCappedStart)
        {
            minPoint.x = -radius;
            minPoint.z = -radius;
            maxPoint.x = radius;
            maxPoint.z = radius;
        }
        if (isCappedEnd)
        {
            minPoint.x = -radius;
            minPoint.y = -length;
            minPoint.z = -radius;
            maxPoint.x = radius;
            maxPoint.y = 0;
            maxPoint.z = radius;
        }
        model.AddCachedMinMaxPoint(minPoint, maxPoint, false);
    }

    /// <summary>
    /// forceCreate caps both ends for any type; otherwise only axles and sliders get caps, from
    /// their flags. The start cap is centered at y 0 and the end cap at -length, each 0.1 thick,
    /// matching the 0 to -length span of the bars and tubes.
    /// </summary>
    private void CreateCap(float radius = 1f, bool forceCreate = false)
    {
        bool isCappedStart;
        bool isCappedEnd;
        if (forceCreate)
        {
            isCappedStart = true;
            isCappedEnd = true;
        }
        else if (m_conn.ConnType == PhysicalT.Axle)
        {
            var conn = m_conn as Axle;
            isCappedStart = conn.IsStartCapped;
            isCappedEnd = conn.IsEndCapped;
        }
        else if (m_conn.ConnType == PhysicalT.Slider)
        {
            var conn = m_conn as Slider;
            isCappedStart = conn.IsStartCapped;
            isCappedEnd = conn.IsEndCapped;
        }
        else
        {
            return;
        }
        radius = Extenstions.UnitValueXZ(GridType.Medium) * radius;
        float capHeight = 0.1f;
        float length = m_conn.Length;
        if (isCappedStart)
        {
            CreateCylinder(radius, capHeight, 0);
        }
        if (isCappedEnd)
        {
            CreateCylinder(radius, capHeight, -length);
        }
    }

    private void CreateCapForBar(float radius)
    {
        CreateCap(radius, true);
    }

    private void CreateAxleBar_Pin()
    {
        // A thin cylinder of radius unit / 5 spanning y from 0 to -length.
        float outRadius = Extenstions.UnitValueXZ(GridType.Medium) / 5f;
        float length = m_conn.Length;
        CreateCylinder(outRadius, length, -length / 2);
    }

    private void CreateAxleBar_Cross()
    {
        // Every piece shares the center -length/2 and the height length. A 1.9-wide core cube is
        // surrounded by thin 0.1 walls: unit-long ones at ±1 in x and z, and 1.9-long ones at
        // ±(unit - 0.1) / 2.
        float unit = Extenstions.UnitValueXZ(GridType.Medium);
        float size = 2f;
        float length = m_conn.Length;
        float positionY = -length / 2;
        float thickness = 0.1f;
        CreateCube(size - thickness, length, positionY);
        CreateBox(unit, thickness, length, new Vector3(0, positionY, size / 2));
        CreateBox(unit, thickness, length, new Vector3(0, positionY, -size / 2));
        CreateBox(thickness, unit, length, new Vector3(size / 2, positionY, 0));
        CreateBox(thickness, unit, length, new Vector3(-size / 2, positionY, 0));
        CreateBox(thickness, size - thickness, length, new Vector3((unit - thickness) / 2, positionY, 0));
        CreateBox(thickness, size - thickness, length, new Vector3(-(unit - thickness) / 2, positionY, 0));
        CreateBox(size - thickness, thickness, length, new Vector3(0, positionY, (unit - thickness) / 2));
        CreateBox(size - thickness, thickness, length, new Vector3(0, positionY, -(unit - thickness) / 2));
    }

    private void CreateAxleGuide(float radius = 1f)
    {
        // The outer radius is unit / 1.6 times the factor and the inner radius is outer / 1.6;
        // factor 1 gives 0.625 and about 0.39 units. The tube spans y from 0 to -length.
        float doubleTubeoutRadius = Extenstions.UnitValueXZ(GridType.Medium) / 1.6f * radius;
        float doubleTubeinnerRadius = doubleTubeoutRadius / 1.6f;
        CreateTube(doubleTubeoutRadius, doubleTubeinnerRadius, m_conn.Length, -m_conn.Length / 2);
    }

    private void CreateCylinderWithDirection(float cylinderRadius, float cylinderHeight, float positionY)
    {
        // The cylinder spans positionY ± height/2, and the 2-tall cube starts at the cylinder's
        // bottom. For the hinge, with height 2 at 0, the cylinder covers -1 to 1 and the cube -1
        // to -3.
        CreateCylinder(cylinderRadius, cylinderHeight, positionY);
        CreateCube(0.5f, 2f, positionY - cylinderHeight / 2 - 1f);
    }

    private void CreateCylinder(float cylinderRadius, float cylinderHeight, float positionY)
    {
        CreateCylinder(cylinderRadius, cylinderHeight, new Vector3(0, positionY, 0));
    }

    private void CreateCylinder(float cylinderRadius, float cylinderHeight, Vector3 position)
    {
        // Unity's cylinder primitive is 2 tall with diameter 1, hence a y scale of height / 2 and
        // an x/z scale of radius * 2. The capsule collider is disabled and a mesh collider built
        // from the same mesh is added, so the collider has the flat-ended cylinder shape.
        GameObject cylinder = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        cylinder.layer = BLPartEditor.LayerConn;
        cylinder.transform.SetParent(transform);
        cylinder.transform.localScale = new Vector3(cylinderRadius * 2f, cylinderHeight / 2, cylinderRadius * 2f);
        cylinder.transform.localPosition = position;
        cylinder.transform.GetComponent<CapsuleCollider>().enabled = false;
        MeshCollider collider = cylinder.AddComponent<MeshCollider>();
        collider.sharedMesh = cylinder.transform.GetComponent<MeshFilter>().sharedMesh;
    }

    private void CreateCube(float width, float height, float positionY)
    {
        // Square in x and z; because the cube primitive is 1 per side, the scale equals the size.
        // The cube keeps its default box collider.
        GameObject tube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        tube.layer = BLPartEditor.LayerConn;
        tube.transform.SetParent(transform);
        tube.transform.localScale = new Vector3(width, height, width);
        tube.transform.localPosition = new Vector3(0, positionY, 0);
    }

    private void CreateBox(float widthX, float widthZ, float height, Vector3 position)
    {
        // The argument order widthX, widthZ, height differs from the scale order x, y, z, so the
        // height goes into y.
        GameObject tube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        tube.layer = BLPartEditor.LayerConn;
        tube.transform.SetParent(transform);
        tube.transform.localScale = new Vector3(widthX, height, widthZ);
        tube.transform.localPosition = position;
    }

    private void CreateTube(float outRadius, float inRadius, float height, float positionY)
    {
        CreateTube(outRadius, inRadius, height, new Vector3(0, positionY, 0));
    }

    private void CreateTube(float outRadius, float inRadius, float height, Vector3 position)
    {
        // Approximates a hollow cylinder with 24 cube slabs, one per 15°. Each slab is as long
        // tangentially as a side of the outer 24-gon, 2·r·sin(π/24). It is as thick radially as
        // the gap between the outer and inner apothems, and sits midway between them.
        int numSides = 24;
        float sideOutRadius = outRadius * 2f * Mathf.Sin(Mathf.PI / numSides);
        float outEdgeToCenterDis = outRadius * Mathf.Cos(Mathf.PI / numSides);
        float inEdgeToCenterDis = inRadius * Mathf.Cos(Mathf.PI / numSides);
        float sideX = outEdgeToCenterDis - inEdgeToCenterDis;
        float sideDis = (outEdgeToCenterDis + inEdgeToCenterDis) / 2;

        Vector3 upVector = new Vector3(0f, 1f, 0f);
        for (int i = 0; i < numSides; i++)
        {
            GameObject tube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            tube.layer = BLPartEditor.LayerConn;
            tube.transform.SetParent(transform);
            tube.transform.localScale = new Vector3(sideX, height, sideOutRadius);
            // Slab i sits at angle i·15° and is turned -i·15° about y, so its local x points
            // outward; e.g. i = 6 places it at (0, 0, sideDis) with x facing +z.
            tube.transform.localPosition = position + new Vector3(sideDis * Mathf.Cos(i * Mathf.PI * 2 / numSides), 0f, sideDis * Mathf.Sin(i * Mathf.PI * 2 / numSides));
            tube.transform.localRotation = Quaternion.AngleAxis(-i * 360f / numSides, upVector);
        }
    }
}
