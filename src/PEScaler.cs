/*
 * Resizes a part and its model hierarchy so that a "shell" region stretches while geometry outside
 * it keeps its thickness. PEScale finds the inner shell bounds through HasShellDescendent and
 * marks the models that lie on a path to a repeating or shell descendant. It then routes each
 * child to one of four treatments: mesh deformation, a repeat update, a nested shell resize, or a
 * plain transform scale. Each child is then moved so its new minimum corner lands where the shell
 * mapping put it. ScaleEndPoint separately drags the vertices lying on one face of a part along a
 * global plane normal.
 */
using UnityEngine;
using System.Collections.Generic;

public class PEScaler {
	/// <summary>
	/// Distance tolerance for vertices on the end-point plane, the smallest extent used in place of
	/// a zero shell scale, and the tolerance for right-angle transforms.
	/// </summary>
	private const float MinSize = 0.001f;

	/// <summary>
	/// peScale is a ratio of OriginalModelSize, not of the current size. A part with neither a
	/// repeating nor a shell descendant only gets its transform scale replaced. Otherwise geometry
	/// is deformed through the inner shell, and every matrix is expressed relative to this part's
	/// model space, starting from identity.
	/// </summary>
	public static void PEScale(PEPart part, Vector3 peScale) {
		// Both detection passes fill this dictionary, keyed by model. Later, PEScaleForModel uses
		// key membership to decide which children are recursed into rather than resized whole.
		Dictionary<PEModel, bool> modelToNormalDic = new Dictionary<PEModel, bool>();
		bool hasRepeatDescendent = HasRepeatDescendent(modelToNormalDic, part);
		Bounds innerShellBounds;
		// The part is passed by its model, so innerShellBounds is in this model's own space.
		bool hasShellDescendent = HasShellDescendent(modelToNormalDic, part.Model, out innerShellBounds);
		if(!hasRepeatDescendent && !hasShellDescendent) {
			NormalScale(part, peScale);
			return;
		}
		// With no shell anywhere, the whole model's extent acts as the shell, so the entire model
		// stretches uniformly apart from the threshold band near its faces.
		if(!hasShellDescendent) {
			innerShellBounds.SetMinMax(part.Model.MinPoint, part.Model.MaxPoint);
		}
		// The same 0.1 serves as the band width for treating a vertex as being on a shell face,
		// and as the rounding step for repeat sizes.
		float threshold = 0.1f;
		Vector3 newSize = part.Model.Size;
		// Despite its name, oldSize becomes the target size. For example, an original size of
		// (2,4,1) with a peScale of (1.5,1,2) gives a target of (3,4,2).
		Vector3 oldSize = part.OriginalModelSize;
		oldSize.x *= peScale.x;
		oldSize.y *= peScale.y;
		oldSize.z *= peScale.z;

		if(part.IsRepeating) {
			part.Model.RepeatInfo.PERepeat(part, oldSize);
		} else if(part.Model.HasShell) {
			PEScaleForShellPart(part, oldSize, threshold);
		} else {
			// The current size is passed first and the target size second. The growth is therefore
			// absorbed entirely by the shell.
			Vector3 innerShellScale = GetInnerShellScale(newSize, oldSize, innerShellBounds);
			if(part.Model.ChildCount > 0) {
				// Children are repositioned inside PEScaleForModel. This part only records the
				// requested scale and is flagged as changed.
				PEScaleForModel(modelToNormalDic, part.Model, Matrix4x4.identity, innerShellBounds, innerShellScale, threshold);
				part.PEScale = peScale;
				part.ModifiedByModifier();
			} else {
				Vector3 dstMin;
				Vector3 dstMax;
				// A model without children is resized from its mapped extents. The resulting size
				// is turned back into a ratio of the original size, and any zero-size axis keeps a
				// ratio of 1.
				GetNewSizeAndNewMinOfChild(part.Model, part.IsRepeating, Matrix4x4.identity, innerShellBounds, innerShellScale, threshold, out dstMin, out dstMax);
				oldSize = dstMax - dstMin;
				Vector3 newPEScale = Vector3.one;
				for(int i = 0; i < 3; i ++) {
					if(part.OriginalModelSize[i] > 0.0f) {
						newPEScale[i] = oldSize[i] / part.OriginalModelSize[i];
					}
				}
				NormalScale(part, newPEScale);
			}
		}
	}

