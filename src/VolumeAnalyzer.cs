/*
 * Voxelizes space into a grid of cells to measure volume. InitCells sizes and clears the grid from
 * a bounding box with margin cells. Triangles are rasterized into Boundary cells, SetOutsideCells
 * floods OutSide inward from the grid corners, and ChangeNotDecidedToInside marks whatever remains
 * as Inside. GetVolume then counts the cells of a given type. The cell array, counts, shift and
 * unit cell are shared state, and the world/cell conversions use the shift that InitCells sets.
 */
using UnityEngine;

public class VolumeAnalyzer {
	
	/// <summary>
	/// NotDecided is the enum's default, so a freshly allocated array starts fully NotDecided.
	/// GetCellType returns Invalid for indices outside the counts.
	/// </summary>
	public enum CellTypeT : int {
		NotDecided,
		Inside,
		OutSide,
		Boundary,
		Filled,
		Temporary,
		Invalid
	}
	
	/// <summary>
	/// Per-axis cell counts that loops can index as 0 to 2 for x, y and z. Any other index reads 0
	/// and ignores writes.
	/// </summary>
	protected class CellCountT {
		public int x;
		public int y;
		public int z;

		public CellCountT() {
			this.x = 0;
			this.y = 0;
			this.z = 0;
		}

		public int this[int index] {
			get {
				switch(index) {
				case 0:
					return x;
				case 1:
					return y;
				case 2:
					return z;
				default:
					return 0;
				}
			}
			set {
				switch(index) {
				case 0:
					x = value;
					break;
				case 1:
					y = value;
					break;
				case 2:
					z = value;
					break;
				default:
					break;
				}
			}
		}
	}
	
	private delegate bool CompareDelegate( int x, int y );
	protected delegate bool Vector3Delegate( Vector3 point );
	protected delegate void XYZIterateDelegate( int x, int y, int z );

	/// <summary>
	/// The allocated size can exceed m_cellCount; only indices below the counts are in use.
	/// </summary>
	protected CellTypeT[,,] m_cellType3d;
	protected CellCountT m_cellCount;

	/// <summary>
	/// World position of cell 0 on each axis, set by InitCells.
	/// </summary>
	private Vector3 m_shiftVector = Vector3.zero;
	private Vector3 m_unitCell = Vector3.one;
	private Vector3 m_inverseUnitCell = Vector3.one;
	public Vector3 UnitCell {
		get { return m_unitCell; }
		// Values with a zero component are ignored so the cached inverse stays finite; the
		// conversions multiply by that inverse.
		set {
			if(value.x == 0f || value.y == 0f || value.z == 0f) {
				return;
			}
			
			m_unitCell = value;
			m_inverseUnitCell.x = 1f / m_unitCell.x;
			m_inverseUnitCell.y = 1f / m_unitCell.y;
			m_inverseUnitCell.z = 1f / m_unitCell.z;
		}
	}

	private const int InitCount = 128;
	
	public VolumeAnalyzer() {
		m_cellCount = new CellCountT();
		m_cellType3d = new CellTypeT[InitCount, InitCount, InitCount];
	}

	public CellTypeT GetCellType(int i, int j, int k) {
		if(i < 0 || i >= m_cellCount.x ||
		   j < 0 || j >= m_cellCount.y ||
		   k < 0 || k >= m_cellCount.z) {
			return CellTypeT.Invalid;
		}
		return m_cellType3d[i, j, k];
	}
	
