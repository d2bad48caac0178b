using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// Fills a model's interior with boxes: marks boundary cells from triangles, floods the outside,
/// treats the rest as inside, then repeatedly extracts the largest box of inside cells.
/// </summary>
public class ColliderGenerator : VolumeAnalyzer
{
	private Vector3[,,] m_boxSize3d;
	private List<PartColliderBox> m_colliderList;
	
	private enum StepT { 
		SetPredefinedColliders,
		SetBoundary,
		ExpandBoundary,
		SetOutside, SetInside,
		SetExistingColliders,
		ExtractCollider,
		Completed 
	};
	private StepT m_step = StepT.Completed;
	private PEModel m_model = null;
	private Matrix4x4 m_matrix = Matrix4x4.identity;
	
	private static ColliderGenerator s_instance = null;
	private static System.Object s_syncRoot = new System.Object();
	private ColliderGenerator()
	{
		m_colliderList = new List<PartColliderBox>();
		m_fileNameToBoundsDic = new Dictionary<string, Bounds>();
		// fileName is in lower case
		m_fileNameToBoundsDic.Add("stud.dat", new Bounds(new Vector3(0, -2, 0), new Vector3(6.7f, 1f, 6.7f)));
		m_fileNameToBoundsDic.Add("_stud.part", new Bounds(new Vector3(0, -2, 0), new Vector3(6.7f, 1f, 6.7f)));
	}
	
	public static ColliderGenerator Instance
	{
		get
		{
			lock(s_syncRoot) 
			{
				if (s_instance == null) 
				{
					s_instance = new ColliderGenerator();
				}
			}
			
			return s_instance;
		}
	}
	
	public List<PartColliderBox> ColliderList
	{
		get { return m_colliderList; }
	}

	private void AdjustUnitCell(Vector3 size)
	{
		// Currently there is no good way to gererate cell size adaptively using minPoint and maxPoint,
		// because we don't know how outside of the model looks like.
		// The outside region is necessary for correct implicit surfaces when the model is not closed.

		Vector3 delta = Vector3.one;
		// Set the maximum number of cells near 1,000,000
		float maxDim = 1000000;
		// Cell counts per axis at the current delta; with a 200x100x100 model and delta 1 this is
		// 2,000,000 cells, so x grows to 2 and the count drops to 1,000,000.
		Vector3 numCell = new Vector3(size.x/delta.x, size.y/delta.y, size.z/delta.z);
		while(numCell.x * numCell.y * numCell.z > maxDim)
		{
			// Find the largest dimension
			float largest = numCell[0];
			int largestDim = 0;
			for(int i=1; i<3; i++)
			{
				if(largest < numCell[i])
				{
					largest = numCell[i];
					largestDim = i;
				}
			}
			// Only the axis with the most cells is coarsened each pass, so cells stay as close to
			// cubic as the limit allows.
			delta[largestDim] += 1.0f;
			numCell[largestDim] = size[largestDim] / delta[largestDim];
		}
		UnitCell = delta;
		Debug.Log("UnitCell: " + delta.x + ", " + delta.y + ", " + delta.z);
	}
	
	public virtual List<PartColliderBox> GenerateCollider(PEModel model, Matrix4x4 matrix)
	{
		Debug.Log("GenerateCollider");
		m_colliderList.Clear();

		Vector3 minPoint, maxPoint;
		List<Vector3> triangleList = new List<Vector3>();

		// Predefined boxes are added first so SetFilledCellsForExistingColliders can mark their
		// cells and keep extraction from covering them again.
		AddPredefinedColliders(model, matrix);

		CollectTriangle(model, matrix, triangleList, out minPoint, out maxPoint);
		// Resets any cell size left from an earlier run; AdjustUnitCell is not called here, so the
		// grid always uses unit cells.
		UnitCell = Vector3.one;
		InitCells(minPoint, maxPoint);
		Vector3[] triangle = new Vector3[3];
		
		// Process each triangle
		for(int j=0; j<triangleList.Count; j+=3)
		{
			// Retrieve triangle coordinates
			for(int i=0; i<3; i++)
			{
				triangle[i] = triangleList[j+i];
			}				
			
			// Set Boundary cells assuming we should exclude boundary cells from each solid collider.
			SetBoundaryCellsForTriangle(triangle, 2.0f);
		}
		
		// Surface is more correct if IsBoundary is more accurately calulated by doing ray-to-triangle intersection test.
		// This process increase boundary cell count by double.
		ExpandBoundaryCells();

		// Surface may not be correct if model is not closed.
		// This process may mean that, if something goes wrong in other processes, models with holes become completely empty.
		// This process increase cell count to become 50% on worst case.
		SetOutsideCells();

		// Runs after SetOutsideCells but before ChangeNotDecidedToInside, so predefined boxes
		// become Filled and never turn Inside.
		SetFilledCellsForExistingColliders();

		ChangeNotDecidedToInside();
		ExtractColliderBoxes();

		return m_colliderList;
	}
	
