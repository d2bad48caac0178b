/*
 * Turns LDraw-based parts into editor parts whose connectivity sits under the stud primitives that
 * physically carry it. A lazily created singleton holds two lookup tables, both built once in the
 * constructor: LDraw stud file names mapped to replacement parts, and connectivity keys mapped to
 * the stud file names that may own them. ConvertStudioPart instantiates a part and adds its
 * connectivities. It then splits multi-piece connectivities into groups and reparents each stud or
 * hole connectivity under an intersecting, aligned stud primitive, keeping its world transform.
 * The replacement routines swap stud primitives for replacement parts, gather nearby edge and
 * cylinder primitives into sub-parts, and drop library connectivities the new children already
 * provide.
 */
using UnityEngine;
using System.Collections.Generic;

public class StudioPartConverter : ToolBase {
	/// <summary>
	/// Table entry for one LDraw stud file. The base name holds the LDraw id and the part name
	/// holds the replacement. Rotation is applied to the replacement before the stud's own
	/// rotation. SubPartScales lists the x/z scales that sibling edge or cylinder primitives must
	/// have to be gathered into a sub-part group, and is null when none are gathered.
	/// </summary>
	private class Element : ToolElement {
		public Quaternion Rotation;
		public float[] SubPartScales;

		public string LDrawID { get { return m_name; } }

		public Element( string ldrawID, string partName, Quaternion rotation, float[] subPartScales)
			: base( ldrawID, partName ) {
			Rotation = rotation;
			SubPartScales = subPartScales;
		}
	}

	/// <summary>
	/// Distance tolerance for positions and grid offsets, always compared against Manhattan
	/// distances.
	/// </summary>
	static float EpsLength = 0.1f;
	/// <summary>
	/// Tolerance for unit-sized quantities: dot products, scale factors and direction differences.
	/// </summary>
	static float EpsRate = 0.01f;

	/// <summary>
	/// Lower-case file name endings that mark a sibling primitive as a possible sub-part component
	/// of a replaced stud.
	/// </summary>
	static readonly string[] s_subPartPostfixes = new string[] { "-4edge.dat", "-4cyls.dat", "-4cyli.dat", "-8edge.dat", "-8cyls.dat", "-8cyli.dat", "-16edge.dat", "-16cyls.dat", "-16cyli.dat" };

	/// <summary>
	/// Keyed by the lower-cased LDraw id, so lookups must lower-case the file name too;
	/// Dictionary.Add throws if the same id is registered twice.
	/// </summary>
	private Dictionary<string, Element> m_ldrawToElementDic;

	// Singleton instance
	private static StudioPartConverter s_instance = null;
	private static object s_syncRoot = new object();

	/// <summary>
	/// The lock makes lazy creation happen once even when several threads ask at the same time; all
	/// tables are filled inside the private constructor.
	/// </summary>
	public static StudioPartConverter Instance {
		get {
			lock ( s_syncRoot ) {
				if ( s_instance == null ) {
					s_instance = new StudioPartConverter();
				}
			}
			return s_instance;
		}
	}

	/// <summary>
	/// Registers an element both in the base class list, which the constructor later copies onto
	/// the load list, and in the lookup dictionary.
	/// </summary>
	void AddPart( string ldrawId, string partName, Quaternion rotation, float[] subPartScales ) {
		var element = new Element( ldrawId, partName, rotation, subPartScales );
		m_elementList.Add( element );
		m_ldrawToElementDic.Add( ldrawId.ToLower(), element );
	}

	private StudioPartConverter()
		: base( ToolModeT.Shape, ToolSubModeT.Etc ) {

		m_ldrawToElementDic = new Dictionary<string, Element>();

		// A rotation taking up to down (a half turn), applied to the bottom post and bottom tube
		// entries.
		Quaternion r = Quaternion.FromToRotation( Vector3.up, -Vector3.up );

		/*      ItemNo   Name   Rotation			SubPartScales */
		AddPart( "stud.dat", "_stud.part", Quaternion.identity, null );
		// The two stud2 variants gather sibling edge and cylinder primitives scaled 4 or 6 in x
		// and z into a sub-part.
		AddPart( "stud2.dat", "_studHollow.part", Quaternion.identity, new float[] { 4.0f, 6.0f } );
		AddPart( "stud2a.dat", "_studHollow_a.part", Quaternion.identity, new float[] { 4.0f, 6.0f } );
		AddPart( "stud3.dat", "_bottom_post.part", r, null );
		AddPart( "stud3a.dat", "_bottom_post_a.part", r, new float[] { 4.0f } );
		AddPart( "stud4.dat", "_bottom_tube.part", r, null );
		AddPart( "stud4a.dat", "_bottom_tube_a.part", r, new float[] { 6.0f, 8.0f } );

		// Every registered element is queued on the base class's model load list.
		foreach ( Element ele in m_elementList ) {
			m_elementToLoadModelList.AddLast( ele );
		}

		// For moving connectivity

		m_connKeyToPartNameSet = new Dictionary<int, HashSet<string>>();

		// Each key from ConnIdToKey combines stud or hole type with the altitude of the
		// connectivity's centre cell. The set lists the LDraw file names whose parts may take that
		// connectivity as a child. For example, a hole with centre altitude 30 has key 10030 and
		// may go under stud3.dat or stud3a.dat.
		HashSet<string> studSet = null;
		studSet = new HashSet<string>();
		studSet.Add( "stud.dat" );
		studSet.Add( "studa.dat" );
		m_connKeyToPartNameSet.Add( ConnIdToKey( PhysicalT.Stud, 10 ), studSet );

		studSet = new HashSet<string>();
		studSet.Add( "stud2.dat" );
		studSet.Add( "stud2a.dat" );
		m_connKeyToPartNameSet.Add( ConnIdToKey( PhysicalT.Stud, 20 ), studSet );

		studSet = new HashSet<string>();
		studSet.Add( "stud3.dat" );
		studSet.Add( "stud3a.dat" );
		m_connKeyToPartNameSet.Add( ConnIdToKey( PhysicalT.Hole, 30 ), studSet );

		studSet = new HashSet<string>();
		studSet.Add( "stud4.dat" );
		studSet.Add( "stud4a.dat" );
		m_connKeyToPartNameSet.Add( ConnIdToKey( PhysicalT.Hole, 20 ), studSet );
	}