	/// <summary>
	/// Per axis, the count spans round(min/unit) minus one margin cell up to round(max/unit) plus
	/// two. For example, unit 1, min 0 and max 10 give -1 and 12, so 14 cells. The shift is min
	/// minus one unit, which maps the world point min to cell 1.
	/// </summary>
	protected virtual void InitCells(Vector3 minPoint, Vector3 maxPoint) {
		m_shiftVector = minPoint;
		for(int i=0; i<3; i++) {
			int minCount = Mathf.RoundToInt( minPoint[i] * m_inverseUnitCell[i] );
			minCount--; //margin

			int maxCount = Mathf.RoundToInt( maxPoint[i] * m_inverseUnitCell[i] );
			maxCount += 2; //two margins

			m_cellCount[i] = maxCount - minCount + 1;
			m_shiftVector[i] -= m_unitCell[i];
		}
		
		// The array only ever grows; a smaller box reuses the larger array.
		if(m_cellType3d == null || m_cellType3d.GetLength(0) < m_cellCount.x || m_cellType3d.GetLength(1) < m_cellCount.y || m_cellType3d.GetLength(2) < m_cellCount.z) {
			m_cellType3d = new CellTypeT[m_cellCount.x, m_cellCount.y, m_cellCount.z];
		}
		
		for(int i=0; i<m_cellCount.x; i++) {
			for(int j=0; j<m_cellCount.y; j++) {
				for(int k=0; k<m_cellCount.z; k++) {
					m_cellType3d[i, j, k] = CellTypeT.NotDecided;
				}
			}
		}
	}
	
	/// <summary>
	/// Returns a cell count, not a world volume.
	/// </summary>
	public long GetVolume( CellTypeT cellType ) {
		long volume = 0;
		for(int i=0; i<m_cellCount.x; i++) {
			for(int j=0; j<m_cellCount.y; j++) {
				for(int k=0; k<m_cellCount.z; k++) {
					if(m_cellType3d[i, j, k] == cellType) {
						volume += 1;
					}
				}
			}
		}
		return volume;
	}

	/// <summary>
	/// Thickens the boundary by a radius of 1, plus 1 for each of Shift, Alt and Command held, so
	/// at most 4. Newly covered cells are marked Temporary first so they do not seed more growth in
	/// the same pass, and are promoted to Boundary afterwards. Neighbours stay within 1 to count-2.
	/// </summary>
	protected void ExpandBoundaryCells() {
		int size = 1;
		if(KeyboardShortCutManager.IsShift) {
			size += 1;
		}
		if(KeyboardShortCutManager.IsAlt) {
			size += 1;
		}
		if(KeyboardShortCutManager.IsCommand) {
			size += 1;
		}
		
		for(int i=size; i<m_cellCount.x-size; i++) {
			for(int j=size; j<m_cellCount.y-size; j++) {
				for(int k=size; k<m_cellCount.z-size; k++) {
					if(m_cellType3d[i, j, k] == CellTypeT.Boundary) {
						int startI = Mathf.Max(1, i - size);
						int endI = Mathf.Min(m_cellCount.x - 2, i + size);
						
						int startJ = Mathf.Max(1, j - size);
						int endJ = Mathf.Min(m_cellCount.y - 2, j + size);
						
						int startK = Mathf.Max(1, k - size);
						int endK = Mathf.Min(m_cellCount.z - 2, k + size);
						
						for(int x=startI; x<=endI; x++) {			
							for(int y=startJ; y<=endJ; y++) {			
								for(int z=startK; z<=endK; z++) {			
									if(m_cellType3d[x, y, z] != CellTypeT.Boundary) {
										m_cellType3d[x, y, z] = CellTypeT.Temporary;
									}
								}
							}
						}
					}
				}
			}
		}
		
		for(int i=0; i<m_cellCount.x; i++) {
			for(int j=0; j<m_cellCount.y; j++) {
				for(int k=0; k<m_cellCount.z; k++) {
					if(m_cellType3d[i, j, k] == CellTypeT.Temporary) {
						m_cellType3d[i, j, k] = CellTypeT.Boundary;
					}
				}
			}
		}
	}

	protected void ChangeNotDecidedToInside() {
		for(int i=0; i<m_cellCount.x; i++) {
			for(int j=0; j<m_cellCount.y; j++) {
				for(int k=0; k<m_cellCount.z; k++) {
					if(m_cellType3d[i, j, k] == CellTypeT.NotDecided) {
						m_cellType3d[i, j, k] = CellTypeT.Inside;
					}
				}
			}
		}
	}