	/// <summary>
	/// Converts an absolute target size into the ratio form that PEScale expects. An axis whose
	/// original size is zero first divides by zero, then has its ratio overwritten with 1.
	/// </summary>
	public static void PEScaleWithSize(PEPart part, Vector3 newSize) {
		Vector3 newPEScale = newSize;
		for(int i = 0; i < 3; i ++) {
			newPEScale[i] /= part.OriginalModelSize[i];
			if(part.OriginalModelSize[i] == 0.0f) {
				newPEScale[i] = 1.0f;
			}
		}
		PEScale(part, newPEScale);
	}

	/// <summary>
	/// Builds a global plane through the model's max face (positive moveValue) or min face
	/// (otherwise) on the given local axis. The plane's normal is that axis carried through the
	/// part's global transform. The move vector is that normal times moveValue, so its sign decides
	/// the direction.
	/// </summary>
	public static void ScaleEndPoint(PEPart part, int axis, float moveValue) {
		Vector3 normal = Vector3.zero;
		normal[axis] = 1.0f;
		normal = part.GlobalTransformMatrix.MultiplyVector(normal);
		normal.Normalize();
		Vector3 point = Vector3.zero;

		if(moveValue > 0.0f) {
			point[axis] = part.Model.MaxPoint[axis];
		} else {
			point[axis] = part.Model.MinPoint[axis];
		}
		point = part.GlobalTransformMatrix.MultiplyPoint3x4(point);
		Plane globalPlane = new Plane(normal, point);
		// The normal is scaled only after the plane has been built, so the plane keeps a unit
		// normal.
		normal *= moveValue;

		ScaleEndPoint(part, globalPlane, normal);
	}

	/// <summary>
	/// newSize is in this part's unscaled model space. An axis whose original size is zero keeps a
	/// ratio of 1.
	/// </summary>
	private static void PEScaleForShellPart(PEPart part, Vector3 newSize, float threshold) {
		Vector3 newPEScale = Vector3.one;
		for(int i = 0; i < 3; i ++) {
			if(part.OriginalModelSize[i] > 0.0f) {
				newPEScale[i] = newSize[i] / part.OriginalModelSize[i];
			}
		}
		// Unity's Vector3 equality tolerates tiny differences. A nearly unchanged scale therefore
		// skips all mesh work.
		if(part.PEScale == newPEScale) {
			// same scale
			return;
		}

		// A part with its own shell always uses its own ShellMin/ShellMax, not bounds found among
		// its descendants.
		Bounds innerShellBounds = new Bounds();
		innerShellBounds.SetMinMax(part.Model.ShellMin, part.Model.ShellMax);
		Vector3 innerShellScale = GetInnerShellScale(part.Model.Size, newSize, innerShellBounds);

		PEScaleForChildOfShellModel(part.Model, Matrix4x4.identity, innerShellBounds, innerShellScale, threshold);

		part.PEScale = newPEScale;
		part.ModifiedByModifier();
	}

	/// <summary>
	/// Deforms this model's mesh vertex by vertex, then walks the children with the accumulated
	/// matrix. Connectivity children are never deformed; they are resized as a unit and shifted
	/// instead. Every other child is deformed recursively in the same shared shell space.
	/// </summary>
	private static void PEScaleForChildOfShellModel(PEModel model, Matrix4x4 ancestorMatrix, Bounds innerShell, Vector3 innerShellScale, float threshold) {
		PEScaleMeshForShellModel(model, ancestorMatrix, innerShell, innerShellScale, threshold);

		foreach(PEPart child in model.ChildList) {
			Matrix4x4 matrix = ancestorMatrix * child.TransformMatrix;
			if(child.Model.IsConnectivity) {
				Vector3 dstMin;
				Vector3 dstMax;
				GetNewSizeAndNewMinOfChild(child.Model, child.IsRepeating, matrix, innerShell, innerShellScale, threshold, out dstMin, out dstMax);

				// The size is measured without the child's current scale, so the resulting ratio
				// is relative to OriginalModelSize.
				matrix = ancestorMatrix * Matrix4x4.TRS(child.Position, child.Rotation, Vector3.one);
				Vector3 newSize = matrix.inverse.MultiplyVector(dstMax - dstMin);
				Vector3 newPEScale = Vector3.one;
				for(int i = 0; i < 3; i ++) {
					if(child.OriginalModelSize[i] > 0.0f) {
						newPEScale[i] = newSize[i] / child.OriginalModelSize[i];
					}
				}
				NormalScale(child, newPEScale);

				// The matrix is rebuilt after NormalScale changed the child's transform. The
				// child's min corner is then compared with the mapped dstMin, and the difference
				// is applied as a move in the parent's space.
				matrix = ancestorMatrix * child.TransformMatrix;
				Vector3 dstMinOfNewMatrix = matrix.MultiplyPoint3x4(child.Model.MinPoint);
				if(dstMinOfNewMatrix != dstMin) {
					child.Position += ancestorMatrix.inverse.MultiplyVector(dstMin - dstMinOfNewMatrix);
				}
			} else {
				PEScaleForChildOfShellModel(child.Model, matrix, innerShell, innerShellScale, threshold);
			}
			child.ModifiedByModifier();
		}
	}