	#region Public

	/// <summary>
	/// Returns null for null and the same instance for a non-LDraw part. Otherwise it converts a
	/// copy rather than origPart.
	/// </summary>
	public static PEPart CreateConvertedStudioPart( PEPart origPart ) {
		if ( origPart == null ) {
			return null;
		}

		if ( origPart.Model.IsLDraw == false ) {
			return origPart;
		}

		PEPart newPart = origPart.Copy( null );
		ConvertStudioPart( newPart );
		return newPart;
	}

	/// <summary>
	/// Converts in place; null and non-LDraw parts are left as they are.
	/// </summary>
	public static void ConvertStudioPart( PEPart origPart ) {
		if ( origPart == null ) {
			return;
		}

		if ( origPart.Model.IsLDraw == false ) {
			return;
		}

		// Backup description
		string desc = origPart.Model.Description;

		origPart.IsConvertingNeeded = false;
		origPart.Instantiate();

		// Connectivities must be added before MoveConnUnderStud, which only works on connectivity
		// children already in the tree.
		origPart.AddConnectivities();

		// Move connectivity
		MoveConnUnderStud( origPart );

		// Recover description
		origPart.Model.IsModified = false;
		// The description saved above is written back with a rebuilt DescHelper, and IsModified is
		// reset, so the conversion steps don't leave the model marked as edited.
		origPart.Model.Description = desc;
		origPart.Model.DescHelper = PartDescHelper.Create( desc );

		// Save this part for the convenience of rebuilding the model
		origPart.IsConvertedStudioPart = true;
	}

	/// <summary>
	/// Clears the converted flag, then marks models modified along every path down to a moved
	/// connectivity, via SetModelModifiedForConnMovedPart.
	/// </summary>
	public static void SetConvertedStudioPartFalse( PEPart convertedPart ) {
		convertedPart.IsConvertedStudioPart = false;
		SetModelModifiedForConnMovedPart( convertedPart );
	}

	/// <summary>
	/// Returns true when this part or any non-tool descendant was marked. A part with LDrawP source
	/// and a direct connectivity child is marked, and the search stops there. Otherwise every
	/// non-tool child is visited with no early exit, so each qualifying branch gets marked. The
	/// part itself is marked when any child returned true.
	/// </summary>
	static bool SetModelModifiedForConnMovedPart( PEPart part ) {
		if ( part.Model.SourceType == PEModel.SourceTypeT.LDrawP ) {
			foreach ( PEPart childTemp in part.Model.ChildList ) {
				if ( childTemp.Model.IsConnectivity ) {
					part.Model.IsModified = true;
					return true;
				}
			}
		}

		bool modified = false;
		foreach ( PEPart childTemp in part.Model.ChildList ) {
			if ( childTemp.Model.IsTool ) {
				continue;
			}

			bool temp = SetModelModifiedForConnMovedPart( childTemp );
			if ( temp ) {
				modified = true;
			}
		}

		if ( modified ) {
			part.Model.IsModified = true;
			return true;
		}

		return false;
	}

	#endregion Public

	#region MoveConnUnderStud

	/// <summary>
	/// Filled once by the constructor and read by MoveConnUnderStud.
	/// </summary>
	private Dictionary<int, HashSet<string>> m_connKeyToPartNameSet;