	/// <summary>
	/// Works in cell coordinates multiplied by scaleFactor, so at the default of 2 samples fall
	/// about half a cell apart. It finds the foot pB_ of the perpendicular from vertex 2 onto edge
	/// 0-1. It then sweeps lines parallel to that edge toward vertex 2, sampling each line at unit
	/// steps. The vertices array is overwritten in place, and the sweep stops as soon as func
	/// returns false.
	/// </summary>
	protected void IterateBoundaryCellsForTriangle( Vector3Delegate func, Vector3[] vertices, float scaleFactor = 2 ) {
		for(int i=0; i<3; i++) {
			vertices[i] = GetCellPointFromWorldPoint(vertices[i]);
			vertices[i] *= scaleFactor;
		}
		
		Vector3 AAl = vertices[2] - vertices[1];
		
		Vector3 A_A = vertices[2] - vertices[0];
		Vector3 A_B = vertices[1] - vertices[0];
		float d = (A_A.sqrMagnitude + A_B.sqrMagnitude - AAl.sqrMagnitude) / (2 * A_B.magnitude);
		Vector3 pB_ = vertices[0] + A_B.normalized * d;
		Vector3 Ank = vertices[2] - pB_;
		float xlength = Ank.magnitude;

		//the vectors below is for vector distance copy
		Vector3 vecAB_ = pB_ - vertices[0];
		Vector3 vecAlB_ = pB_ - vertices[1];

		float inverseScaleFactor = 1f / scaleFactor;
		for (int i = 0; i <= xlength; i++) {
			
			float xfactor = i / xlength;
			Vector3 base_ = vertices[0] + xfactor * Ank + xfactor * vecAB_;
			Vector3 yVector = vertices[1] + xfactor * Ank + xfactor * vecAlB_ - base_;
			float length = yVector.magnitude;
			for (int j = 0; j <= length; j++) {
				Vector3 point;
				// A zero-length line at the apex gives just its single point.
				if(length == 0) {
					point = base_ * inverseScaleFactor;
				} else {
					float yfactor = j / length;
					point = (base_ + yfactor * yVector) * inverseScaleFactor;
				}
				
				if(!func(point)) {
					return;
				}
			}
		}
	}
	
	/// <summary>
	/// Each sample is rounded to the nearest cell. A sample outside the array is logged and the
	/// sweep continues.
	/// </summary>
	protected void SetBoundaryCellsForTriangle( Vector3[] vertices, float scaleFactor = 2 ) {
		IterateBoundaryCellsForTriangle( (Vector3 point) => {
			int iPoint = Mathf.RoundToInt(point.x);
			int jPoint = Mathf.RoundToInt(point.y);
			int kPoint = Mathf.RoundToInt(point.z);
			try {
				m_cellType3d[iPoint, jPoint, kPoint] = CellTypeT.Boundary;
			}
			catch {
				Debug.Log("boundary out of range");
			}
			return true;
		}, 
		vertices,
		scaleFactor );
	}

	/// <summary>
	/// Floods OutSide from each of the eight grid corners, sweeping away from that corner. A
	/// NotDecided cell becomes OutSide if, on any axis, its neighbour toward the corner is already
	/// OutSide. Running eight sweep directions lets the fill reach around shapes that a single
	/// sweep would miss.
	/// </summary>
	protected void SetOutsideCells() {
		int[] indexStart = new int[3];
		int[] indexEnd = new int[3];
		int[] checkOffset = new int[3];
		
		for(int i=0; i<2; i++) {
			for(int j=0; j<2; j++) {
				for(int k=0; k<2; k++) {
					
					for(int index=0; index<3; index++) {
						int side;
						if(index == 0) {
							side = i;
						} else if(index == 1) {
							side = j;
						} else {
							side = k;
						}
						
						if(side == 0) {
							indexStart[index] = 0;
							indexEnd[index] = m_cellCount[index] - 1;
							checkOffset[index] = -1;
						} else {
							indexStart[index] = m_cellCount[index] - 1;
							indexEnd[index] = 0;
							checkOffset[index] = 1;
						}
					}
					
					// Seeds the fill by marking the corner itself.
					m_cellType3d[indexStart[0], indexStart[1], indexStart[2]] = CellTypeT.OutSide;
					
					IterateXYZ( indexStart[0], indexEnd[0], indexStart[1], indexEnd[1], indexStart[2], indexEnd[2],
									(int x, int y, int z) => {
										bool isOutSide = false;
										if(m_cellType3d[x, y, z] != CellTypeT.NotDecided) {
											return;
										}
										
										// checkOffset points back toward the starting corner, so
										// the neighbour checked has already been visited in this
										// sweep.
										if(x != indexStart[0] && m_cellType3d[x+checkOffset[0], y, z] == CellTypeT.OutSide)
											isOutSide = true;
										if(y != indexStart[1] && m_cellType3d[x, y+checkOffset[1], z] == CellTypeT.OutSide)
											isOutSide = true;
										if(z != indexStart[2] && m_cellType3d[x, y, z+checkOffset[2]] == CellTypeT.OutSide)
											isOutSide = true;
										
										if(isOutSide)
											m_cellType3d[x, y, z] = CellTypeT.OutSide;
										
										return;
			});
				}
			}
		}
	}
	
