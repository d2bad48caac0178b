/*
 * Performs boolean operations (union, subtract, intersect, exclusive-or, clip) between parts via
 * CSGRoot, and rebuilds editor parts from the resulting polygons. Polygons are fan-triangulated
 * into flat face lists, split edges go through OutlineGenerator to form edge lists, and
 * CreatePartWithGeometryLists turns both into a PEModel registered with the loaded file. The
 * helpers also copy connectivity children and attaching points from a source part, detach body and
 * non-body sub-parts from clones, and regroup results. Atlas-mapped geometry can be split into its
 * own sub-part, with atlas references moved to the lowest common part that carries uv2 data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Parabox.CSG;
using BL.CSG;


public class PEBooleanOperator {
	protected static float EpsRound = 0.01f;

	/// <summary>
	/// Adapter that lets a CSG vertex be stored in a NearHashSet, keyed by its position through
	/// KeyArray.
	/// </summary>
	private class NearableVertex : INearable {
		public Parabox.CSG.CSG_Vertex Vertex;
		public float[] KeyArray() {
			return new float[] { Vertex.Pos.x, Vertex.Pos.y, Vertex.Pos.z };
		}
		public NearableVertex(Parabox.CSG.CSG_Vertex vertex) {
			Vertex = vertex;
		}
	}

	/// <summary>
	/// ExclusiveOr has no CSGRoot call of its own and is built from two subtractions and a union.
	/// </summary>
	public enum OpsTypeT { Union, Subtract, Intersect, ExclusiveOr, Clip };

	public delegate bool BootstrapFunc(Vector3 v);

	///////////////////////////////////////////////////////////////////////////
	public static void BooleanOperation(OpsTypeT mode, PEPart partA, PEPart partB, Action<PEPart> onFinalize, MonoBehaviour anyActiveBehavior = null) {
		// Missing inputs or callback are ignored silently rather than raising.
		if (partA == null || partB == null || onFinalize == null) return;
		CSGRoot a = CSGRoot.CollectPolygons(partA);
		CSGRoot b = CSGRoot.CollectPolygons(partB);
		CSGRoot result = null;
		switch (mode) {
			case OpsTypeT.Union:
				result = CSGRoot.Union(a, b);
				break;
			case OpsTypeT.Subtract:
				result = CSGRoot.Subtract(a, b);
				break;
			case OpsTypeT.Intersect:
				result = CSGRoot.Intersect(a, b);
				break;
			case OpsTypeT.ExclusiveOr:
				CSGRoot minus = CSGRoot.Subtract(a, b);
				CSGRoot reverseMinus = CSGRoot.Subtract(b, a);
				// Symmetric difference is computed as (A − B) ∪ (B − A).
				result = CSGRoot.Union(minus, reverseMinus);
				break;
			case OpsTypeT.Clip:
				result = CSGRoot.Clip(a, b, true);
				break;
		}
		// A mode with no case leaves result null and ends the operation with no callback.
		if (result == null)
			return;
		List<Vector3> faceVector3List = new List<Vector3>();
		List<int> faceIndexList = new List<int>();
		List<Vector2> faceUVList = new List<Vector2>();
		List<Vector3> edgeVector3List = new List<Vector3>();
		List<int> edgeIndexList = new List<int>();
		List<int> vertexColorCodeList = new List<int>();
		CSGNodeToFaceList(result, faceVector3List, faceIndexList, vertexColorCodeList, faceUVList);
		CSGNodeToEdgeList(result, edgeVector3List, edgeIndexList, false);
		// UVs collected above are not forwarded, because FinalizePart passes null UVs, so the
		// result is untextured. onFinalize can receive null when the result has no faces.
		if (onFinalize != null)
			onFinalize(FinalizePart(partA, faceVector3List, faceIndexList, vertexColorCodeList, edgeVector3List, edgeIndexList));
	}

	///////////////////////////////////////////////////////////////////////////
	private static PEPart CreatePartFromNodeWithAtlas(CSGRoot root, int atlasIndex,
			PETextureAtlas atlas, PEModel.ModelTypeT modelType, string namePrefix, bool forceIncludeSplitEdges) {
		// Splits the root's polygons by atlas index into a non-atlas part and an atlas part, then
		// wraps them in a group.
		if (! IsValidRoot(root)) {
			return null;
		}
		// 1. split
		List<CSG_Polygon> splitPolygons = new List<CSG_Polygon>();
		List<CSG_Polygon> remainingParts = new List<CSG_Polygon>();
		foreach (CSG_Polygon p in root.PolygonList) {
			if (p.atlasIndex == atlasIndex) {
				splitPolygons.Add(p);
			} else {
				remainingParts.Add(p);
			}
		}
		List<Vector3> faceVector3List = new List<Vector3>();
		List<int> faceIndexList = new List<int>();
		List<Vector2> faceUVList = new List<Vector2>();
		List<Vector3> edgeVector3List = new List<Vector3>();
		List<int> edgeIndexList = new List<int>();
		List<int> vertexColorCodeList = new List<int>();
		List<PEPart> partList = new List<PEPart>();
		string suffix;
		PEPart remainingPart, splitPart;
		bool hasAtlasPart;

		// 2. create non-atlas part
		suffix = "_nonAtlas";
		// The remaining polygons get no UV list, since null is passed to
		// CreatePartWithGeometryLists below.
		PolygonListToFaceList(remainingParts, faceVector3List, faceIndexList, vertexColorCodeList, faceUVList);
		// Edges come from the whole root, atlas polygons included, so every outline lands on the
		// non-atlas part.
		CSGNodeToEdgeList(root, edgeVector3List, edgeIndexList, forceIncludeSplitEdges);
		// forceCreate is true, so this part exists even when every polygon went to the atlas side.
		remainingPart = CreatePartWithGeometryLists(namePrefix, suffix, faceVector3List, faceIndexList, vertexColorCodeList,
													null, edgeVector3List, edgeIndexList, true);
		remainingPart.Model.ModelType = PEModel.ModelTypeT.Primitive;
		partList.Add(remainingPart);

		// 3. create atlas part
		suffix = "_atlas";
		// The lists are reused, so they are cleared first. The edge lists stay empty, which gives
		// the atlas part faces only.
		faceVector3List.Clear();
		faceIndexList.Clear();
		faceUVList.Clear();
		vertexColorCodeList.Clear();
		edgeVector3List.Clear();
		edgeIndexList.Clear();
		PolygonListToFaceList(splitPolygons, faceVector3List, faceIndexList, vertexColorCodeList, faceUVList);
		// forceCreate is false here, so splitPart is null when no polygon matched atlasIndex.
		splitPart = CreatePartWithGeometryLists(namePrefix, suffix, faceVector3List, faceIndexList, vertexColorCodeList,
													faceUVList, edgeVector3List, edgeIndexList, false);
		hasAtlasPart = false;
		if (splitPart != null) {
			splitPart.Model.ModelType = PEModel.ModelTypeT.Primitive;
			splitPart.Model.AncestorAtlas = atlas;
			splitPart.Model.HasTextureForRenderTexture = true;
			hasAtlasPart = true;
			partList.Add(splitPart);
		} else {
			// With no atlas part, the group must not reference the atlas either.
			atlas = null;
		}

		// 4. craete group
		suffix = "_" + PEModel.GetStrFromModelType(modelType);
		PEPart part = PEPart.CreateGroup(namePrefix + suffix, partList);
		part.Model.ModelType = modelType;
		part.Model.HasTextureForRenderTexture = hasAtlasPart;
		part.Model.Atlas = atlas;
		return part;
	}

	public static PEPart CreatePartFromNode(CSGRoot root, int atlasIndex,
			PETextureAtlas atlas, PEModel.ModelTypeT modelType, string namePrefix,
			bool forceCreate = false, bool forceIncludeSplitEdges = false) {
		// The atlas split only happens when a non-negative atlas index is given and the root mixes
		// atlas and non-atlas polygons. Every other case builds one flat part.
		if (atlasIndex >= 0 && IsValidRoot(root) && root.IsAtlasAndNonAtlasMixed()) {
			return CreatePartFromNodeWithAtlas(root, atlasIndex, atlas, modelType, namePrefix, forceIncludeSplitEdges);
		}
		if (! forceCreate && ! IsValidRoot(root)) {
			return null;
		}
		List<Vector3> faceVector3List = new List<Vector3>();
		List<int> faceIndexList = new List<int>();
		List<Vector2> faceUVList = new List<Vector2>();
		List<Vector3> edgeVector3List = new List<Vector3>();
		List<int> edgeIndexList = new List<int>();
		List<int> vertexColorCodeList = new List<int>();
		// When forceCreate is set and the root is invalid, the lists stay empty and an empty part
		// is built.
		if (IsValidRoot(root)) {
			CSGNodeToFaceList(root, faceVector3List, faceIndexList, vertexColorCodeList, faceUVList);
			CSGNodeToEdgeList(root, edgeVector3List, edgeIndexList, forceIncludeSplitEdges);
		}
		if (! forceCreate) {
			if (faceVector3List.Count == 0 || faceIndexList.Count == 0) {
				return null;
			}
		}
		// A null UV list tells later steps there is no texture mapping. The atlas is then left
		// unassigned.
		if (faceUVList.Count == 0) {
			faceUVList = null;
		}
		string suffix = "_" + PEModel.GetStrFromModelType(modelType);
		PEPart ret = CreatePartWithGeometryLists(namePrefix, suffix, faceVector3List, faceIndexList, vertexColorCodeList,
													faceUVList, edgeVector3List, edgeIndexList, forceCreate);
		ret.Model.ModelType = modelType;
		if (faceUVList != null) {
			ret.Model.Atlas = atlas;
		}
		return ret;
	}
	protected static void CSGNodeToFaceList(CSGRoot csgRoot,
			List<Vector3> faceVector3List,
			List<int> faceIndexList,
			List<int> vertexColorCodeList,
			List<Vector2> faceUVList) {
		PolygonListToFaceList(csgRoot.PolygonList, faceVector3List, faceIndexList, vertexColorCodeList, faceUVList);
	}

	/// <summary>
	/// Fan-triangulates each polygon around its first vertex. Positions are not shared between
	/// triangles, so each index refers to a fresh position, and the colour and UV lists stay
	/// parallel to the positions. Example: a quad (v0..v3) yields positions v0,v1,v2,v2,v3 and
	/// indices 0,1,2,0,3,4.
	/// </summary>
	protected static void PolygonListToFaceList(List<Parabox.CSG.CSG_Polygon> polygonList,
			List<Vector3> faceVector3List,
			List<int> faceIndexList,
			List<int> vertexColorCodeList,
			List<Vector2> faceUVList) {
		int vertexCount = 0;
		bool hasUV = false;
		foreach (Parabox.CSG.CSG_Polygon poly in polygonList) {
			int n = poly.vertices.Count;
			// Degenerate polygons with fewer than three vertices are skipped entirely.
			if (n < 3) continue;
			if (poly.atlasIndex >= 0) hasUV = true;
			Vector3 v0 = poly.vertices[0].Pos;
			faceVector3List.Add(v0);
			faceUVList.Add(poly.vertices[0].uv);
			vertexColorCodeList.Add(poly.colorCode);
			int index0 = vertexCount++;
			for (int j = 2; j < n; j++) {
				faceIndexList.Add(index0);
				Parabox.CSG.CSG_Vertex v1 = poly.vertices[j - 1];
				Parabox.CSG.CSG_Vertex v2 = poly.vertices[j];
				faceVector3List.Add(v1.Pos);
				faceUVList.Add(v1.uv);
				faceIndexList.Add(vertexCount++);
				vertexColorCodeList.Add(poly.colorCode);
				faceVector3List.Add(v2.Pos);
				faceUVList.Add(v2.uv);
				faceIndexList.Add(vertexCount++);
				vertexColorCodeList.Add(poly.colorCode);
			}
		}
		// UVs are kept only if at least one polygon carries a non-negative atlas index. Clear
		// empties the whole list, including any entries the caller added earlier.
		if (! hasUV) {
			faceUVList.Clear();
		}
	}

	/// <summary>
	/// Walks each polygon's edges as a closed loop, starting with the edge from the last vertex to
	/// the first. Only edges whose start vertex is flagged as the start of a split edge are passed
	/// to the generator.
	/// </summary>
	protected static void CSGNodeToEdgeList(CSGRoot csgRoot,
			List<Vector3> edgeVector3List,
			List<int> edgeIndexList,
			bool forceIncludeSplitEdges) {
		OutlineGenerator og = new OutlineGenerator(CSGRoot.EpsEdge);
		foreach(CSG_Polygon p in csgRoot.PolygonList) {
			Parabox.CSG.CSG_Vertex v0 = p.vertices[p.vertices.Count - 1];
			Vector3 normal = p.plane.Norm;
			foreach (Parabox.CSG.CSG_Vertex v1 in p.vertices) {
				if (v0.isStartOfSplitEdge) {
					// Forced mode passes a zero vector instead of the polygon normal for the edge.
					if (forceIncludeSplitEdges) {
						og.AddEdge(v0.Pos, v1.Pos, Vector3.zero, null);
					} else {
						og.AddEdge(v0.Pos, v1.Pos, normal, null);
					}
				}
				v0 = v1;
			}
		}
		og.GenerateOutlinesWithRemovingDuplication(edgeVector3List, edgeIndexList);
	}

	protected static PEPart CreatePartWithGeometryLists(string fileName, string suffix,
													List<Vector3> faceVector3List,
													List<int> faceIndexList,
													List<int> vertexColorCodeList,
													List<Vector2> faceUVList,
													List<Vector3> edgeVector3List,
													List<int> edgeIndexList,
													bool forceCreate = false) {
		// Without forceCreate, empty geometry yields null instead of a part.
		if (! forceCreate) {
			if (faceVector3List.Count == 0 || faceIndexList.Count == 0) {
				return null;
			}
		}
		PEPart part = new PEPart();
		part.Instantiate();
		// The file name is built from the given prefix and suffix by the editor instance.
		part.FileName = BLPartEditor.Instance.NewCustomFileName(fileName, suffix);
		PEModel model = new PEModel();
		model.FileName = part.FileName;
		PEModelFromList.AssignFacesAndEdges(model,
												faceVector3List, faceIndexList, vertexColorCodeList,
												edgeVector3List, edgeIndexList,
												faceUVList);
		model.CreateMeshes();
		// The model is added to the editor's loaded file before it is attached to the part.
		BLPartEditor.Instance.LoadedPEFile.AddModel(model);
		part.Model = model;
		return part;
	}

	///////////////////////////////////////////////////////////////////////////
	protected static PEPart FinalizePart(PEPart basePart,
												List<Vector3> faceVector3List,
												List<int> faceIndexList,
												List<int> vertexColorCodeList,
												List<Vector3> edgeVector3List,
												List<int> edgeIndexList) {
		if (faceVector3List.Count == 0 || faceIndexList.Count == 0) {
			return null;
		}
		PEPart part = CreatePartWithGeometryLists(basePart.FileName, "_bm", faceVector3List, faceIndexList, vertexColorCodeList, null,
													edgeVector3List, edgeIndexList);
		// The new part's transform is set to the inverse of the base part's ancestor matrix.
		part.TransformMatrix = basePart.AncestorMatrix.inverse;
		return part;
	}
	///////////////////////////////////////////////////////////////////////////
	protected static bool IsValidRoot(CSGRoot root) {
		// A null root and a root whose IsValid is false are treated the same.
		if (root == null || ! root.IsValid)
			return false;
		return true;
	}

	///////////////////////////////////////////////////////////////////////////
	protected static PEPart CreatePartWithNodeAndSrcPart(CSGRoot root, PEPart srcPart, int atlasIndex, PETextureAtlas atlas,
			string postfix, Bounds connExcludingeBounds, bool forceCreate = false, bool forceIncludeSplitEdges = false,
			HashSet<PEPart> connExcludingChildSet = null) {
		// Builds geometry from the root, then copies meta info, connectivity children and
		// attaching points from srcPart.
		PEPart newPart = CreatePartFromNode(root, atlasIndex, atlas, srcPart.Model.ModelType, srcPart.FileName + postfix,
				forceCreate, forceIncludeSplitEdges);
		newPart.OriginalModelSize = newPart.Model.Size;

		srcPart.Model.CopyMetaInfoToOther(newPart.Model);
		newPart.Model.SourceType = PEModel.SourceTypeT.Custom;

		// Connectivity is cloned while newPart still has its original transform, because
		// CopyConnectivity inverts dstPart.TransformMatrix as it is at this point.
		CopyConnectivity(srcPart, newPart, connExcludingeBounds, connExcludingChildSet);
		newPart.TransformMatrix = (srcPart.AncestorMatrix.inverse) * newPart.TransformMatrix;
		// This must run after the transform update above, since the attaching offsets are
		// re-expressed through newPart's global transform.
		CopyAttachingPoint(srcPart, newPart);
		return newPart;
	}

	/// <summary>
	/// Maps each attaching point of srcPart into newPart's local space, relative to newPart's model
	/// center. Key 0 (the root offset) is always processed, even when the source lists no keys.
	/// </summary>
	protected static void CopyAttachingPoint(PEPart srcPart, PEPart newPart) {
		List<int> keyList = new List<int>();
		var aa = srcPart.Model.AttachingTargetKeys;
		if (aa != null)
			keyList.AddRange(aa);
		// forcibly add root offset
		if (! keyList.Contains(0))
			keyList.Add(0);

		foreach (int key in keyList) {
			Vector3 offset;
			srcPart.Model.TryGetAttachingOffset(key, out offset);
			Vector3 v = srcPart.Model.Center + offset;
			// The point goes from source local to world space, then into the new part's local
			// space.
			v = srcPart.GlobalTransformMatrix.MultiplyPoint3x4(v);
			v = newPart.GlobalTransformMatrix.inverse.MultiplyPoint3x4(v);
			offset = v - newPart.Model.Center;
			newPart.Model.SetAttachingPoint(key, offset);
		}
	}

	/// <summary>
	/// Depth-first removal of connectivity parts lying inside bounds within a 0.1 tolerance. A
	/// removed part's children are not visited, and the walk does not descend into primitives. Each
	/// removed part needs a non-null ParentPart.
	/// </summary>
	protected static void RemoveConnectivitiesInBounds(PEPart srcPart, Bounds bounds) {
		Stack<PEPart> stack = new Stack<PEPart>();
		stack.Push(srcPart);
		while (stack.Count > 0) {
			PEPart part = stack.Pop();
			if (part.Model.IsConnectivity || part.Model.IsConnectivityContainerForRepeat) {
				if (part.IsContainedInBounds(bounds, 0.1f)) {
					part.ParentPart.Model.RemoveChild(part);
					continue;
				}
			}
			if (part.Model.ModelType != PEModel.ModelTypeT.Primitive) {
				foreach (PEPart child in part.Model.ChildList) {
					stack.Push(child);
				}
			}
		}
	}

	/// <summary>
	/// Collects connectivity parts under srcPart and attaches copies of them as children of
	/// dstPart.
	/// </summary>
	protected static void CopyConnectivity(PEPart srcPart, PEPart dstPart, Bounds excludingBounds,
			HashSet<PEPart> connExcludingChildSet = null) {
		// connList will list parts that are same or belows but not all members exist under single parent
		List<PEPart> connList = new List<PEPart>();
		{	// search connectivity
			Stack<PEPart> stack = new Stack<PEPart>();
			stack.Push(srcPart);
			while (stack.Count > 0) {
				PEPart part = stack.Pop();
				if (part.Model.IsConnectivity || part.Model.IsConnectivityContainerForRepeat) {
					// A bounds with zero x size disables exclusion. Connectivity parts inside the
					// bounds are not copied, but their children are still searched below.
					if (excludingBounds.size.x == 0 || ! part.IsContainedInBounds(excludingBounds, 0.1f)) {
						connList.Add(part);
						continue;
					}
				}
				if (part.Model.ModelType != PEModel.ModelTypeT.Primitive) {
					foreach (PEPart child in part.Model.ChildList) {
						// Children in connExcludingChildSet are skipped along with their whole
						// subtrees.
						if (connExcludingChildSet == null || ! connExcludingChildSet.Contains(child)) {
							stack.Push(child);
						}
					}
				}
			}
		}
		{	// clone connectivity parts
			Matrix4x4 invTransformMatrix = dstPart.TransformMatrix.inverse;
			foreach (PEPart part in connList) {
				PEPart child = part.Copy(null);
				// Multiplying by the inverse of dstPart's current local transform removes that
				// transform from the child's placement.
				child.TransformMatrix = invTransformMatrix * part.GlobalTransformMatrix;
				dstPart.Model.AddChild(child);
				child.ParentPart = dstPart;
			}
		}
	}

	// expermental
	protected static CSGRoot RemoveConnectedPolygons(CSGRoot a, BootstrapFunc func) {
		List<Parabox.CSG.CSG_Polygon> polyList = a.PolygonList;
		float eps = 0.01f;
		var keyList1 = new NearHashSet<NearableVertex>(eps);
		var keyList2 = new NearHashSet<NearableVertex>(eps);
		var ret = new LinkedList<CSG_Polygon>();
		foreach (CSG_Polygon poly in polyList) {
			ret.AddLast(poly);
			foreach (CSG_Vertex v in poly.vertices) {
				if (func(v.Pos)) {
					keyList1.Add(new NearableVertex(v));
				}
			}
		}
		// The loop ends once a round removes no polygon, because the next frontier is then empty.
		while (keyList1.Count > 0) {
			LinkedListNode<CSG_Polygon> prevNode = null;
			LinkedListNode<CSG_Polygon> node = ret.First;
			while (node != null) {
				CSG_Polygon p = node.Value;
				bool isConnected = false;
				foreach (CSG_Vertex v in p.vertices) {
					NearableVertex key = new NearableVertex(v);
					NearableVertex old;
					if (keyList1.TryGetValue(key, out old)) {
						isConnected = true;
						break;
					}
				}
				if (isConnected) {
					foreach (CSG_Vertex v in p.vertices) {
						NearableVertex key = new NearableVertex(v);
						NearableVertex old;
						if (! keyList1.TryGetValue(key, out old)) {
							keyList2.Add(key);
						}
					}
					ret.Remove(node);
					// Stepping back to the previous node lets the scan continue after the removed
					// one. If the first node was removed, the scan restarts from First.
					node = prevNode;
				}
				if (node != null) {
					prevNode = node;
					node = prevNode.Next;
				} else {
					prevNode = null;
					node = ret.First;
				}
			}
			var tmp = keyList1;
			keyList1 = keyList2;
			keyList2 = tmp;
			// After the swap this clears the old frontier, so only newly reached vertices drive
			// the next round.
			keyList2.Clear();
		}
		if (ret.Count == 0) {
			return null;
		}
		return new CSGRoot(new List<CSG_Polygon>(ret), false);
	}


	protected static CSGRoot RemoveTopPolygons(CSGRoot a, float topY) {
		float th = 0.01f;
		// Seeds every vertex whose y is less than topY + 0.01.
		return RemoveConnectedPolygons(a, (Vector3 v) => {return v.y - topY < th; });
	}

	protected static bool NeedToMakeNodeForAtlas(PEPart part) {
		if (part.Model.HasTextureForRenderTexture) {
			if (part.Model.HasPrimitiveChild || part.Model.Atlas != null || part.Model.AncestorAtlas != null) {
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// For each source part that roughly intersects any of the bounds (or every part when boundList
	/// is null), this makes a clone and detaches its body and non-body sub-parts. It records which
	/// clones came from which source, and indexes atlases in first-seen order.
	/// </summary>
	protected static void CollectSrcParts(List<PEPart> srcPartList, List<Bounds> boundList,
			List<PEPart> cloneBodyList, List<PEPart> cloneNonBodyList, Dictionary<PEPart, List<PEPart>> srcToCloneList,
			Dictionary<PETextureAtlas, int> atlasToIndex, bool collectConnUnderBodyAndPart) {
		List<PEPart> cloneBodyListTmp = new List<PEPart>();
		List<PEPart> cloneNonBodyListTmp = new List<PEPart>();
		foreach (PEPart src in srcPartList) {
			// 1.check bounds
			bool isConstract = true;
			if (boundList != null) {
				isConstract = false;
				foreach (Bounds b in boundList) {
					if (src.RoughIntersect(b.min, b.max)) {
						isConstract = true;
						break;
					}
				}
			}
			if (isConstract) {
				// 2.convert UV mapped part
				PETextureAtlas atlas = null;
				PEPart src2 = PETextureAtlas.CreateUVMappedPart(src);
				if (src2 == null) {
					// A plain copy is used when no UV-mapped version can be created, and that
					// clone gets no atlas.
					src2 = src.Copy(null);
				} else {
					atlas = src2.Model.Atlas;
					int index = atlasToIndex.Count;
					// Dictionary.Add throws if the same atlas object is registered twice.
					atlasToIndex.Add(atlas, index);
				}
				// 3.collect and remove items under body and non-body
				CollectAndRemoveSubParts(src2, cloneBodyListTmp, cloneNonBodyListTmp, collectConnUnderBodyAndPart);

				List<PEPart> tmpClonePartList = new List<PEPart>();
				if (src2.Model.HasFaceMeshIncludingDescendent) {
					// A clone that is itself selectable in a group was already added by
					// CollectAndRemoveSubParts, so this check avoids adding it twice.
					if (! src2.Model.IsSelectableInGroup) {
						cloneBodyListTmp.Add(src2);
					}
				} else {
					// Clones without face meshes are tracked for this source only and are kept out
					// of the body and non-body lists.
					tmpClonePartList.Add(src2);
				}
				if (cloneBodyListTmp.Count > 0) {
					cloneBodyList.AddRange(cloneBodyListTmp);
					tmpClonePartList.AddRange(cloneBodyListTmp);
				}
				if (cloneNonBodyListTmp.Count > 0) {
					cloneNonBodyList.AddRange(cloneNonBodyListTmp);
					tmpClonePartList.AddRange(cloneNonBodyListTmp);
				}
				foreach (PEPart part in tmpClonePartList) {
					if (part.Model.HasUVMapIncludingDescendent) {
						// Only clones with UV maps somewhere in their hierarchy keep the source's
						// atlas.
						part.Model.Atlas = atlas;
					} else {
						part.Model.Atlas = null;
					}
				}
				// Throws if the same source appears twice in srcPartList.
				srcToCloneList.Add(src, tmpClonePartList);

				cloneBodyListTmp.Clear();
				cloneNonBodyListTmp.Clear();
			}
		}
	}
	/// <summary>
	/// Detaches every connectivity part in the subtree and stops at the first connectivity part on
	/// each branch. Its global transform is baked into TransformMatrix so that detaching keeps its
	/// world placement.
	/// </summary>
	private static void CollectConn(PEPart clone, List<PEPart> connList) {
		if (clone.Model.IsConnectivity) {
			connList.Add(clone);
			if (clone.ParentPart != null) {
				clone.TransformMatrix = clone.GlobalTransformMatrix;
				clone.ParentPart.Model.RemoveChild(clone);
				clone.ParentPart = null;
				clone.ParentTransformChanged();
			}
			return;
		}
		// The loop runs over a copy of the child list, because detaching alters ChildList.
		foreach (PEPart p in new List<PEPart>(clone.Model.ChildList)) {
			CollectConn(p, connList);
		}
	}
	private static void CollectAndRemoveSubParts(PEPart clone,
			List<PEPart> bodyList, List<PEPart> nonBodyList, bool collectConnUnderBodyAndPart) {
		// Stops descending at parts that are selectable in a group. With
		// collectConnUnderBodyAndPart set, it also stops at connectivity parts, which are then
		// routed by IsBody.
		if (clone.Model.IsSelectableInGroup || (collectConnUnderBodyAndPart && clone.Model.IsConnectivity)) {
			if (clone.Model.IsBody) {
				bodyList.Add(clone);
				if (collectConnUnderBodyAndPart) {
					// Connectivity parts under a body are pulled out into the non-body list as
					// separate parts.
					CollectConn(clone, nonBodyList);
				}
			} else {
				nonBodyList.Add(clone);
			}
			if (clone.ParentPart != null) {
				clone.TransformMatrix = clone.GlobalTransformMatrix;
				clone.ParentPart.Model.RemoveChild(clone);
				clone.ParentPart = null;
				clone.ParentTransformChanged();
			}
			return;
		}
		foreach (PEPart child in new List<PEPart>(clone.Model.ChildList)) {
			// Tool children are skipped unless connectivity collection is enabled.
			if (! child.Model.IsTool || collectConnUnderBodyAndPart)
				CollectAndRemoveSubParts(child, bodyList, nonBodyList, collectConnUnderBodyAndPart);
		}
	}

	/// <summary>
	/// A source counts as changed if any of its clones maps to a different part in cloneToNew.
	/// Changed sources are scheduled for removal, and their surviving face-bearing results are
	/// added as one part or as a "_pu" group.
	/// </summary>
	protected static void CreateResultPartList(List<PEPart> srcPartList,
			Dictionary<PEPart, List<PEPart>> srcToCloneList,
			Dictionary<PEPart, PEPart> cloneToNew,
			string accName,
			out List<PEPart> partToRemoveList, out List<PEPart> partToAddList) {
		partToRemoveList = new List<PEPart>();
		partToAddList = new List<PEPart>();
		List<PEPart> groupBuffer = new List<PEPart>();
		PEPart newPart = null;
		foreach (PEPart src in srcPartList) {
			List<PEPart> cloneList;
			if (srcToCloneList.TryGetValue(src, out cloneList)) {
				bool isChanged = false;
				foreach (PEPart clone in cloneList) {
					if (cloneToNew.TryGetValue(clone, out newPart)) {
						// touched
						if (clone != newPart) {
							isChanged = true;
						}
					} else {
						// untouched
						newPart = clone;
					}
					// A null mapping marks a clone that produced nothing, so it is left out of the
					// result.
					if (newPart != null && newPart.Model.HasFaceMeshIncludingDescendent) {
						groupBuffer.Add(newPart);
					}
				}
				if (isChanged) {
					partToRemoveList.Add(src);
					if (groupBuffer.Count > 0) {
						PETextureAtlas atlas = null;
						foreach (PEPart part in groupBuffer) {
							if (part.Model.Atlas != null) {
								// The first non-null atlas among the results becomes the atlas of
								// the whole result.
								atlas = part.Model.Atlas;
								break;
							}
						}
						if (groupBuffer.Count > 1) {
							newPart = PEPart.CreateGroup(src.FileName + "_pu", groupBuffer);
						} else {
							newPart = groupBuffer[0];
						}
						ReorganizeAtlas(newPart, atlas);
						newPart.Model.Description = src.Model.PureDescription;
						if (src.Model.DescHelper != null) {
							newPart.Model.DescHelper = src.Model.DescHelper.Copy();
							// An empty accName marks the base as modified. Otherwise the name is
							// recorded as an accessory.
							if (string.IsNullOrEmpty(accName)) {
								newPart.Model.DescHelper.SetBaseModified();
							} else {
								newPart.Model.DescHelper.AddAccessory(accName);
							}
						}
						partToAddList.Add(newPart);
					}
				}
				// The buffer is cleared for each source, including unchanged ones, so results
				// never leak into the next source.
				groupBuffer.Clear();
			}
		}
	}

	/// <summary>
	/// Clip mode returns the clip result or null. Subtract mode returns the remainder clipped to
	/// boundingBox, with the clipped overlap in intersection. If the punch does not overlap inside
	/// the box, src is returned unchanged and intersection is null.
	/// </summary>
	protected static CSGRoot PunchPrimitivePart(CSGRoot src, CSGRoot punch,
			CSGRoot boundingBox, bool isClip, out CSGRoot intersection) {
		intersection = null;
		if (isClip) {
			CSGRoot r = CSGRoot.Clip(src, punch, true, false, false);
			if (IsValidRoot(r))
				return r;
			return null;
		} else {
			CSGRoot r = CSGRoot.SubtractWithIntersection(src, punch, out intersection);
			if (r == null) {
				return null;
			}
			if (! IsValidRoot(intersection)) {
				intersection = null;
				// No overlap means the punch misses, so the original is kept.
				return src;
			}
			intersection = CSGRoot.Clip(intersection, boundingBox, true, true);
			if (! IsValidRoot(intersection)) {
				intersection = null;
				return src;
			}
			if (IsValidRoot(r)) {
				r = CSGRoot.Clip(r, boundingBox, true, false);
				if (IsValidRoot(r)) {
					return r;
				}
			}
		}
		// This is reached when the remainder is empty or becomes empty after clipping.
		return null;
	}

	/// <summary>
	/// Clears atlas settings throughout the hierarchy, then places the atlas on the lowest part
	/// that covers every uv2-bearing mesh.
	/// </summary>
	protected static void ReorganizeAtlas(PEPart part, PETextureAtlas atlas) {
		PEPart topCommonPart;
		SetAncestorAtlasAndGetTopCommonAtlasPart(part, atlas, out topCommonPart);
		if (topCommonPart != null) {
			topCommonPart.Model.Atlas = atlas;
		}
	}

	/// <summary>
	/// Recursively clears Atlas and AncestorAtlas, and sets AncestorAtlas on each part whose face
	/// mesh has one uv2 per vertex. topCommonPart is the lowest part above all such parts. Example:
	/// a group with one uv2 child returns that child, and with two uv2 children it returns the
	/// group itself.
	/// </summary>
	private static void SetAncestorAtlasAndGetTopCommonAtlasPart(PEPart part, PETextureAtlas atlas, out PEPart topCommonPart) {
		topCommonPart = null;
		part.Model.Atlas = null;
		part.Model.AncestorAtlas = null;
		if (part.Model.MeshFace != null) {
			Vector2[] uv2 = part.Model.MeshFace.uv2;
			if (uv2 != null && uv2.Length == part.Model.MeshFace.vertexCount) {
				topCommonPart = part;
				part.Model.AncestorAtlas = atlas;
			}
		}
		PEPart commonPart = null;
		foreach (PEPart child in part.Model.ChildList) {
			SetAncestorAtlasAndGetTopCommonAtlasPart(child, atlas, out commonPart);
			if (commonPart != null) {
				if (topCommonPart == null) {
					topCommonPart = commonPart;
				} else {
					// A second hit among the children, or a hit below a part that has uv2 itself,
					// moves the common part up to this part.
					topCommonPart = part;
				}
			}
		}
	}
}
