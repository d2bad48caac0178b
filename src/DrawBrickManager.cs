/*
 * Runs the brick-drawing tool: the user drags a rectangle on the grid, and one brick, plate or
 * tile part is created and stretched to that footprint. A single shared instance holds the
 * elements in three indexes: by main type, in one flat list, and by lowercased part file name. The
 * selected element comes from ToolManager's detail for Shape/Brick. While idle, OnMouseMove shows
 * a cyan one-unit preview at the snapped cursor. A press or drag start calls StartDraw, OnDrag
 * grows a magenta box through UpdateDrawBox, and release calls FinishDraw, which builds the scaled
 * part through InstantiatePart.
 */
using LitJson;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class DrawBrickManager : ToolBase
{
	private class Element : ToolElement
	{
		public DrawModeTypeT MainType;

		public Element(DrawModeTypeT type, string name, string partName, string desc, string iconSpriteName, string iconPartName)
			: base(name, partName, desc, iconSpriteName, iconPartName, null)
		{
			MainType = type;
		}
	}

	public delegate void FloatDelegate(float value);

	/// <summary>
	/// Distance a hit point is pushed along the flattened surface normal before snapping, so
	/// hovering on a side face picks the neighbouring cell rather than the face itself.
	/// </summary>
	private const float NormalFactor = 0.1f;

	private Dictionary<DrawModeTypeT, List<Element>> m_elementDic;

	/// <summary>
	/// Keyed by the element part's lowercased file name; when two elements share a name, the first
	/// one added is kept.
	/// </summary>
	private Dictionary<string, Element> m_detailToElementDic;

	private Element m_defaultElement;

	private Element m_currentElement;

	private Vector3 m_moveUnit;

	/// <summary>
	/// Snapped start point in the local space of m_matrix. It marks the top centre of the first
	/// cell, since every box extends one unit height downward from it.
	/// </summary>
	private Vector3 m_centerOfOriginBrick;

	/// <summary>
	/// Opposite corners of the dragged box in local space, written by UpdateDrawBox and read by
	/// FinishDraw.
	/// </summary>
	private Vector3 m_nearPoint;

	private Vector3 m_farPoint;

	private bool m_isDrawing;

	private Vector3 m_unitSize;

	private Vector3 m_unitSizeHalf;

	/// <summary>
	/// Last hover or drag point; a vector of positive infinity means no point is known yet, which
	/// SetHeight checks before redrawing.
	/// </summary>
	private Vector3 m_lastPoint;

	/// <summary>
	/// Set when SetHeight clamps a value, so the next idle OnMouseMove reports the clamped height
	/// through onHeightChange.
	/// </summary>
	private bool m_heightChanged;

	/// <summary>
	/// Local frame of the drawn box, identity unless WithBrick is set; m_inverseMatrix maps world
	/// points into it.
	/// </summary>
	private Matrix4x4 m_matrix;

	private Matrix4x4 m_inverseMatrix;

	private Vector3 m_ceilingOffset;

	private static bool WithBrick = false;

	private static DrawBrickManager s_instance = null;

	private static object s_syncRoot = new object();

	public event FloatDelegate onHeightChange;

	public bool IsDragging
	{
		get
		{
			return IsOn && m_isDrawing;
		}
	}

	public override bool IsBaseState
	{
		get
		{
			return !m_isDrawing;
		}
	}

	public DrawModeTypeT DrawBrickSubMode
	{
		get
		{
			if (m_currentElement == null)
			{
				m_currentElement = GetToolElement();
			}
			return m_currentElement.MainType;
		}
	}

	private DrawBrickManager()
		: base(ToolModeT.Shape, ToolSubModeT.Brick)
	{
		m_isDrawing = false;
		m_elementDic = new Dictionary<DrawModeTypeT, List<Element>>();
		m_detailToElementDic = new Dictionary<string, Element>();
		m_moveUnit = GridType.Medium.UnitValue();
		m_ceilingOffset = Vector3.up * 0.01f;
		m_lastPoint = float.PositiveInfinity * Vector3.one;
		m_defaultElement = new Element(DrawModeTypeT.Brick, "Brick", "_drawBrick.part", "Drag to draw bricks", "br-brick", "3005.dat");
		AddElement(m_defaultElement);
		AddElement(new Element(DrawModeTypeT.Plate, "Plate", "_drawPlate.part", "Drag to draw plates", "br-plate", "3024.dat"));
		AddElement(new Element(DrawModeTypeT.Tile, "Tile with groove", "_drawTile.part", "Drag to draw tiles", "br-tile", "3070b.dat"));
		foreach (Element element in m_elementList)
		{
			m_elementToLoadModelList.AddLast(element);
		}
	}

	/// <summary>
	/// Lazily creates the single instance under s_syncRoot, so concurrent first calls build only
	/// one.
	/// </summary>
	public static DrawBrickManager Instance
	{
		get
		{
			lock (s_syncRoot)
			{
				if (s_instance == null)
				{
					s_instance = new DrawBrickManager();
				}
			}
			return s_instance;
		}
	}

	public float Height
	{
		get
		{
			return m_unitSize.y;
		}
	}

	/// <summary>
	/// Cancel runs first so a half-finished drag is dropped. The selected element's part is then
	/// instantiated at identity to read its unit size, which is broadcast as the height. Without
	/// WithBrick, the drag preview is a plain part built from the icon file name.
	/// </summary>
	public override void StartTool()
	{
		Cancel();
		m_currentElement = GetToolElement();
		m_currentElement.Part.Instantiate();
		m_currentElement.Part.TransformMatrix = Matrix4x4.identity;
		m_unitSize = m_currentElement.Part.Size;
		m_unitSizeHalf = 0.5f * m_unitSize;
		if (this.onHeightChange != null)
		{
			this.onHeightChange(m_unitSize.y);
		}
		m_moveUnit = KeyboardShortCutManager.MoveGrid.UnitValue();
		bool chosen = false;
		if (WithBrick)
		{
			DragPart.StartMove(null, m_currentElement.Part, false, ToolModeT.Shape, ToolSubModeT.Brick, chosen);
			return;
		}
		DragPart.StartMove(new PEPart
		{
			FileName = m_currentElement.IconPartName,
			ColorCode = 15
		}, null, false, ToolModeT.Shape, ToolSubModeT.Brick, chosen, false, delegate
		{
			BoundBoxes_drawLines.ClearGlobalBoxes();
			UITooltip.Hide();
		});
	}

	public void OnDragStart(Vector3 startPosition, Vector3 normal)
	{
		if (!m_isDrawing)
		{
			StartDraw(startPosition, normal);
		}
	}

	public void OnDrag(Camera camera)
	{
		if (m_isDrawing)
		{
			Vector3 point = GetTargetPosition(camera);
			UpdateDrawBox(point);
		}
	}

	/// <summary>
	/// Press down starts a draw if none is running. Release ends it, adds the part, and at once
	/// shows the hover preview again at the release point.
	/// </summary>
	public void OnPress(bool isDown, Vector3 startPosition, Vector3 normal)
	{
		if (isDown && !m_isDrawing)
		{
			StartDraw(startPosition, normal);
		}
		else if (!isDown && m_isDrawing)
		{
			FinishDraw();
			MoveDragPart(startPosition, normal);
		}
	}

	public void OnMouseMove(Vector3 point, Vector3 normal)
	{
		if (m_isDrawing)
		{
			return;
		}
		if (m_heightChanged)
		{
			m_heightChanged = false;
			if (this.onHeightChange != null)
			{
				this.onHeightChange(m_unitSize.y);
			}
		}
		if (WithBrick && (DragPart.DraggingDragPart == null || DragPart.DraggingDragPart.Part == null))
		{
			return;
		}
		MoveDragPart(point, normal);
	}

	/// <summary>
	/// The normal's vertical part is dropped, so a top face adds no push and only side faces move
	/// the point outward. The snapped point is treated as a unit's top centre: with unit size
	/// (20,24,20), point (0,0,0) gives a box from (-10,-24,-10) to (10,0,10).
	/// </summary>
	private void MoveDragPart(Vector3 point, Vector3 normal)
	{
		m_lastPoint = point;
		m_moveUnit = KeyboardShortCutManager.MoveGrid.UnitValue();
		normal.y = 0f;
		point = CalculateCenterPoint(point + NormalFactor * normal);
		// Moves the dragged part so the centre of its top face lands on the snapped point, keeping
		// its rotation.
		if (WithBrick)
		{
			Vector3 center = DragPart.DraggingDragPart.Part.Center;
			center.y = DragPart.DraggingDragPart.Part.MaxPoint.y;
			Vector3 offset = point - center;
			Matrix4x4 transformMatrix = DragPart.DraggingDragPart.Part.TransformMatrix;
			transformMatrix.SetColumn(3, DragPart.DraggingDragPart.Part.Position + offset);
			transformMatrix[3, 3] = 1f;
			BLPartEditor.Instance.UpdatePartTransform(DragPart.DraggingDragPart.Part, transformMatrix, false);
		}
		else
		{
			Vector3 min = point;
			Vector3 max = point;
			min.x -= m_unitSizeHalf.x;
			min.y -= m_unitSize.y;
			min.z -= m_unitSizeHalf.z;
			max.x += m_unitSizeHalf.x;
			max.z += m_unitSizeHalf.z;
			Vector3[] corners = ToolBase.GetDrawBox(Matrix4x4.identity, min, max);
			BoundBoxes_drawLines.ClearGlobalBoxes();
			BoundBoxes_drawLines.AddGlobalBoxes(0, corners, Color.cyan);
		}
	}

	public void OnClick()
	{
	}

	/// <summary>
	/// Does nothing unless a draw is running; otherwise it drops the preview, forgets the last
	/// point and reports a zero size.
	/// </summary>
	public void Cancel()
	{
		if (m_isDrawing)
		{
			m_isDrawing = false;
			BoundBoxes_drawLines.ClearGlobalBoxes();
			m_lastPoint = float.PositiveInfinity * Vector3.one;
			UITooltip.Hide();
			if (base.onSizeChange != null)
			{
				base.onSizeChange(Vector3.zero);
			}
		}
	}

	/// <summary>
	/// The local frame is fixed first because the start centre is stored in that frame, and
	/// UpdateDrawBox and FinishDraw both read it there. With WithBrick, the frame origin moves by
	/// half the footprint to the part's footprint centre.
	/// </summary>
	private void StartDraw(Vector3 point, Vector3 normal)
	{
		m_isDrawing = true;
		m_moveUnit = KeyboardShortCutManager.MoveGrid.UnitValue();
		if (WithBrick)
		{
			m_matrix = m_currentElement.Part.TransformMatrix;
			Vector3 position = m_matrix.GetColumn(3);
			Vector3 halfFootprint = m_unitSizeHalf;
			halfFootprint.y = 0f;
			position += m_matrix.MultiplyVector(halfFootprint);
			m_matrix.SetColumn(3, position);
			m_matrix[3, 3] = 1f;
		}
		else
		{
			m_matrix = Matrix4x4.identity;
		}
		m_inverseMatrix = m_matrix.inverse;
		normal.y = 0f;
		m_centerOfOriginBrick = m_inverseMatrix.MultiplyPoint3x4(CalculateCenterPoint(point + NormalFactor * normal));
		UpdateDrawBox(point);
	}

	/// <summary>
	/// Holding the Drag_IgnoreGuide shortcut skips the lift and grid rounding and returns the point
	/// unchanged.
	/// </summary>
	private Vector3 CalculateCenterPoint(Vector3 point)
	{
		if (!KeyboardShortCutManager.Current.GetKey(KeyboardShortcutItemT.Drag_IgnoreGuide))
		{
			return Vector3Util.Round(point + m_ceilingOffset, m_moveUnit);
		}
		return point;
	}

	/// <summary>
	/// The UI is cleared before any part is built, so the preview goes away even when nothing is
	/// added. A part is made only if the element's model is loaded. It is sized to the local box
	/// and then shifted so the model's minimum corner, mapped through m_matrix, lands on the box's
	/// minimum corner.
	/// </summary>
	private void FinishDraw()
	{
		m_isDrawing = false;
		BoundBoxes_drawLines.ClearGlobalBoxes();
		UITooltip.Hide();
		if (base.onSizeChange != null)
		{
			base.onSizeChange(Vector3.zero);
		}
		Element currentElement = m_currentElement;
		if (currentElement != null && PEModelLibrary.Instance.IsPartLoaded(currentElement.Part))
		{
			Vector3 min = Vector3.Min(m_nearPoint, m_farPoint);
			Vector3 max = Vector3.Max(m_nearPoint, m_farPoint);
			PEPart part = InstantiatePart(currentElement, max - min);
			part.TransformMatrix = m_matrix;
			min = m_matrix.MultiplyPoint3x4(min);
			Vector3 offset = min - m_matrix.MultiplyPoint3x4(part.Model.MinPoint);
			part.GlobalPosition += offset;
			BLPartEditor.Instance.AddPart(part, true);
		}
	}

	/// <summary>
	/// index is a position in the flat m_elementList across all types; an entry that is not an
	/// Element yields null.
	/// </summary>
	public PEPart CreatePart(int index, Vector3 size)
	{
		Element element = m_elementList[index] as Element;
		if (element == null)
		{
			return null;
		}
		return InstantiatePart(element, size);
	}

	public PEPart CreatePart(DrawModeTypeT mainType, int index, Vector3 size)
	{
		Element element = GetElement(mainType, index);
		if (element == null)
		{
			return null;
		}
		return InstantiatePart(element, size);
	}

	public string GetName(DrawModeTypeT mainType, int index)
	{
		Element element = GetElement(mainType, index);
		if (element == null)
		{
			return "";
		}
		return element.Name;
	}

	public string GetMainTypeName(DrawModeTypeT mainType)
	{
		return mainType switch
		{
			DrawModeTypeT.Brick => "Brick", 
			DrawModeTypeT.Plate => "Plate", 
			DrawModeTypeT.RoundBrick => "RoundBrick", 
			DrawModeTypeT.RoundPlate => "Brick", 
			DrawModeTypeT.Tile => "Tile", 
			DrawModeTypeT.Baseplate => "Baseplate", 
			DrawModeTypeT.Slope => "Slope", 
			DrawModeTypeT.WedgePlate => "WedgePlate", 
			DrawModeTypeT.Wedge => "Wedge", 
			_ => "Unkown", 
		};
	}

	public string GetDesc(DrawModeTypeT mainType, int index)
	{
		Element element = GetElement(mainType, index);
		if (element == null)
		{
			return "";
		}
		if (string.IsNullOrEmpty(element.Desc))
		{
			return element.Name;
		}
		return element.Desc;
	}

	public string GetPartName(DrawModeTypeT mainType, int index)
	{
		Element element = GetElement(mainType, index);
		if (element == null)
		{
			return "";
		}
		return element.Part.FileName;
	}

	public string GetIconPartName(DrawModeTypeT mainType, int index)
	{
		Element element = GetElement(mainType, index);
		if (element == null)
		{
			return "";
		}
		return element.IconPartName;
	}

	public bool IsCurrentBrick(DrawModeTypeT mainType, int index)
	{
		return GetElement(mainType, index) == m_currentElement;
	}

	public int GetNumberOfElements(DrawModeTypeT mainType)
	{
		if (!m_elementDic.TryGetValue(mainType, out List<Element> elements))
		{
			return 0;
		}
		return elements.Count;
	}

	/// <summary>
	/// Values below the model's minimum height are raised to it; a request of 4 against a minimum
	/// of 8 stores 8 and sets m_heightChanged. If a hover point exists, the preview is redrawn
	/// there with a zero normal, so no side-face push applies.
	/// </summary>
	public void SetHeight(float value)
	{
		if (m_currentElement == null)
		{
			m_currentElement = GetToolElement();
		}
		float minHeight = m_currentElement.Part.Model.MinSize.y;
		if (value < minHeight)
		{
			value = minHeight;
			m_heightChanged = true;
		}
		m_unitSize.y = value;
		m_unitSizeHalf.y = 0.5f * value;
		if (!float.IsInfinity(m_lastPoint.x))
		{
			MoveDragPart(m_lastPoint, Vector3.zero);
		}
	}

	/// <summary>
	/// Each scale axis is the size divided by the model size, rounded to two decimals. The name
	/// lists x, then z, then y, followed by the element's file name. For example, size (40,24,60)
	/// over model size (20,24,20) gives the prefix "2x3x1".
	/// </summary>
	private string DrawBrickFileName(Element elm, Vector3 size, out Vector3 scale)
	{
		float roundFactor = 100f;
		scale = Vector3.zero;
		scale.x = Mathf.Round(roundFactor * size.x / elm.Part.Model.Size.x) / roundFactor;
		scale.y = Mathf.Round(roundFactor * size.y / elm.Part.Model.Size.y) / roundFactor;
		scale.z = Mathf.Round(roundFactor * size.z / elm.Part.Model.Size.z) / roundFactor;
		return scale.x.ToString() + "x" + scale.z.ToString() + "x" + scale.y + elm.Part.FileName;
	}

	/// <summary>
	/// Stops at the first element, in dictionary order, whose derived name begins fileName. An
	/// exact match, or a remainder that is a plain integer in canonical form ("2", not "02"),
	/// returns true. Any other remainder returns false without trying further elements.
	/// </summary>
	private bool IsDrawBrickFileName(string fileName, Vector3 size, out DrawModeTypeT drawMode, out int drawIndex)
	{
		drawMode = DrawModeTypeT.Brick;
		drawIndex = 0;
		foreach (KeyValuePair<DrawModeTypeT, List<Element>> item in m_elementDic)
		{
			drawMode = item.Key;
			List<Element> elements = item.Value;
			for (int i = 0; i < elements.Count; i++)
			{
				string prefix = DrawBrickFileName(elements[i], size, out var _);
				if (fileName.StartsWith(prefix))
				{
					drawIndex = i;
					if (fileName == prefix)
					{
						return true;
					}
					string suffix = fileName.Substring(prefix.Length);
					if (int.TryParse(suffix, out int number) && number.ToString() == suffix)
					{
						return true;
					}
					return false;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Only an unmodified custom part model at unit scale, within 0.01, is considered. Its file
	/// name must also match the name derived from its own model size.
	/// </summary>
	public bool IsDrawBrickPart(PEPart part, out DrawModeTypeT drawMode, out int index)
	{
		drawMode = DrawModeTypeT.Brick;
		index = 0;
		if (part.Model.IsModified)
		{
			return false;
		}
		if (part.Model.SourceType != PEModel.SourceTypeT.Custom)
		{
			return false;
		}
		if (part.Model.ModelType != PEModel.ModelTypeT.Part)
		{
			return false;
		}
		if (Vector3.Distance(part.Scale, Vector3.one) > 0.01f)
		{
			return false;
		}
		return IsDrawBrickFileName(part.FileName, part.Model.Size, out drawMode, out index);
	}

	/// <summary>
	/// If the library already has a model under the derived name, the new part copies it under a
	/// fresh custom name. Otherwise the element's part is copied and scaled to size. It is then
	/// described by its x-by-z scale, marked custom, and has its connectivity processed. A model
	/// copy is registered before the part receives another fresh name.
	/// </summary>
	private PEPart InstantiatePart(Element elm, Vector3 size)
	{
		string fileName = DrawBrickFileName(elm, size, out Vector3 scale);
		PEModel model = PEModelLibrary.Instance.GetModel(fileName, false);
		if (model != null)
		{
			PEPart part = new PEPart();
			fileName = BLPartEditor.Instance.NewCustomFileName(fileName);
			part.FileName = fileName;
			part.Model = model.Copy();
			part.Model.FileName = fileName;
			part.Instantiate();
			return part;
		}
		PEPart scaledPart = elm.Part.Copy();
		scaledPart.TransformMatrix = Matrix4x4.identity;
		scaledPart.Instantiate();
		PEScaler.PEScaleWithSize(scaledPart, size);
		scaledPart.PEScale = Vector3.one;
		scaledPart.Model.FileName = BLPartEditor.Instance.NewCustomFileName(fileName);
		scaledPart.Model.DescHelper = PartDescHelper.Create(scaledPart.Model.Description, scale.x.ToString() + " x " + scale.z);
		scaledPart.Model.Description = scaledPart.Model.DescHelper.Description();
		scaledPart.Model.SourceType = PEModel.SourceTypeT.Custom;
		scaledPart.FileName = scaledPart.Model.FileName;
		PERepeatInfo.ReplaceRepeatingPart(scaledPart);
		PEStudHoleHandler.MoveOrphanConnectivityToBody(scaledPart);
		PEStudHoleHandler.RemoveDuplicates(scaledPart);
		PEModelLibrary.Instance.AddModel(scaledPart.Model.Copy(), false);
		fileName = BLPartEditor.Instance.NewCustomFileName(fileName);
		scaledPart.FileName = fileName;
		scaledPart.Model.FileName = fileName;
		return scaledPart;
	}

	public Vector3 GetSize(int index)
	{
		Element element = m_elementList[index] as Element;
		if (element == null)
		{
			return Vector3.zero;
		}
		element.Part.Instantiate();
		return element.Part.Size;
	}

	private Element GetElement(DrawModeTypeT mainType, int index)
	{
		if (!m_elementDic.TryGetValue(mainType, out List<Element> elements))
		{
			return null;
		}
		if (index >= 0 && index < elements.Count)
		{
			return elements[index];
		}
		return null;
	}

	private void AddElement(Element elm)
	{
		if (!m_elementDic.TryGetValue(elm.MainType, out List<Element> elements))
		{
			elements = new List<Element>();
			m_elementDic.Add(elm.MainType, elements);
		}
		elements.Add(elm);
		m_elementList.Add(elm);
		string key = elm.Part.FileName.ToLower();
		if (!m_detailToElementDic.ContainsKey(key))
		{
			m_detailToElementDic.Add(key, elm);
		}
	}

	/// <summary>
	/// Only names already in the file-name map are passed on to ToolManager, in lowercase to match
	/// the map's keys; other names are ignored.
	/// </summary>
	public void SetBrick(string detail)
	{
		detail = detail.ToLower();
		if (m_detailToElementDic.ContainsKey(detail))
		{
			ToolManager.Instance.SetDetail(ToolModeT.Shape, ToolSubModeT.Brick, detail);
		}
	}

	/// <summary>
	/// Works in local space. Each horizontal extent is at least half a unit, so the box is at least
	/// one unit wide. The near edge stays on the start cell and the far edge follows the cursor's
	/// side: with half width 10 and extent 30, near is at centre minus 10 and far at centre plus
	/// 30, giving 40, shown as 2 units.
	/// </summary>
	private void UpdateDrawBox(Vector3 point)
	{
		m_lastPoint = point;
		point = m_inverseMatrix.MultiplyPoint3x4(point);
		int[] horizontalAxes = new int[2]
		{
			0,
			2
		};
		Vector3 extent = Vector3Util.Round(point + m_unitSizeHalf - m_centerOfOriginBrick, m_unitSize) - m_unitSizeHalf;
		foreach (int axis in horizontalAxes)
		{
			extent[axis] = Mathf.Max(Mathf.Abs(extent[axis]), m_unitSizeHalf[axis]);
			if (point[axis] > m_centerOfOriginBrick[axis])
			{
				m_farPoint[axis] = m_centerOfOriginBrick[axis] + extent[axis];
				m_nearPoint[axis] = m_centerOfOriginBrick[axis] - m_unitSizeHalf[axis];
			}
			else
			{
				m_farPoint[axis] = m_centerOfOriginBrick[axis] - extent[axis];
				m_nearPoint[axis] = m_centerOfOriginBrick[axis] + m_unitSizeHalf[axis];
			}
		}
		// Vertically the box always spans one unit height below the start centre, whatever the
		// cursor's height.
		m_farPoint.y = m_centerOfOriginBrick.y - m_unitSize.y;
		m_nearPoint.y = m_centerOfOriginBrick.y;
		Vector3 min = Vector3.Min(m_nearPoint, m_farPoint);
		Vector3 max = Vector3.Max(m_nearPoint, m_farPoint);
		Vector3 size = max - min;
		float unit = m_unitSize.x;
		UITooltip.Show($"{size.x / unit:#0.#} x {size.z / unit:#0.#} " + m_currentElement.Name.ToLower());
		Vector3[] corners = ToolBase.GetDrawBox(m_matrix, min, max);
		BoundBoxes_drawLines.ClearGlobalBoxes();
		BoundBoxes_drawLines.AddGlobalBoxes(0, corners, Color.magenta);
		if (base.onSizeChange != null)
		{
			base.onSizeChange(max - min);
		}
	}

	/// <summary>
	/// Falls back to the Brick element when no detail is set or the detail names no known element.
	/// </summary>
	private Element GetToolElement()
	{
		string detail = ToolManager.Instance.GetDetail(ToolModeT.Shape, ToolSubModeT.Brick);
		if (string.IsNullOrEmpty(detail))
		{
			return m_defaultElement;
		}
		if (m_detailToElementDic.TryGetValue(detail, out Element element))
		{
			return element;
		}
		return m_defaultElement;
	}

	/// <summary>
	/// A ray steeper than 0.1 against up is cast onto the horizontal plane at the start height. A
	/// nearly horizontal ray uses a plane facing the ray through the start centre.
	/// </summary>
	private Vector3 GetTargetPosition(Camera camera)
	{
		Ray ray = camera.ScreenPointToRay(Input.mousePosition);
		Plane plane = default(Plane);
		if (Mathf.Abs(Vector3.Dot(ray.direction, Vector3.up)) > 0.1f)
		{
			plane = new Plane(Vector3.up, new Vector3(0f, m_centerOfOriginBrick.y, 0f));
		}
		else
		{
			plane = new Plane(ray.direction, m_centerOfOriginBrick);
		}
		plane.Raycast(ray, out float enter);
		return ray.GetPoint(enter);
	}
}