	/// <summary>
	/// Visits every cell in the inclusive box with x outermost and z innermost, counting down on
	/// any axis whose start exceeds its end; SetOutsideCells relies on this to sweep away from a
	/// chosen corner.
	/// </summary>
	protected void IterateXYZ( int xStart, int xEnd, int yStart, int yEnd, int zStart, int zEnd, XYZIterateDelegate xyzProcess ) {
		CompareDelegate xCompare;
		int xIncrement;
		if(xStart <= xEnd) {
			xIncrement = 1;
			xCompare = (int index, int end) => {
				return index <= end;
			};
		}
		else {
			xIncrement = -1;
			xCompare = (int index, int end) => {
				return index >= end;
			};
		}

		CompareDelegate yCompare;
		int yIncrement;
		if(yStart <= yEnd) {
			yIncrement = 1;
			yCompare = (int index, int end) => {
				return index <= end;
			};
		}
		else {
			yIncrement = -1;
			yCompare = (int index, int end) => {
				return index >= end;
			};
		}

		CompareDelegate zCompare;
		int zIncrement;
		if(zStart <= zEnd) {
			zIncrement = 1;
			zCompare = (int index, int end) => {
				return index <= end;
			};
		}
		else {
			zIncrement = -1;
			zCompare = (int index, int end) => {
				return index >= end;
			};
		}
		
		for(int x=xStart; xCompare(x, xEnd); x+=xIncrement) {
			for(int y=yStart; yCompare(y, yEnd); y+=yIncrement) {
				for(int z=zStart; zCompare(z, zEnd); z+=zIncrement) {
					xyzProcess(x, y, z);
				}
			}
		}
	}

	/// <summary>
	/// Inverse of GetCellPointFromWorldPoint: the cell coordinate times the unit, plus the shift.
	/// </summary>
	public Vector3 GetWorldPointFromCellPoint( Vector3 cellPoint ) {
		Vector3 worldPoint = Vector3.one;
		for (int i = 0; i < 3; i++) {
			worldPoint[i] = cellPoint[i] * m_unitCell[i] + m_shiftVector[i];
		}
		return worldPoint;
	}

	/// <summary>
	/// For example, with unit 0.5 and shift -0.5, a world x of 1.0 gives a cell x of 3.
	/// </summary>
	public Vector3 GetCellPointFromWorldPoint( Vector3 worldPoint ) {
		Vector3 cellPoint = Vector3.one;
		for (int i = 0; i < 3; i++) {
			cellPoint[i] = (worldPoint[i] - m_shiftVector[i]) * m_inverseUnitCell[i];
		}
		return cellPoint;
	}

	/// <summary>
	/// Sizes ignore the shift and are only scaled by the unit cell.
	/// </summary>
	public Vector3 GetWorldSizeFromCellSize( Vector3 cellSize ) {
		Vector3 worldSize = Vector3.one;
		for (int i = 0; i < 3; i++) {
			worldSize[i] = cellSize[i] * m_unitCell[i];
		}
		return worldSize;
	}

	public Vector3 GetCellSizeFromWorldSize( Vector3 worldSize ) {
		Vector3 cellSize = Vector3.one;
		for (int i = 0; i < 3; i++) {
			cellSize[i] = worldSize[i] * m_inverseUnitCell[i];
		}
		return cellSize;
	}
	
	
}