	private void CollectTriangle(PEModel model, Matrix4x4 matrix, List<Vector3> triangleList, out Vector3 minPoint, out Vector3 maxPoint)
	{
		// Starts at +/-infinity so the first vertex sets both bounds; with no mesh and no
		// non-connectivity children the bounds stay infinite.
		minPoint = Vector3.one * Mathf.Infinity;
		maxPoint = Vector3.one * -Mathf.Infinity;
		if(model.Mesh != null)
		{
			// Vertices are transformed once per model and then indexed by the triangle list, so
			// shared vertices are not transformed twice.
			Vector3[] transformedVertices = Vector3Util.CreateTransformedArray(model.Mesh.vertices, matrix, -1f);
			foreach(int tIndex in model.Mesh.triangles)
			{
				triangleList.Add(transformedVertices[tIndex]);
				
				minPoint = Vector3.Min(minPoint, transformedVertices[tIndex]);
				maxPoint = Vector3.Max(maxPoint, transformedVertices[tIndex]);
			}
		}
		foreach(PEPart child in model.ChildList)
		{
			// Connectivity models add no triangles and no bounds.
			if(!child.Model.IsConnectivity)
			{
				Vector3 childMin;
				Vector3 childMax;
				CollectTriangle(child.Model, matrix*child.TransformMatrix, triangleList, out childMin, out childMax);
				
				minPoint = Vector3.Min(minPoint, childMin);
				maxPoint = Vector3.Max(maxPoint, childMax);
			}
		}
	}
	
	///////////////////////
	// Predefined colliders
	Dictionary<string, Bounds> m_fileNameToBoundsDic;
	public void AddPredefinedColliders(PEModel model, Matrix4x4 matrix)
	{
		Dictionary<string, List<Matrix4x4>> fileNameToMatrixDic = new Dictionary<string, List<Matrix4x4>>();
		CollectPredefinedColliders(model, matrix, fileNameToMatrixDic);
		
		// Now we have fileNameToMatrixDic, we can just do transform on predefined bounds
		Vector3 pos, size;
		Quaternion rot;
		foreach(KeyValuePair<string, List<Matrix4x4>> pair in fileNameToMatrixDic)
		{
			string fileName = pair.Key;
			List<Matrix4x4> matList = pair.Value;
			// Every key came from CollectPredefinedColliders, which only adds names present in
			// m_fileNameToBoundsDic, so this lookup cannot miss.
			Bounds bounds = m_fileNameToBoundsDic[fileName];
			for(int i=0; i<matList.Count; i++)
			{
				if(Matrix4x4Util.GetTRS(matList[i], out pos, out rot, out size))
				{
					PartColliderBox box = new PartColliderBox();
					for(int j=0; j<3; j++)
						size[j] *= bounds.size[j];
					box.Size = size;
					// The bounds center is transformed by the part matrix, and the scale is
					// kept in Size rather than in the matrix.
					box.TransformMatrix = Matrix4x4.TRS(matList[i].MultiplyPoint3x4(bounds.center), rot, Vector3.one);
					m_colliderList.Add(box);
				}
			}
		}
	}
	
	private void CollectPredefinedColliders(PEModel model, Matrix4x4 matrix, Dictionary<string, List<Matrix4x4>> fileNameToMatrixDic)
	{
		List<Matrix4x4> matList;
		foreach(PEPart child in model.ChildList)
		{
			if(!child.Model.IsConnectivity)
			{
				string fileName = child.FileName.ToLower();
				if(m_fileNameToBoundsDic.ContainsKey(fileName))
				{
					if(!fileNameToMatrixDic.TryGetValue(fileName, out matList))
					{
						matList = new List<Matrix4x4>();
						fileNameToMatrixDic.Add(fileName, matList);
					}
					matList.Add(matrix * child.TransformMatrix);
				}
				else
				{
					// Only parts that are not predefined are searched further, so a predefined
					// part's children never add a second box.
					CollectPredefinedColliders(child.Model, matrix*child.TransformMatrix, fileNameToMatrixDic);
				}
			}
		}
	}
	// Predefined colliders
	///////////////////////
	protected override void InitCells (Vector3 minPoint, Vector3 maxPoint)
	{
		base.InitCells (minPoint, maxPoint);
		// The array is reused when it is at least as large on every axis; only the used range is
		// cleared below.
		if(m_boxSize3d == null
		   || m_boxSize3d.GetLength(0) < m_cellCount.x
		   || m_boxSize3d.GetLength(1) < m_cellCount.y
		   || m_boxSize3d.GetLength(2) < m_cellCount.z)
		{
			m_boxSize3d = new Vector3[m_cellCount.x, m_cellCount.y, m_cellCount.z];
		}

		for (int x = 0; x < m_cellCount.x; x++) {
			for (int y = 0; y < m_cellCount.y; y++) {
				for (int z = 0; z < m_cellCount.z; z++) {
					m_boxSize3d [x, y, z] = Vector3.zero;
				}
			}
		}
	}
	