	/// <summary>
	/// innerShellScale is a value copy, so replacing zero components here does not affect the
	/// caller.
	/// </summary>
	private static void PEScaleMeshForShellModel(PEModel model, Matrix4x4 ancestorMatrix, Bounds innerShell, Vector3 innerShellScale, float threshold) {
		if(!model.HasMesh) {
			return;
		}

		// Any axis with a zero shell scale is given a small MinSize-derived value, expressed in
		// this model's space, instead of zero.
		Vector3 minScale = ancestorMatrix.inverse.MultiplyVector(PEScaler.MinSize * Vector3.one);
		for(int i = 0; i < 3; i ++) {
			if(innerShellScale[i] == 0) {
				innerShellScale[i] = minScale[i];
			}
		}

		// This is called before any vertex array of the model is replaced.
		model.CreateIndependentMesh();
		if(model.MeshFace != null) {
			// Face and back face receive the same deformed array, and the temp face array keeps a
			// reference to it. When there is no colour mesh, the combined face mesh receives it as
			// well.
			Vector3[] transVertices = GetDstVertices(ancestorMatrix, model.MeshFace.vertices, innerShell, innerShellScale, threshold);

			model.MeshFace.vertices = transVertices;
			model.MeshFace.RecalculateBounds();
			model.MeshBackFace.vertices = transVertices;
			model.MeshBackFace.RecalculateBounds();
			model.m_tempFaceVertexArray = transVertices;

			if(model.MeshColor == null) {
				model.MeshCombinedFace.vertices = transVertices;
				model.MeshCombinedFace.RecalculateBounds();
			}
		}

		if(model.MeshColor != null) {
			Vector3[] transVertices = GetDstVertices(ancestorMatrix, model.MeshColor.vertices, innerShell, innerShellScale, threshold);

			model.MeshColor.vertices = transVertices;
			model.MeshColor.RecalculateBounds();
			model.MeshColorBack.vertices = transVertices;
			model.MeshColorBack.RecalculateBounds();
			model.m_tempColorVertexArray = transVertices;

			if(model.MeshFace == null) {
				model.MeshCombinedFace.vertices = transVertices;
				model.MeshCombinedFace.RecalculateBounds();
			}
		}

		// When both face and colour meshes exist, the combined mesh has its own vertices, so it is
		// deformed separately.
		if(model.MeshFace != null && model.MeshColor != null) {
			Vector3[] transVertices = GetDstVertices(ancestorMatrix, model.MeshCombinedFace.vertices, innerShell, innerShellScale, threshold);

			model.MeshCombinedFace.vertices = transVertices;
			model.MeshCombinedFace.RecalculateBounds();
		}

		if(model.MeshEdge != null) {
			Vector3[] transVertices = GetDstVertices(ancestorMatrix, model.MeshEdge.vertices, innerShell, innerShellScale, threshold);

			model.MeshEdge.vertices = transVertices;
			model.MeshEdge.RecalculateBounds();
			model.m_tempEdgeVertexArray = transVertices;
		}

		model.UpdateMeshMinMaxPoint();
	}

	/// <summary>
	/// The part outside the shell keeps its thickness (oldSize minus shell size), and the shell
	/// takes up all of the change. Example: current size 10, shell 6, target 14 gives (14 − 4) / 6
	/// ≈ 1.667. An axis with a zero-size shell keeps 1.
	/// </summary>
	private static Vector3 GetInnerShellScale(Vector3 oldSize, Vector3 newSize, Bounds innerShell) {
		Vector3 innerShellScale = Vector3.one;
		for(int i = 0; i < 3; i ++) {
			if(innerShell.size[i] > 0.0f) {
				innerShellScale[i] = (newSize[i] - (oldSize[i] - innerShell.size[i])) / innerShell.size[i];
			}
		}
		return innerShellScale;
	}