	/// <summary>
	/// The steps run in this order so that collection sees the split pieces rather than the
	/// combined connectivities they replaced.
	/// </summary>
	static void MoveConnUnderStud( PEPart origPart ) {
		// 1. Divide stud and hole part
		DivideStudAndHoleConnectivities( origPart );

		// 2. Collect stud and hole part
		List<PEPart> connPartList = new List<PEPart>();
		CollectStudAndHole( origPart, connPartList );

		// 3. Determine candidate parents of connPartList and move connPartList
		foreach ( PEPart connPart in connPartList ) {
			// A negative key means the connectivity has no 3×3 matrix, so it stays where it is.
			int connKey = ConnToKey( ( connPart.Model as PEModelConnectivity ).Connectivity );
			if ( connKey >= 0 ) {
				HashSet<string> studSet;
				if ( StudioPartConverter.Instance.m_connKeyToPartNameSet.TryGetValue( connKey, out studSet ) ) {
					// Determine candidate stud part
					Vector3 connUp = connPart.GlobalTransformMatrix.MultiplyVector( Vector3.up );
					PEPart candPart = GetCandidateParentOfConnPart( connPart, connUp, studSet, origPart );
					if ( candPart != null ) {
						// Move connPart into candPart
						PEPart parent = connPart.ParentPart;
						bool isGroup = parent.Model.IsConnectivityGroup;
						Matrix4x4 tm = connPart.GlobalTransformMatrix;
						parent.Model.RemoveChild( connPart );
						candPart.Model.AddChild( connPart );
						connPart.ParentPart = candPart;
						connPart.TransformMatrix = candPart.GlobalTransformMatrix.inverse * tm;

						// A connectivity group left with no children after the move is removed
						// from its own parent.
						if ( isGroup && parent.Model.ChildCount == 0 ) {
							parent.ParentPart.Model.RemoveChild( parent );
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Depth-first search under rootPart that skips tool children and only descends into children
	/// that roughly intersect connPart. A child is returned when its world x and z scales are 1
	/// within 0.01 and its up axis is within about 8 degrees of connUp, either way (absolute dot
	/// above 0.99). Its lower-cased file name must also be in partNameSet. Otherwise its own
	/// children are searched, and the first match in child order wins.
	/// </summary>
	private static PEPart GetCandidateParentOfConnPart( PEPart connPart, Vector3 connUp, HashSet<string> partNameSet, PEPart rootPart ) {
		foreach ( PEPart partTemp in rootPart.Model.ChildList ) {
			if ( partTemp.Model.IsTool ) {
				continue;
			}

			if ( PEPart.RoughIntersect( connPart, partTemp ) ) {
				if ( ( Mathf.Abs( Mathf.Abs( partTemp.GlobalScale.x ) - 1.0f ) < 0.01f )
					&& ( Mathf.Abs( Mathf.Abs( partTemp.GlobalScale.z ) - 1.0f ) < 0.01f ) ) {
					float dot = Mathf.Abs( Vector3.Dot( connUp, partTemp.GlobalTransformMatrix.MultiplyVector( Vector3.up ) ) );
					if ( dot > 0.99f ) {
						if ( partNameSet.Contains( partTemp.FileName.ToLower() ) ) {
							return partTemp;
						}
					}
				}
				PEPart candPart = GetCandidateParentOfConnPart( connPart, connUp, partNameSet, partTemp );
				if ( candPart != null ) {
					return candPart;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Depth-first, appending stud and hole connectivity parts in tree order; no connectivity part
	/// or primitive is searched below.
	/// </summary>
	private static void CollectStudAndHole( PEPart part, List<PEPart> connPartList ) {
		foreach ( PEPart partTemp in part.Model.ChildList ) {
			if ( partTemp.Model.IsConnectivity ) {
				Connectivity conn = ( partTemp.Model as PEModelConnectivity ).Connectivity;
				if ( ( conn.ConnType == PhysicalT.Stud ) || ( conn.ConnType == PhysicalT.Hole ) ) {
					connPartList.Add( partTemp );
				}
				continue;
			}

			if ( partTemp.Model.ModelType != PEModel.ModelTypeT.Primitive ) {
				CollectStudAndHole( partTemp, connPartList );
			}
		}
	}

	/// <summary>
	/// Only a 3×3 matrix gives a key, and the centre cell's altitude serves as the sub-type. For
	/// example, a stud whose centre altitude is 20 maps to key 20.
	/// </summary>
	static int ConnToKey( Connectivity conn ) {
		MatrixItem[,] mis = conn.MatrixItems;
		if ( mis == null ) {
			return -1;
		}
		if ( mis.GetLength( 0 ) != 3 ) {
			return -1;
		}
		if ( mis.GetLength( 1 ) != 3 ) {
			return -1;
		}
		return ConnIdToKey( conn.ConnType, mis[1, 1].Altitude );
	}

	/// <summary>
	/// Studs keep the sub-type as the key and holes add 10000, so the two ranges stay apart for
	/// sub-types from 0 to 9999; other types give -1.
	/// </summary>
	static int ConnIdToKey( PhysicalT connType, int subType ) {
		if ( connType == PhysicalT.Stud ) {
			return subType;
		}
		if ( connType == PhysicalT.Hole ) {
			return 10000 + subType;
		}
		return -1;
	}

	#endregion

	#region Replace Stud

	/// <summary>
	/// Runs in order: pulls out children mapped to a different item, swaps stud primitives for
	/// replacement parts, and marks the remaining subtree as custom. It then drops library
	/// connectivities the new children already provide, attaches any remaining ones under a new
	/// body group, and attaches the new children to origPart last. The same removeIndexList is
	/// shared by the steps, and each clears it first.
	/// </summary>
	static void ReplaceStud( PEPart origPart, string desc ) {
		List<PEPart> newChildList = new List<PEPart>();
		LinkedList<int> removeIndexList = new LinkedList<int>();

		// 1. Remove meaningful part
		CollectAndRemoveMeaningfulPart( origPart, newChildList, removeIndexList );

		// 2. Replace stud parts
		List<IConnectivity> connList = null;
		GlobalConnInfo globalConnInfo = null;
		if ( ConnectivityLibrary.Instance.isConnectivityForModelLoaded( origPart.FileName ) ) {
			connList = ConnectivityLibrary.Instance.getConnectivityForName( origPart.FileName );
			// An empty list is treated like no list, so no dominant orientation is computed and no
			// connectivity is removed or added.
			if ( ( connList != null ) && ( connList.Count == 0 ) ) {
				connList = null;
			}
			if ( connList != null ) {
				globalConnInfo = GetGlobalConnInfoList( connList );
			}
		}

		CollectAndRemoveStudParts( origPart, globalConnInfo, newChildList, removeIndexList );

		// 3. Change SourceType of remained children
		if ( newChildList.Count > 0 ) {
			// The remaining subtree is relabelled as custom only when something was pulled out or
			// replaced.
			ChangeChildrenSourceType( origPart, PEModel.SourceTypeT.LDrawCustom );
		}

		// 4. Remove duplicated connectivity
		if ( connList != null ) {
			RemoveDuplicatedConnectivity( connList, newChildList, removeIndexList );
		}

		// Update info
		origPart.Model.ClearCache();
		origPart.Model.UpdateMeshMinMaxPoint();

		// If connectivities remain, create body group, change ModelType to Body and add connectivities under it
		if ( ( connList != null ) && ( connList.Count > 0 ) ) {
			PEPart bodyPart = CreateBodyParts( origPart );
			bodyPart.Model.Description = desc + " Body";

			// Add connectivity
			int childIndex = 0;
			foreach ( var connTemp in connList ) {
				Connectivity conn = connTemp as Connectivity;
				if ( conn != null ) {
					// The running index places the connectivities under the body group in list
					// order.
					PEModelConnectivity pmConn = bodyPart.AddConnectivity( conn, childIndex++ ).Model as PEModelConnectivity;
					pmConn.UpdateMinMaxByMesh();
				}
			}
		}

		// New children are added last, so the cache clear, size update and body group creation
		// above all run without them.
		foreach ( PEPart newChild in newChildList ) {
			origPart.Model.AddChild( newChild );
			newChild.ParentPart = origPart;
		}
	}

	#region Step 1~2

	// When a conn is composed of multi-connectivities, re-divide them into a few connectivities
	static void DivideStudAndHoleConnectivities( PEPart origPart ) {
		// Breadth-first over the tree, visiting each level's children from last to first. A
		// connectivity child is replaced at the same index by a group named after its file when
		// CreateChildList, given the child's local transform, yields more than one piece. The
		// group holds one connectivity part per piece, so the child count doesn't change.
		// Connectivity children and primitives are not descended into.
		var q = new Queue<PEPart>();
		q.Enqueue( origPart );

		while ( q.Count > 0 ) {
			var p = q.Dequeue();

			for ( int i = p.Model.ChildCount - 1; i >= 0; i-- ) {
				PEPart child = p.Model.ChildAt( i );
				if ( child.Model.IsConnectivity ) {
					List<Connectivity> connChildList = ( child.Model as PEModelConnectivity ).Connectivity.CreateChildList( child.TransformMatrix );
					if ( ( connChildList != null ) && ( connChildList.Count > 1 ) ) {
						PEPart connGroup = PEPart.CreateGroup( child.FileName, null );
						int childIndex = 0;
						foreach ( Connectivity connChild in connChildList ) {
							connGroup.AddConnectivity( connChild, childIndex++ );
						}
						p.Model.RemoveChildAt( i );
						p.Model.InsertChild( i, connGroup );
						connGroup.ParentPart = p;
					}
					continue;
				}

				if ( child.Model.ModelType != PEModel.ModelTypeT.Primitive ) {
					q.Enqueue( child );
				}
			}
		}
	}

	/// <summary>
	/// Breadth-first. Every non-primitive descendant that isn't selectable in a group gets the new
	/// source type and is searched further. The root keeps its own type, and selectable-in-group
	/// parts and everything below them are left alone.
	/// </summary>
	private static void ChangeChildrenSourceType( PEPart rootPart, PEModel.SourceTypeT sourceType ) {
		var q = new Queue<PEPart>();
		q.Enqueue( rootPart );

		while ( q.Count > 0 ) {
			var p = q.Dequeue();
			int cnt = p.Model.ChildCount;
			for ( int i = 0; i < cnt; i++ ) {
				PEPart child = p.Model.ChildAt( i );
				if ( ( child.Model.ModelType != PEModel.ModelTypeT.Primitive ) && !child.Model.IsSelectableInGroup ) {
					child.Model.SourceType = sourceType;
					q.Enqueue( child );
				}
			}
		}
	}

	/// <summary>
	/// Reduces a position to its offset within one grid cell (coarse in x and z, medium in y).
	/// Floor keeps negative coordinates in [0, unit). For example, with a unit of 20, x = -5 gives
	/// floor(-0.25) = -1 and an offset of 15, the same as x = 35.
	/// </summary>
	private static Vector3 CalculateOrigin( Vector3 position ) {
		Vector3 unit = Extenstions.UnitValue( GridType.Coarse );
		unit.y = Extenstions.UnitValueY( GridType.Medium );

		Vector3 origin = position;
		origin.x -= Mathf.Floor( position.x / unit.x ) * unit.x;
		origin.y -= Mathf.Floor( position.y / unit.y ) * unit.y;
		origin.z -= Mathf.Floor( position.z / unit.z ) * unit.z;

		return origin;
	}

	/// <summary>
	/// One cluster of stud and hole connectivities sharing direction, front alignment and grid
	/// offset; Count totals their cells.
	/// </summary>
	private class GlobalConnInfo {
		public Vector3 Direction;
		public Vector3 Front;
		public Vector3 Origin;
		public int Count;

		public GlobalConnInfo( Vector3 dir, Vector3 front, Vector3 origin, int count ) {
			Direction = dir;
			Front = front;
			Origin = origin;
			Count = count;
		}
	}

	/// <summary>
	/// Clusters the stud and hole connectivities and returns the cluster with the most cells, or
	/// null when there are none. A connectivity joins a cluster when its direction has a dot of at
	/// least 0.99 with the cluster's and its grid offset is within 0.01 by Manhattan distance. Its
	/// front must also be parallel or perpendicular to the cluster front, with an absolute dot
	/// within 0.01 of 1 or 0. Angles in between skip that cluster, and an unmatched connectivity
	/// starts a new one.
	/// </summary>
	private static GlobalConnInfo GetGlobalConnInfoList( List<IConnectivity> connList ) {
		List<GlobalConnInfo> globalConnInfoList = new List<GlobalConnInfo>();
		foreach ( var connTemp in connList ) {
			Connectivity conn = connTemp as Connectivity;
			if ( conn == null ) {
				continue;
			}

			if ( ( conn.ConnType != PhysicalT.Stud ) && ( conn.ConnType != PhysicalT.Hole ) ) {
				continue;
			}

			Vector3 dir = conn.DirectionVector;
			Vector3 front = conn.FrontDirectionVector;
			Vector3 origin = CalculateOrigin( conn.Position );

			// The count is ((rows − 1) / 2) × ((columns − 1) / 2) with integer division; a 5×5
			// matrix gives 2 × 2 = 4.
			int row = ( conn.MatrixItems.GetLength( 0 ) - 1 ) / 2;
			int col = ( conn.MatrixItems.GetLength( 1 ) - 1 ) / 2;
			int count = row * col;

			// Determine Global Conn Info
			bool found = false;
			foreach ( GlobalConnInfo globalInfoTemp in globalConnInfoList ) {
				if ( Vector3.Dot( dir, globalInfoTemp.Direction ) >= ( 1.0f - EpsRate ) ) {
					float dotFront = Mathf.Abs( Vector3.Dot( front, globalInfoTemp.Front ) );
					if ( dotFront > EpsRate && ( dotFront < ( 1.0f - EpsRate ) ) ) {
						continue;
					}

					if ( Vector3Util.ManhattanDistance( origin, globalInfoTemp.Origin ) <= EpsRate ) {
						globalInfoTemp.Count += count;
						found = true;
						break;
					}
				}
			}
			if ( found == false ) {
				globalConnInfoList.Add( new GlobalConnInfo( dir, front, origin, count ) );
			}
		}

		if ( globalConnInfoList.Count == 0 ) {
			return null;
		}

		// Strict greater-than keeps the earliest cluster on a tie.
		int maxValue = -1;
		GlobalConnInfo maxConn = null;
		foreach ( GlobalConnInfo connInfoTemp in globalConnInfoList ) {
			if ( connInfoTemp.Count > maxValue ) {
				maxValue = connInfoTemp.Count;
				maxConn = connInfoTemp;
			}
		}

		return maxConn;
	}

	/// <summary>
	/// Breadth-first from newPart. Replaceable stud primitives become replacement parts, plus a
	/// sub-part group when the element has sub-part scales. Parts selectable in a group are copied
	/// with a transform relative to newPart, and other non-primitive children are searched further.
	/// All new parts go to newChildList in newPart's frame through globalInverse. Marked indices
	/// are removed after each level's scan, and then that level's OriginalModelSize is refreshed.
	/// </summary>
	private static void CollectAndRemoveStudParts( PEPart newPart, GlobalConnInfo globalConnInfo, List<PEPart> newChildList, LinkedList<int> removeIndexList ) {
		removeIndexList.Clear();

		Matrix4x4 globalInverse = newPart.GlobalTransformMatrix.inverse;
		var q = new Queue<PEPart>();
		q.Enqueue( newPart );

		while ( q.Count > 0 ) {
			var p = q.Dequeue();

			int cnt = p.Model.ChildCount;
			for ( int i = 0; i < cnt; i++ ) {
				PEPart child = p.Model.ChildAt( i );

				Element elm;
				if ( IsPartReplaceable( child, out elm ) ) {
					newChildList.Add( CreateReplacingPartForStudPart( child, elm, globalConnInfo, globalInverse ) );
					// The sub-part step adds the indices of gathered siblings to this same list,
					// so they are removed along with the stud in one pass.
					AddIndexToRemoveIndexList( removeIndexList, i );
					if ( elm.SubPartScales != null ) {
						// Create sub-part only if sub-part needed
						PEPart subPart = CreateSubPartOfStud( p, child, elm, globalInverse, removeIndexList );
						if ( subPart != null ) {
							newChildList.Add( subPart );
						}
					}
					continue;
				}

				if ( child.Model.IsSelectableInGroup ) {
					PEPart copy = child.Copy( null );
					copy.TransformMatrix = globalInverse * child.GlobalTransformMatrix;
					newChildList.Add( copy );
					AddIndexToRemoveIndexList( removeIndexList, i );
					continue;
				}

				if ( !child.Model.IsSelectableInGroup && child.Model.ModelType != PEModel.ModelTypeT.Primitive ) {
					q.Enqueue( child );
				}
			}

			// AddIndexToRemoveIndexList keeps the list in descending order, so removing from the
			// highest index down leaves the remaining indices valid.
			if ( removeIndexList.Count > 0 ) {
				foreach ( var iTemp in removeIndexList ) {
					p.Model.RemoveChildAt( iTemp );
				}
				p.OriginalModelSize = p.Model.Size;
				removeIndexList.Clear();
			}
		}
	}

	/// <summary>
	/// Maps a direct child of parent to its index when its lower-cased file name ends with a
	/// sub-part ending and its absolute world x and z scales both lie within 0.01 of one of elm's
	/// scales. For stud2.dat, a child ending in -4edge.dat with world scale (6, 1, 6) qualifies,
	/// while one at (5, 1, 5) doesn't.
	/// </summary>
	private static Dictionary<PEPart, int> FindSubPartComponentCandidates( PEPart parent, Element elm ) {
		var candMap = new Dictionary<PEPart, int>();

		for ( int i = 0, icnt = parent.Model.ChildCount; i < icnt; i++ ) {
			var child = parent.Model.ChildAt( i );
			string fileName = child.FileName.ToLower();
			bool isSubPart = false;
			foreach ( string ptemp in s_subPartPostfixes ) {
				if ( fileName.EndsWith( ptemp ) ) {
					isSubPart = true;
					break;
				}
			}

			if ( !isSubPart ) {
				continue;
			}

			isSubPart = false;
			foreach ( float scaleTemp in elm.SubPartScales ) {
				if ( ( Mathf.Abs( Mathf.Abs( child.GlobalScale.x ) - scaleTemp ) < EpsRate )
					&& ( Mathf.Abs( Mathf.Abs( child.GlobalScale.z ) - scaleTemp ) < EpsRate ) ) {
					isSubPart = true;
					break;
				}
			}

			if ( isSubPart ) {
				candMap.Add( child, i );
			}
		}

		return candMap;
	}

	/// <summary>
	/// Grows a touching set starting at target. Each round takes the first remaining candidate that
	/// roughly intersects anything gathered, removes it from the map, adds a copy and records its
	/// index. The loop stops when no candidate touches the set. target is dropped at the end, so
	/// only gathered copies are returned, possibly none.
	/// </summary>
	private static List<PEPart> CollectComponentParts( Dictionary<PEPart, int> componentCandidateMap, PEPart target, LinkedList<int> removeIndexList ) {
		var compList = new List<PEPart>();
		compList.Add( target );

		bool again = true;
		while ( again ) {
			PEPart comp = null;
			int removeIndex = -1;
			foreach ( var pairTemp in componentCandidateMap ) {
				PEPart candPart = pairTemp.Key;
				int i = pairTemp.Value;
				foreach ( var compTemp in compList ) {
					if ( PEPart.RoughIntersect( compTemp, candPart ) ) {
						comp = candPart;
						removeIndex = i;
						break;
					}
				}
				if ( comp != null ) {
					break;
				}
			}

			if ( comp != null ) {
				componentCandidateMap.Remove( comp );
				compList.Add( comp.Copy( null ) );
				AddIndexToRemoveIndexList( removeIndexList, removeIndex );
				again = true;
			}
			else {
				again = false;
			}
		}

		compList.RemoveAt( 0 );
		return compList;
	}

	/// <summary>
	/// Returns null when elm has no sub-part scales or parent has no candidate siblings. Otherwise
	/// the gathered copies go into a new group with the element part's model type. The group is
	/// placed where parent sits relative to newPart, which is the frame the siblings' local
	/// transforms were in. The group is created even when no candidate touched target.
	/// </summary>
	private static PEPart CreateSubPartOfStud( PEPart parent, PEPart target, Element elm, Matrix4x4 globalInverse, LinkedList<int> removeIndexList ) {
		if ( ( elm.SubPartScales == null ) || ( elm.SubPartScales.Length == 0 ) ) {
			return null;
		}

		var componentCandidateMap = FindSubPartComponentCandidates( parent, elm );
		if ( ( componentCandidateMap == null ) || ( componentCandidateMap.Count == 0 ) ) {
			return null;
		}

		var compList = CollectComponentParts( componentCandidateMap, target, removeIndexList );

		var subPart = PEPart.CreateGroup( BLPartEditor.Instance.NewCustomFileName( target.FileName, "_sub" ), null );
		subPart.Model.ModelType = elm.Part.Model.ModelType;
		subPart.TransformMatrix = globalInverse * parent.GlobalTransformMatrix;

		foreach ( var tempComp in compList ) {
			subPart.Model.AddChild( tempComp );
			tempComp.ParentPart = subPart;
		}

		return subPart;
	}

	/// <summary>
	/// Inserts index while keeping the list in descending order and ignoring duplicates. With [5,
	/// 2], adding 3 gives [5, 3, 2], adding 5 changes nothing, and adding 1 appends to give [5, 3,
	/// 2, 1].
	/// </summary>
	private static void AddIndexToRemoveIndexList( LinkedList<int> removeIndexList, int index ) {

		if ( removeIndexList.Count == 0 ) {
			removeIndexList.AddLast( index );
			return;
		}

		var listNode = removeIndexList.First;
		while ( listNode != null ) {
			if ( index > listNode.Value ) {
				removeIndexList.AddBefore( listNode, index );
				return;
			}
			else if ( index == listNode.Value ) {
				return;
			}
			listNode = listNode.Next;
		}

		removeIndexList.AddLast( index );
		return;
	}

	#endregion Step 1~2
	#region Step 3

	/// <summary>
	/// A part is replaceable when its lower-cased file name is in the element table and its
	/// absolute world x and z scales are 1 within 0.01. The y scale may be anything, since the
	/// replacement is stretched to the stud's height.
	/// </summary>
	private static bool IsPartReplaceable( PEPart part, out Element elm ) {
		if ( !Instance.m_ldrawToElementDic.TryGetValue( part.FileName.ToLower(), out elm ) ) {
			return false;
		}

		Vector3 globalScale = part.GlobalScale;
		if ( ( Mathf.Abs( Mathf.Abs( globalScale.x ) - 1.0f ) > EpsRate )
			|| ( Mathf.Abs( Mathf.Abs( globalScale.z ) - 1.0f ) > EpsRate ) ) {
			return false;
		}

		return true;
	}

	/// <summary>
	/// Builds the replacement in world terms, then moves it into newPart's frame. Its rotation is
	/// the stud's world rotation times the element rotation, with an extra half turn when the
	/// stud's world y scale is negative.
	/// </summary>
	private static PEPart CreateReplacingPartForStudPart( PEPart origPart, Element elm, GlobalConnInfo globalConnInfo, Matrix4x4 globalInverse ) {

		elm.Part.Instantiate();
		PEPart newChild = elm.Part.Copy( null );

		// Set orientation properly 
		Quaternion q = elm.Rotation;
		if ( origPart.GlobalScale.y < 0.0f ) {
			q = Quaternion.FromToRotation( Vector3.up, -Vector3.up ) * q;
		}
		q = origPart.GlobalRotation * q;
		newChild.TransformMatrix = Matrix4x4.TRS( Vector3.zero, q, Vector3.one );

		Vector3 newSize = newChild.OriginalModelSize;
		// Uses the absolute world height of the original, so a stud mirrored in y still gives a
		// positive size; x and z keep the replacement's own size.
		newSize.y = Mathf.Abs( origPart.Model.Size.y * origPart.GlobalScale.y );

		PEScaler.PEScaleWithSize( newChild, newSize );

		// Set position properly
		Vector3 delta = origPart.MinPoint - newChild.MinPoint;
		newChild.Position = newChild.Position + delta;

		// From here the transform is local to newPart.
		Matrix4x4 newTM = globalInverse * newChild.TransformMatrix;
		newChild.TransformMatrix = newTM;

		// Set local orientation properly
		if ( globalConnInfo != null ) {
			// The front is turned only when the replacement's first connectivity points the same
			// way as the dominant cluster. The signed angle about the connectivity axis is reduced
			// into [0, 90) and applied unless it is within 0.1 of 0 or 90; for example 135 becomes
			// 45 and -30 becomes 60. If the grid offset still differs from the cluster's by more
			// than 0.1, a further quarter turn is added.
			Connectivity conn = ConnFromPEFile.GetFirstConnectivity( newChild.Model, newChild.TransformMatrix );
			if ( ( conn != null ) && ( Vector3.Dot( globalConnInfo.Direction, conn.DirectionVector ) > ( 1.0f - EpsRate ) ) ) {
				float theta = Vector3.SignedAngle( conn.FrontDirectionVector, globalConnInfo.Front, conn.DirectionVector );
				theta -= Mathf.Floor( theta / 90.0f ) * 90.0f;
				Quaternion qTemp = Quaternion.identity;
				if ( theta > 0.1f && theta < 89.9f ) {
					qTemp = Quaternion.AngleAxis( theta, conn.DirectionVector );
				}

				Vector3 origin = CalculateOrigin( conn.Position );
				if ( Vector3Util.ManhattanDistance( globalConnInfo.Origin, origin ) > EpsLength ) {
					qTemp = Quaternion.AngleAxis( 90.0f, conn.DirectionVector ) * qTemp;
				}

				// qTemp is multiplied on the left, so it turns the part about the connectivity
				// axis in newPart's frame while position and scale stay the same.
				newChild.TransformMatrix = Matrix4x4.TRS( newChild.Position, qTemp * newChild.Rotation, newChild.Scale );
			}
		}

		return newChild;
	}

	#endregion Step 3
	#region Step 4

	/// <summary>
	/// Sets newPart's model type to Body and adds a group layer with a _body suffix, marked as
	/// custom source; the caller then adds the remaining connectivities to it.
	/// </summary>
	private static PEPart CreateBodyParts( PEPart newPart ) {
		newPart.Model.ModelType = PEModel.ModelTypeT.Body;

		PEPart bodyPart = newPart.CreateGroupLayer( BLPartEditor.Instance.NewCustomFileName( newPart.FileName, "_body" ), newPart.FileName );
		bodyPart.Model.SourceType = PEModel.SourceTypeT.LDrawCustom;
		return bodyPart;
	}

	#endregion Step 4
	#region Step 5

	/// <summary>
	/// Drops from connList every entry that isn't a Connectivity or is already provided by
	/// connectivities gathered from the new children in their own transforms. Indices are added at
	/// the front while i rises, so the list runs high to low. For example, duplicates at 1 and 3
	/// give [3, 1], and removing 3 first leaves index 1 valid.
	/// </summary>
	private static void RemoveDuplicatedConnectivity( List<IConnectivity> connList, List<PEPart> newChildList, LinkedList<int> removeIndexList ) {
		removeIndexList.Clear();

		var childrenConnList = new List<Connectivity>();
		foreach ( PEPart child in newChildList ) {
			ConnFromPEFile.CollectConnectivity( child.Model, childrenConnList, child.TransformMatrix );
		}

		int connCnt = connList.Count;
		for ( int i = 0; i < connCnt; i++ ) {
			var conn = connList[i] as Connectivity;
			if ( conn == null ) {
				removeIndexList.AddFirst( i );
				continue;
			}
			if ( IsDuplicatedConnectivity( conn, childrenConnList ) ) {
				removeIndexList.AddFirst( i );
			}
		}

		foreach ( var i in removeIndexList ) {
			connList.RemoveAt( i );
		}
	}

	/// <summary>
	/// A stud or hole matrix counts as duplicated once same-type child connectivities pointing the
	/// same way (directions within 0.01) cover its cells. Cells with negative altitude are ignored
	/// from the start, and a cell is covered when some child cell lies within 0.1 of it. Coverage
	/// marks persist across children, so several children can cover one matrix together. A missing
	/// matrix also counts as duplicated.
	/// </summary>
	private static bool IsDuplicatedStudHole( Connectivity conn, List<Connectivity> childrenConnList ) {
		MatrixItem[,] mis = conn.MatrixItems;
		if ( mis == null ) {
			return true;
		}

		int colCnt = mis.GetLength( 0 );
		int rowCnt = mis.GetLength( 1 );
		bool[,] misChecked = new bool[colCnt, rowCnt];

		for ( int r = 0; r < colCnt; r++ ) {
			for ( int c = 0; c < rowCnt; c++ ) {
				if ( mis[r, c].Altitude < 0 ) {
					misChecked[r, c] = true;
				}
			}
		}

		foreach ( var childTemp in childrenConnList ) {
			if ( conn.ConnType == childTemp.ConnType ) {
				if ( Vector3Util.ManhattanDistance( conn.DirectionVector, childTemp.DirectionVector ) <= EpsRate ) {
					MatrixItem[,] misTemp = childTemp.MatrixItems;
					int r2Cnt = misTemp.GetLength( 0 );
					int c2Cnt = misTemp.GetLength( 1 );
					bool duplicated = true;
					for ( int r = 0; r < colCnt; r++ ) {
						for ( int c = 0; c < rowCnt; c++ ) {
							if ( !misChecked[r, c] ) {
								Vector3 pos = mis[r, c].Position;
								for ( int r2 = 0; r2 < r2Cnt; r2++ ) {
									bool found = false;
									for ( int c2 = 0; c2 < c2Cnt; c2++ ) {
										Vector3 pos2 = misTemp[r2, c2].Position;
										if ( Vector3Util.ManhattanDistance( pos, pos2 ) < EpsLength ) {
											found = true;
											misChecked[r, c] = true;
											break;
										}
									}
									if ( found ) {
										break;
									}
								}

								if ( !misChecked[r, c] ) {
									duplicated = false;
								}
							}
						}
					}
					if ( duplicated ) {
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Studs and holes use the cell coverage test. Other types need equal type, sub-type and exact
	/// length, with directions within 0.01 and positions within 0.1 by Manhattan distance.
	/// </summary>
	private static bool IsDuplicatedConnectivity( Connectivity conn, List<Connectivity> childrenConnList ) {
		if ( ( conn.ConnType == PhysicalT.Stud ) || ( conn.ConnType == PhysicalT.Hole ) ) {
			return IsDuplicatedStudHole( conn, childrenConnList );
		}

		foreach ( Connectivity childConn in childrenConnList ) {
			if ( ( conn.ConnType == childConn.ConnType )
				&& ( conn.SubType == childConn.SubType )
				&& ( conn.Length == childConn.Length ) ) {
				if ( Vector3Util.ManhattanDistance( conn.DirectionVector, childConn.DirectionVector ) <= EpsRate ) {
					if ( Vector3Util.ManhattanDistance( conn.Position, childConn.Position ) <= EpsLength ) {
						return true;
					}
				}
			}
		}

		return false;
	}

	#endregion Step 5

	#endregion

	#region Remove Meaningful Part

	/// <summary>
	/// Works out the LDraw item number of newPart's base Studio item. It then takes out each direct
	/// child not sourced as LDrawP whose mapping has a non-empty blItemNo and whose base Studio
	/// item maps to a different LDraw item number. Each such child is converted as its own part
	/// into newChildList. Indices added at the front run high to low, which keeps later indices
	/// valid during removal.
	/// </summary>
	private static void CollectAndRemoveMeaningfulPart( PEPart newPart, List<PEPart> newChildList, LinkedList<int> removeIndexList ) {
		removeIndexList.Clear();

		string ldrawItemNo = newPart.FileName;
		var partIdInfo = PartIdInfoManager.Instance.GetFirstMappingInfoFromLDraw( newPart.FileName );
		// Without a mapping, newPart's own file name is compared with the children's base item
		// numbers.
		if ( partIdInfo != null ) {
			ldrawItemNo = PartIdInfoManager.Instance.GetMappingInfoFromStudioItemNo( partIdInfo.baseStudioItemNo ).ldrawItemNo;
		}

		int cnt = newPart.Model.ChildCount;
		for ( int i = 0; i < cnt; i++ ) {
			PEPart child = newPart.Model.ChildAt( i );
			if ( child.Model.SourceType == PEModel.SourceTypeT.LDrawP ) {
				continue;
			}

			var idInfo = PartIdInfoManager.Instance.GetFirstMappingInfoFromLDraw( child.FileName );
			if ( ( idInfo != null ) && ( string.IsNullOrEmpty( idInfo.blItemNo ) == false ) ) {
				string studioCompItemNo = PartIdInfoManager.Instance.GetMappingInfoFromStudioItemNo( idInfo.baseStudioItemNo ).ldrawItemNo;
				if ( ldrawItemNo != studioCompItemNo ) {
					newChildList.Add( CreateConvertedStudioPart( child ) );
					removeIndexList.AddFirst( i );
				}
			}
		}

		if ( removeIndexList.Count > 0 ) {
			foreach ( int i in removeIndexList ) {
				newPart.Model.RemoveChildAt( i );
			}
			newPart.ModelModified();
			newPart.OriginalModelSize = newPart.Model.Size;
			removeIndexList.Clear();
		}
	}

	#endregion Remove Meaningful Part
}