	protected void ExtractColliderBoxes()
	{
		while(ExtractMaxColliderBox());
	}

	/// <summary>
	/// Scans from the far corner down so each cell can build on the box sizes already stored for
	/// its +x, +y and +z neighbours, then takes the single largest box and marks its cells Filled.
	/// Returns false when no box of volume 8 or more remains.
	/// </summary>
	protected bool ExtractMaxColliderBox()
	{
		// We'll find the maximum volume box for each dimension, then select the dimension that gives the box with the maximum volume.
		
		// Get max box for each dimension
		Vector3 maxSize = new Vector3(1, 1, 1);
		Vector3 startPoint = Vector3.zero;
		float maxVolume = 1;
		Vector3[] temp = new Vector3[3];
		int dim0 = 0;
		int dim1 = 1;
		int dim2 = 2;		
		float[] boxVolume = new float[3];
		for(int x=m_cellCount.x - 1; x>=0; x--)
			for(int y=m_cellCount.y - 1; y>=0; y--)
				for(int z=m_cellCount.z - 1; z>=0; z--)
				{
					if(m_cellType3d[x,y,z] != CellTypeT.Inside)
						continue;
					
					// Find the maximum volume box with one corner fixed
					// temp[dim0] is the size when the volume is maximum with priority given to dim0 expansion
					for(int i=0; i<3; i++) // Init temp
						temp[i].Set(1,1,1);
					// temp[dim0] grows the neighbour's box one cell along x; at the grid edge it
					// stays a single cell.
					if(x < m_cellCount.x - 1)
					{
						temp[dim0] = m_boxSize3d[x+1,y,z];
						temp[dim0].x += 1;
					}
					if(y < m_cellCount.y - 1)
					{
						temp[dim1] = m_boxSize3d[x,y+1,z];
						temp[dim1].y += 1;
					}
					if(z < m_cellCount.z - 1)
					{
						temp[dim2] = m_boxSize3d[x,y,z+1];
						temp[dim2].z += 1;
					}
					
					// Correct volume
					for(int i=0; i<3; i++)
				   	{
						int a = i;
						int b = (i+1)%3;
						int c = (i+2)%3;
						// Each candidate is clipped on its other two axes by what the neighbouring
						// candidates allow, so the box stays inside Inside cells.
						temp[a][b] = Mathf.Min(temp[a][b], temp[b][b]);
				   		if(temp[a][c] >= 2)
							temp[a][b] = Mathf.Min(temp[a][b], temp[c][b]);
						temp[a][c] = Mathf.Min(temp[a][c], temp[c][c]);
						if(temp[a][b] >= 2)
							temp[a][c] = Mathf.Min(temp[a][c], temp[b][c]);
						// No adjustment for temp[a][a]

						if(temp[a][b] == 0) temp[a][b]=1;
						if(temp[a][c] == 0) temp[a][c]=1;
					}
				   	
				   	for(int i=0; i<3; i++)
				   	{
				   		boxVolume[i] = temp[i].x * temp[i].y * temp[i].z;
				   	}
					
					// Find dimension with maximum volume
					int dim;
					if(boxVolume[dim0] >= boxVolume[dim1] && boxVolume[dim0] >= boxVolume[dim2])
						dim = dim0;
					else if(boxVolume[dim1] >= boxVolume[dim2])
						dim = dim1;
					else
						dim = dim2;

					// Save temp box
					m_boxSize3d[x,y,z] = temp[dim];
					
					// Compare with other boxes and replace if larger
					if(boxVolume[dim] > maxVolume)
					{
						startPoint.Set(x,y,z);
						maxSize = temp[dim];
						maxVolume = boxVolume[dim];
					}
				}
		
		// Boxes under 8 cells (less than 2x2x2) are left unfilled, and this ends the extraction
		// loop.
		if(maxVolume < 8)
			return false;

		PartColliderBox box = new PartColliderBox();
		box.Size = GetWorldSizeFromCellSize(maxSize);
		// box should start from the beginning of the cell.
		Vector3 halfCell = new Vector3(0.5f, 0.5f, 0.5f);
		// startPoint is a cell center, so half a cell is taken off to reach the cell corner, then
		// half the box is added to reach its center.
		box.MoveBy(GetWorldPointFromCellPoint(startPoint - halfCell + 0.5f * maxSize));

		m_colliderList.Add(box);
		
		int[] endPoint = new int[3];
		for(int i=0; i<3; i++)
		{
			endPoint[i] = (int)(startPoint[i] + maxSize[i]);
		}
		for(int x=(int)startPoint.x; x<endPoint[0]; x++)
			for(int y=(int)startPoint.y; y<endPoint[1]; y++)
				for(int z=(int)startPoint.z; z<endPoint[2]; z++)
				{
					// Filled cells and zeroed sizes keep the next pass from reusing these cells.
					m_cellType3d[x,y,z] = VolumeAnalyzer.CellTypeT.Filled;
					m_boxSize3d[x,y,z].Set(0,0,0);
				}

		return true;
	}
	