	/// <summary>
	/// Children whose models are dictionary keys (on a path to a repeat or shell), and that are
	/// neither repeating nor shells themselves, are recursed into without being moved. Their
	/// descendants get the positional corrections instead. Every other child is resized as a unit
	/// and then shifted.
	/// </summary>
	private static void PEScaleForModel(Dictionary<PEModel, bool> modelToNormalDic, PEModel model, Matrix4x4 ancestorMatrix, Bounds innerShell, Vector3 innerShellScale, float threshold) {
		if(model.HasMesh) {
			PEScaleMeshForNonShellModel(model, ancestorMatrix, innerShell, innerShellScale, threshold);
		}

		foreach(PEPart child in model.ChildList) {
			Matrix4x4 ancestorMatrixOfChild = ancestorMatrix * child.TransformMatrix;
			if(!child.IsRepeating && !child.Model.HasShell && modelToNormalDic.ContainsKey(child.Model)) {
				// no need to update min and size. It'll be updated in the scaling of its descendent
				PEScaleForModel(modelToNormalDic, child.Model, ancestorMatrixOfChild, innerShell, innerShellScale, threshold);
				child.ModifiedByModifier();
			} else {
				Vector3 dstMin;
				Vector3 dstMax;
				GetNewSizeAndNewMinOfChild(child.Model, child.IsRepeating, ancestorMatrixOfChild, innerShell, innerShellScale, threshold, out dstMin, out dstMax);
				Vector3 newSize;

				// A repeat size is rounded to a multiple of threshold, so 2.34 becomes round(23.4)
				// × 0.1 = 2.3 before PERepeat.
				if(child.IsRepeating) {
					newSize = ancestorMatrixOfChild.inverse.MultiplyVector(dstMax - dstMin);
					for(int i = 0; i < 3; i ++) {
						newSize[i] = Mathf.Round(newSize[i] / threshold) * threshold;
					}
					child.Model.RepeatInfo.PERepeat(child, newSize);
					ancestorMatrixOfChild = ancestorMatrix * child.TransformMatrix;
				} else if(child.Model.HasShell) {
					newSize = ancestorMatrixOfChild.inverse.MultiplyVector(dstMax - dstMin);
					PEScaleForShellPart(child, newSize, threshold);
				} else {
					// Position and rotation are used without scale, so the new size comes out in
					// unscaled model space for the ratio against OriginalModelSize.
					ancestorMatrixOfChild = ancestorMatrix * Matrix4x4.TRS(child.Position, child.Rotation, Vector3.one);
					newSize = ancestorMatrixOfChild.inverse.MultiplyVector(dstMax - dstMin);
					Vector3 newPEScale = Vector3.one;
					for(int i = 0; i < 3; i ++) {
						if(child.OriginalModelSize[i] > 0.0f) {
							newPEScale[i] = newSize[i] / child.OriginalModelSize[i];
						}
					}
					NormalScale(child, newPEScale);
					ancestorMatrixOfChild = ancestorMatrix * child.TransformMatrix;
				}

				// The matrix reflects the child's updated transform. Any gap between its new min
				// corner and the mapped dstMin is closed by moving the child in its parent's
				// space.
				Vector3 dstMinOfNewMatrix = ancestorMatrixOfChild.MultiplyPoint3x4(child.Model.MinPoint);
				if(dstMinOfNewMatrix != dstMin) {
					child.Position += ancestorMatrix.inverse.MultiplyVector(dstMin - dstMinOfNewMatrix);
				}
			}
		}
	}

	/// <summary>
	/// A non-shell mesh is not deformed vertex by vertex. Its whole extent is mapped through the
	/// shell, and then a single scale and translation in model space is applied to every vertex.
	/// </summary>
	private static void PEScaleMeshForNonShellModel(PEModel model, Matrix4x4 ancestorMatrix, Bounds innerShell, Vector3 innerShellScale, float threshold) {
		if(!model.HasMesh) {
			return;
		}
		Vector3 dstMin;
		Vector3 dstMax;
		GetNewSizeAndNewMinOfChild(model, false, ancestorMatrix, innerShell, innerShellScale, threshold, out dstMin, out dstMax);

		// rightTopBackInModel holds the new min corner, mapped back into this model's space.
		Matrix4x4 invMatrix = ancestorMatrix.inverse;
		Vector3 rightTopBackInModel = invMatrix.MultiplyPoint3x4(dstMin);
		Vector3 sizeOfModel = invMatrix.MultiplyPoint3x4(dstMax) - rightTopBackInModel;
		Vector3 newScale = Vector3.one;
		for(int i = 0; i < 3; i ++) {
			if(model.Size[i] > 0.0f) {
				newScale[i] = sizeOfModel[i] / model.Size[i];
			}
		}
		Matrix4x4 matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, newScale);

		// The translation is chosen so that MinPoint lands exactly on the new min corner after
		// scaling.
		matrix = Matrix4x4.TRS(rightTopBackInModel - matrix.MultiplyPoint3x4(model.MinPoint), Quaternion.identity, newScale);

		model.CreateIndependentMesh();
		if(model.MeshFace != null) {
			Vector3[] transVertices = Vector3Util.CreateTransformedArray(model.MeshFace.vertices, matrix, -1.0f);

			model.MeshFace.vertices = transVertices;
			model.MeshFace.RecalculateBounds();
			model.MeshBackFace.vertices = transVertices;
			model.MeshBackFace.RecalculateBounds();

			if(model.MeshColor == null) {
				model.MeshCombinedFace.vertices = transVertices;
				model.MeshCombinedFace.RecalculateBounds();
			}
			model.m_tempFaceVertexArray = transVertices;
		}

		if(model.MeshColor != null) {
			Vector3[] transVertices = Vector3Util.CreateTransformedArray(model.MeshColor.vertices, matrix, -1.0f);

			model.MeshColor.vertices = transVertices;
			model.MeshColor.RecalculateBounds();
			model.MeshColorBack.vertices = transVertices;
			model.MeshColorBack.RecalculateBounds();

			if(model.MeshFace == null) {
				model.MeshCombinedFace.vertices = transVertices;
				model.MeshCombinedFace.RecalculateBounds();
			}
			model.m_tempColorVertexArray = transVertices;
		}

		if(model.MeshFace != null && model.MeshColor != null) {
			Vector3[] transVertices = Vector3Util.CreateTransformedArray(model.MeshCombinedFace.vertices, matrix, -1.0f);

			model.MeshCombinedFace.vertices = transVertices;
			model.MeshCombinedFace.RecalculateBounds();
		}

		if(model.MeshEdge != null) {
			Vector3[] transVertices = Vector3Util.CreateTransformedArray(model.MeshEdge.vertices, matrix, -1.0f);

			model.MeshEdge.vertices = transVertices;
			model.MeshEdge.RecalculateBounds();
			model.m_tempEdgeVertexArray = transVertices;
		}