	///////////////////////////
	// Step by Step process
	public void InitStepByStepProcess(PEModel model, Matrix4x4 matrix)
	{
		m_model = model;
		m_matrix = matrix;
		m_step = StepT.SetPredefinedColliders;
	}
	
	/// <summary>
	/// Runs one stage per call so progress can be shown; ExtractCollider repeats one box per call
	/// until none is left. Returns false once finished or when not started.
	/// </summary>
	public virtual bool NextStepByStepProcess()
	{
		if(m_model == null)
			return false;
		
		List<Vector3> triangleList;
		Vector3[] triangle = new Vector3[3];
		Vector3 minPoint, maxPoint;
		switch(m_step)
		{
			case StepT.SetPredefinedColliders:
				m_colliderList.Clear();
				AddPredefinedColliders(m_model, m_matrix);
				m_step = StepT.SetBoundary;
				break;
			
			case StepT.SetBoundary:
				triangleList = new List<Vector3>();
				CollectTriangle(m_model, m_matrix, triangleList, out minPoint, out maxPoint);
				InitCells(minPoint, maxPoint);
				for(int j=0; j<triangleList.Count; j+=3)
				{
					for(int i=0; i<3; i++)
					{
						triangle[i] = triangleList[j+i];
					}				
					
					SetBoundaryCellsForTriangle(triangle, 2.0f);
				}
				triangleList.Clear();
				m_step = StepT.ExpandBoundary;
				break;
			
			case StepT.ExpandBoundary:
				ExpandBoundaryCells();
				m_step = StepT.SetOutside;
				break;
			
			case StepT.SetOutside:
				SetOutsideCells();
				m_step = StepT.SetInside;
				break;
			
			// This order runs ChangeNotDecidedToInside before SetFilledCellsForExistingColliders,
			// the reverse of GenerateCollider.
			case StepT.SetInside:
				ChangeNotDecidedToInside();
				m_step = StepT.SetExistingColliders;
				break;

			case StepT.SetExistingColliders:
				SetFilledCellsForExistingColliders();
				m_step = StepT.ExtractCollider;
				break;

			case StepT.ExtractCollider:
				if(!ExtractMaxColliderBox())
					m_step = StepT.Completed;
				break;
			
			case StepT.Completed:
			default:
				return false;
		}
		return true;
	}

	private void SetFilledCellsForExistingColliders()
	{
		// Count is taken once, and only boxes already in the list are marked.
		int count = m_colliderList.Count;
		for(int i=0; i<count; i++)
		{
			PartColliderBox box = m_colliderList[i];

			Vector3 bottomPoint = GetCellPointFromWorldPoint(box.Min);
			Quaternion rot = box.Rotation;
			Vector3 size = GetCellSizeFromWorldSize(box.Size);
			Vector3[] dir = new Vector3[3];
			for(int j=0; j<3; j++)
			{
				dir[j] = Vector3.zero;
				dir[j][j] = 1;
				dir[j] = rot * dir[j];
			}

			Vector3 bottomXRow;
			Vector3 bottomXYIndex;
			// The bounds run one step past the size, giving two extra rows per axis so the rotated
			// box is covered by cells.
			for(int x=0; x<=size.x+1; x++)
			{
				bottomXRow = bottomPoint;
				for(int y=0; y<=size.y+1; y++)
				{
					bottomXYIndex = bottomXRow;
					for(int z=0; z<=size.z+1; z++)
					{
						// Clamp index into the cell grid.
						int axIdx = Mathf.Min(m_cellCount.x - 1, Mathf.Max(0, Mathf.FloorToInt(bottomXYIndex.x)));
						int ayIdx = Mathf.Min(m_cellCount.y - 1, Mathf.Max(0, Mathf.FloorToInt(bottomXYIndex.y)));
						int azIdx = Mathf.Min(m_cellCount.z - 1, Mathf.Max(0, Mathf.FloorToInt(bottomXYIndex.z)));
						
						m_cellType3d[axIdx, ayIdx, azIdx] = VolumeAnalyzer.CellTypeT.Filled;
						bottomXYIndex += dir[2];
					}
					bottomXRow += dir[1];
				}
				bottomPoint += dir[0];
			}
		}
	}
}