		model.UpdateMeshMinMaxPoint();
	}

	/// <summary>
	/// Maps the model's min and max corners, placed in shell space by ancestor, through
	/// GetDstVertex. Any shell-space axis whose local direction the model cannot be scaled along
	/// keeps its original extent. That extent stays anchored at one end, depending on which side of
	/// the shell centre the model's scale base point lies.
	/// </summary>
	private static void GetNewSizeAndNewMinOfChild(PEModel model, bool isRepeating, Matrix4x4 ancestor, Bounds innerShell, Vector3 innerShellScale, float threshold, out Vector3 newMin, out Vector3 newMax) {
		Vector3 srcMin = ancestor.MultiplyPoint3x4(model.MinPoint);
		Vector3 srcMax = ancestor.MultiplyPoint3x4(model.MaxPoint);
		Vector3 basePointOfScale = ancestor.MultiplyPoint3x4(model.BasePointForScale);

		newMin = GetDstVertex(srcMin, innerShell, innerShellScale, threshold);
		newMax = GetDstVertex(srcMax, innerShell, innerShellScale, threshold);

		Matrix4x4 ancestorInverse = ancestor.inverse;
		for(int i = 0; i < 3; i ++) {
			Vector3 axis = Vector3.zero;
			axis[i] = 1.0f;
			axis = ancestorInverse.MultiplyVector(axis);
			// The shell axis is carried into model space, so the scaling test is done in the
			// model's own directions.
			if(!model.CanBeScaledInDirection(axis, isRepeating)) {
				float pos = basePointOfScale[i];
				float srcSize = srcMax[i] - srcMin[i];
				// srcSize is negative when the ancestor matrix flips this axis, so the sign check
				// swaps which end is kept. A base point more than threshold past the centre on the
				// max side keeps the max end. Past the centre on the min side, it keeps the min
				// end.
				if(srcSize > 0.0f && pos > innerShell.center[i] + threshold || srcSize < 0.0f && pos < innerShell.center[i] - threshold) {
					newMin[i] = newMax[i] - srcSize;
				} else if(srcSize > 0.0f && pos < innerShell.center[i] - threshold || srcSize < 0.0f && pos > innerShell.center[i] + threshold) {
					newMax[i] = newMin[i] + srcSize;
				} else {
					newMin[i] = srcMin[i];
					newMax[i] = srcMax[i];
				}
			}
		}
	}

	/// <summary>
	/// Per axis, a coordinate within threshold of a shell face, or beyond it, moves rigidly with
	/// that face. Interior coordinates are scaled about the centre. Example with shell −3..3, scale
	/// 1.667 and threshold 0.1: 4 maps to 3×1.667 + 1 = 6, 2.95 maps to 5 − 0.05 = 4.95, and 1.5
	/// maps to 2.5.
	/// </summary>
	private static Vector3 GetDstVertex(Vector3 src, Bounds innerShell, Vector3 innerShellScale, float threshold) {

		Vector3 dst = Vector3.zero;
		for(int i = 0; i < 3; i ++) {
			if(innerShellScale[i] == 1.0f) {
				dst[i] = src[i];
			} else {
				float vertexOffset;
				float edgeOffset;
				if(src[i] > innerShell.max[i] - threshold) {
					vertexOffset = innerShell.size[i] / 2.0f;
					edgeOffset = src[i] - innerShell.max[i];
				} else if(src[i] < innerShell.min[i] + threshold) {
					vertexOffset = - innerShell.size[i] / 2.0f;
					edgeOffset = src[i] - innerShell.min[i];
				} else {
					vertexOffset = src[i] - innerShell.center[i];
					edgeOffset = 0.0f;
				}
				// edgeOffset keeps the vertex's original distance from the face it follows.
				dst[i] = innerShell.center[i] + vertexOffset * innerShellScale[i] + edgeOffset;
			}
		}
		return dst;
	}

	/// <summary>
	/// Vertices go into shell space through ancestorMatrix, are mapped there, and are brought back
	/// into model space with the inverse.
	/// </summary>
	private static Vector3[] GetDstVertices(Matrix4x4 ancestorMatrix, Vector3[] srcVertices, Bounds innerShell, Vector3 innerShellScale, float threshold) {
		int vertexCount = srcVertices.Length;
		Vector3[] dstVertices = new Vector3[vertexCount];

		Vector3[] transVertices = Vector3Util.CreateTransformedArray(srcVertices, ancestorMatrix, -1.0f);
		for(int i = 0; i < vertexCount; i ++) {
			dstVertices[i] = GetDstVertex(transVertices[i], innerShell, innerShellScale, threshold);
		}
		return Vector3Util.CreateTransformedArray(dstVertices, ancestorMatrix.inverse, -1.0f);
	}

	/// <summary>
	/// Replaces only the scale of the transform, keeping the part's current position and rotation.
	/// </summary>
	private static void NormalScale(PEPart part, Vector3 scale) {
		Vector3 pos = part.Position;
		Quaternion rot = part.Rotation;
		part.TransformMatrix = Matrix4x4.TRS(pos, rot, scale);
	}

	/// <summary>
	/// Returns whether this part or any descendant repeats, without looking inside repeating parts.
	/// Along the way it adds the models of the repeating part and all its ancestors to the
	/// dictionary.
	/// </summary>
	private static bool HasRepeatDescendent(Dictionary<PEModel, bool> modelToNormalDic, PEPart part) {
		if(part.IsRepeating) {
			if(!modelToNormalDic.ContainsKey(part.Model)) {
				modelToNormalDic.Add(part.Model, false);
			}
			return true;
		}

		bool hasRepeatDescendent = false;
		// The loop does not stop at the first hit, so every branch gets marked.
		foreach(PEPart child in part.Model.ChildList) {
			if(HasRepeatDescendent(modelToNormalDic, child)) {
				hasRepeatDescendent = true;
			}
		}

		if(hasRepeatDescendent && !modelToNormalDic.ContainsKey(part.Model)) {
			modelToNormalDic.Add(part.Model, false);
		}
		return hasRepeatDescendent;
	}

	/// <summary>
	/// Adds every ancestor model of a connectivity model to the dictionary, but not the
	/// connectivity model itself.
	/// </summary>
	private static bool HasConnectivityDescendent(Dictionary<PEModel, bool> modelToNormalDic, PEModel model) {
		if(model.IsConnectivity) {
			return true;
		}

		bool hasConnectivityDescendent = false;
		foreach(PEPart child in model.ChildList) {
			if(HasConnectivityDescendent(modelToNormalDic, child.Model)) {
				hasConnectivityDescendent = true;
			}
		}

		if(hasConnectivityDescendent && !modelToNormalDic.ContainsKey(model)) {
			modelToNormalDic.Add(model, false);
		}
		return hasConnectivityDescendent;
	}

	/// <summary>
	/// A model with its own shell returns its ShellMin/ShellMax. Otherwise the bounds come from
	/// qualifying child shells, each transformed into this model's space. A child is skipped if it
	/// repeats, has no shell below it, or is not at a right angle.
	/// </summary>
	private static bool HasShellDescendent(Dictionary<PEModel, bool> modelToNormalDic, PEModel model, out Bounds innerShellBounds) {
		Vector3 shellMin = model.ShellMin;
		Vector3 shellMax = model.ShellMax;
		innerShellBounds = new Bounds(0.5f * (shellMin + shellMax), shellMax - shellMin);
		if(model.HasShell) {
			if(!modelToNormalDic.ContainsKey(model)) {
				modelToNormalDic.Add(model, false);
			}
			return true;
		}
		bool hasShellDescendent = false;
		float maxVolume = 0.0f;
		foreach(PEPart child in model.ChildList) {
			Bounds childShellBounds;
			if(child.IsRepeating || !HasShellDescendent(modelToNormalDic, child.Model, out childShellBounds)) {
				// do not scale with shell, if it is a repeating or it doesn't have child whit shell.
				continue;
			}
			// do not include it if it is not a right angle transform
			if(!Matrix4x4Util.IsRightAngleTransform(child.TransformMatrix, PEScaler.MinSize)) {
				continue;
			}
			Bounds bounds;
			Matrix4x4Util.GetMinMaxOnMatrix(child.TransformMatrix, childShellBounds, out bounds);

			// Once some bounds have been picked, a later child whose bounds intersect the current
			// pick is skipped, whatever its volume.
			if(maxVolume > 0.0f && Vector3Util.IsBoundsIntersecting(shellMin, shellMax, bounds.min, bounds.max)) {
				// some child has bigger volume.
				continue;
			}

			Vector3 boundsSize = bounds.size;
			float volume = boundsSize.x * boundsSize.y * boundsSize.z;
			if(volume > maxVolume) {
				maxVolume = volume;
				shellMin = bounds.min;
				shellMax = bounds.max;
			}
			hasShellDescendent = true;
		}
		// If no child qualified, the model's own ShellMin/ShellMax are left unchanged.
		innerShellBounds.SetMinMax(shellMin, shellMax);

		if(hasShellDescendent && !modelToNormalDic.ContainsKey(model)) {
			modelToNormalDic.Add(model, false);
		}
		return hasShellDescendent;
	}

	/// <summary>
	/// A connectivity part is not deformed. It is translated as a whole, by the move vector
	/// converted into its parent's space, when its Center lies within MinSize + 4 of the plane on
	/// either side. Any other part has its mesh edited, and then each child is visited.
	/// </summary>
	private static bool ScaleEndPoint(PEPart part, Plane globalPlane, 
			Vector3 globalMoveVector) {
		if(part.Model.IsConnectivity) {
			if(Mathf.Abs(globalPlane.GetDistanceToPoint(part.Center)) < PEScaler.MinSize + 
					4.000f) {
				Matrix4x4 matrix = part.AncestorMatrix;
				matrix = matrix.inverse;
				Vector3 inParentMoveVector = matrix.
						MultiplyVector(globalMoveVector);
				part.Position += inParentMoveVector;
				return true;
			}
			return false;
		}

		bool isModified = false;
		isModified = ScaleEndPointWithOnlyMesh(part, globalPlane, 
				globalMoveVector);
		foreach(PEPart child in part.Model.ChildList) {
			// The recursive call is placed before the || so that every child is visited even after
			// a change has already been found.
			isModified = ScaleEndPoint(child, globalPlane, globalMoveVector) ||
					isModified;
		}
		if(isModified) {
			part.ModelModified();
		}
		return isModified;
	}

	/// <summary>
	/// Returns true if any mesh array had a vertex on the plane. Only arrays that changed are
	/// written back.
	/// </summary>
	private static bool ScaleEndPointWithOnlyMesh(PEPart part, Plane globalPlane, 
			Vector3 globalMoveVector) {
		Matrix4x4 matrix = part.GlobalTransformMatrix;
		matrix = matrix.inverse;
		// The move vector is converted into model space because it is added to raw mesh vertices.
		Vector3 inModelMoveVector = matrix.MultiplyVector(globalMoveVector);

		part.Model.CreateIndependentMesh();

		bool isModifed = false;
		if(part.Model.MeshFace != null) {
			Vector3[] dstVertices = ScaleEndPointWithVertices(
					part.Model.MeshFace.vertices,
					part.GlobalTransformMatrix, globalPlane, 
					inModelMoveVector);
			if(dstVertices != null) {
				part.Model.MeshFace.vertices = dstVertices;
				part.Model.MeshFace.RecalculateBounds();
				part.Model.MeshBackFace.vertices = dstVertices;
				part.Model.MeshBackFace.RecalculateBounds();

				if(part.Model.MeshColor == null) {
					part.Model.MeshCombinedFace.vertices = dstVertices;
					part.Model.MeshCombinedFace.RecalculateBounds();
				}
				part.Model.m_tempFaceVertexArray = dstVertices;
				isModifed = true;
			}
		}

		if(part.Model.MeshColor != null) {
			Vector3[] dstVertices = ScaleEndPointWithVertices(
					part.Model.MeshColor.vertices,
					part.GlobalTransformMatrix, globalPlane, 
					inModelMoveVector);
			if(dstVertices != null) {
				part.Model.MeshColor.vertices = dstVertices;
				part.Model.MeshColor.RecalculateBounds();
				part.Model.MeshColorBack.vertices = dstVertices;
				part.Model.MeshColorBack.RecalculateBounds();

				if(part.Model.MeshFace == null) {
					part.Model.MeshCombinedFace.vertices = dstVertices;
					part.Model.MeshCombinedFace.RecalculateBounds();
				}
				part.Model.m_tempColorVertexArray = dstVertices;
				isModifed = true;
			}
		}

		// The combined face mesh is updated only when face and colour meshes both exist and at
		// least one of them changed.
		if(part.Model.MeshFace != null && part.Model.MeshColor != null &&
				isModifed) {
			Vector3[] dstVertices = ScaleEndPointWithVertices(
					part.Model.MeshCombinedFace.vertices,
					part.GlobalTransformMatrix, globalPlane, 
					inModelMoveVector);
			part.Model.MeshCombinedFace.vertices = dstVertices;
			part.Model.MeshCombinedFace.RecalculateBounds();
		}

		if(part.Model.MeshEdge != null) {
			Vector3[] dstVertices = ScaleEndPointWithVertices(
					part.Model.MeshEdge.vertices,
					part.GlobalTransformMatrix, globalPlane,
					inModelMoveVector);
			if(dstVertices != null) {
				part.Model.MeshEdge.vertices = dstVertices;
				part.Model.MeshEdge.RecalculateBounds();
				part.Model.m_tempEdgeVertexArray = dstVertices;
				isModifed = true;
			}
		}
		return isModifed;
	}

	private static Vector3[] ScaleEndPointWithVertices(
			Vector3[] srcVertices, Matrix4x4 globalMatrix, Plane globalPlane,
			Vector3 inModelMoveVector) {
		Vector3[] dstVertices = new Vector3[srcVertices.Length];

		bool isModified = false;
		for(int i = 0; i < srcVertices.Length; i ++) {
			Vector3 globalPoint;
			globalPoint = globalMatrix.MultiplyPoint3x4(srcVertices[i]);

			// Only vertices within MinSize of the face move, on either side of the plane; a
			// tight tolerance keeps nearby geometry from being picked up.
			if(Mathf.Abs(globalPlane.GetDistanceToPoint(globalPoint)) < 
					PEScaler.MinSize) {
				// if by epsilont error, a model is considered to scale, it may
				// be regarded as a ring and extended whenever you touch it
				dstVertices[i] = srcVertices[i] + inModelMoveVector;
				isModified = true;
			} else {
				dstVertices[i] = srcVertices[i];
			}
		}
		// Returning null when no vertex moved lets callers skip rewriting and recalculating an
		// unchanged mesh.
		if(isModified) {
			return dstVertices;
		}
		else {
			return null;
		}
	}
}
