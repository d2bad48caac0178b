/*
 * Keeps one drawing tool instance per main mode and sub mode pair, and steers each through a
 * place-then-repeat cycle. The registry is built once, lazily, under a lock: Shape mode gets Stud
 * and Acc instances of this class, and Conn mode gets five DrawConnManager instances. The static
 * *Any methods forward pointer events to the first instance that is on. StartTool cancels, then
 * drags a part (Positioning). Pressing down hands that part to DragRepeatManager (Repeating).
 * Releasing commits the repeat and starts dragging a copy again. Cancel returns to Idle.
 * onSizeChange receives the repeat size, or zero when a repeat ends.
 */
using UnityEngine;
using System.Collections.Generic;

public class DrawEtcManager : ToolBase
{
	protected DrawEtcManager(ToolModeT mainMode, ToolSubModeT subMode) : base(mainMode, subMode)
	{
		m_phase = PhaseT.Idle;

		// Conn-mode instances get no elements from this constructor, so their element list and
		// load queue stay empty here.
		if (mainMode == ToolModeT.Conn)
		{
			return;
		}

		if (subMode == ToolSubModeT.Stud)
		{
			ToolElement stud = new ToolElement("Stud", "_stud.part", "Drag to draw regular studs", "stud-regular");
			AddElement(stud);

			ToolElement hollow = new ToolElement("Stud Hollow", "_studHollow.part", "Drag to draw hollow studs", "stud-hollow");
			AddElement(hollow);
		}
		else if (subMode == ToolSubModeT.Acc)
		{
			ToolElement axle = new ToolElement("Axle", "_axleOpen.part", "Drag to draw axles", "acc-axle");
			AddElement(axle);

			ToolElement clip = new ToolElement("Clip Horizontal", "_clipHorizontal.part", "Drag to draw horizontal clips", "acc-clip");
			AddElement(clip);

			ToolElement handle = new ToolElement("Handle", "_handle.part", "Drag to draw handles", "acc-handle");
			AddElement(handle);

			ToolElement pin = new ToolElement("Pin", "_pin.part", "Drag to draw technic pins", "acc-pin");
			AddElement(pin);
		}

		// Every element added above, if any, is also queued in m_elementToLoadModelList.
		foreach (ToolElement element in m_elementList)
		{
			m_elementToLoadModelList.AddLast(element);
		}
	}

	/// <summary>
	/// Builds the registry once and returns at once if it already exists. Every caller shown here
	/// reaches it inside a lock on s_syncRoot.
	/// </summary>
	protected static void InitAll()
	{
		if (s_instanceDics != null)
		{
			return;
		}

		// The array has two slots, indexed by casting ToolModeT.Shape and ToolModeT.Conn to int,
		// so those casts must give 0 and 1.
		s_instanceDics = new Dictionary<ToolSubModeT, DrawEtcManager>[2];

		s_instanceDics[(int)ToolModeT.Shape] = new Dictionary<ToolSubModeT, DrawEtcManager>();
		ToolModeT mainMode = ToolModeT.Shape;
		ToolSubModeT subMode = ToolSubModeT.Stud;
		s_instanceDics[(int)mainMode].Add(subMode, new DrawEtcManager(mainMode, subMode));
		subMode = ToolSubModeT.Acc;
		s_instanceDics[(int)mainMode].Add(subMode, new DrawEtcManager(mainMode, subMode));

		s_instanceDics[(int)ToolModeT.Conn] = new Dictionary<ToolSubModeT, DrawEtcManager>();
		mainMode = ToolModeT.Conn;
		subMode = ToolSubModeT.Stud;
		s_instanceDics[(int)mainMode].Add(subMode,  new DrawConnManager(mainMode, subMode) as DrawEtcManager);
		subMode = ToolSubModeT.Bottom;
		s_instanceDics[(int)mainMode].Add(subMode, new DrawConnManager(mainMode, subMode) as DrawEtcManager);
		subMode = ToolSubModeT.Acc;
		s_instanceDics[(int)mainMode].Add(subMode, new DrawConnManager(mainMode, subMode) as DrawEtcManager);
		subMode = ToolSubModeT.Hole;
		s_instanceDics[(int)mainMode].Add(subMode, new DrawConnManager(mainMode, subMode) as DrawEtcManager);
		subMode = ToolSubModeT.Brick;
		s_instanceDics[(int)mainMode].Add(subMode, new DrawConnManager(mainMode, subMode) as DrawEtcManager);
	}

	/// <summary>
	/// Does nothing when the registry has never been built. It does not build it, unlike LoadAll
	/// and Instance.
	/// </summary>
	public static void CancelAll()
	{
		if (s_instanceDics == null)
		{
			return;
		}

		for ( int i = 0, max = s_instanceDics.Length; i < max; i++ )
		{
			foreach (DrawEtcManager instance in s_instanceDics[i].Values)
			{
				instance.Cancel();
			}
		}
	}

	public static void LoadAll(MonoBehaviour anyBehavior)
	{
		// The lock covers only lazy creation; the loop below runs outside it.
		lock (s_syncRoot)
		{
			if (s_instanceDics == null)
			{
				InitAll();
			}
		}

		for ( int i = 0, max = s_instanceDics.Length; i < max; i++ )
		{
			foreach (DrawEtcManager instance in s_instanceDics[i].Values)
			{
				instance.LoadModels(anyBehavior);
			}
		}
	}

	public static void SetOnSizeChangeEvents(ToolBase.SizeDelegate OnSizeChange)
	{
		lock (s_syncRoot)
		{
			if (s_instanceDics == null)
			{
				InitAll();
			}
		}

		for ( int i = 0, max = s_instanceDics.Length; i < max; i++ )
		{
			foreach (DrawEtcManager instance in s_instanceDics[i].Values)
			{
				// Each call adds the handler once more to every instance, so calling this twice
				// delivers each size change twice.
				instance.onSizeChange += OnSizeChange;
			}
		}
	}

	public static bool IsAnyOn()
	{
		if (s_instanceDics == null)
		{
			return false;
		}

		for ( int i = 0, max = s_instanceDics.Length; i < max; i++ )
		{
			foreach (DrawEtcManager instance in s_instanceDics[i].Values)
			{
				if (instance.IsOn)
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Returns null for a pair that was never registered, for example Shape with Bottom.
	/// </summary>
	public static DrawEtcManager Instance(ToolModeT mainMode, ToolSubModeT subMode)
	{
		lock (s_syncRoot)
		{
			if (s_instanceDics == null)
			{
				InitAll();
			}
		}

		DrawEtcManager instance = null;
		if (s_instanceDics[(int)mainMode].TryGetValue(subMode, out instance))
		{
			return instance;
		}

		return null;
	}

	public override bool IsBaseState
	{
		get
		{
			return m_phase == PhaseT.Positioning;
		}
	}

	public override void StartTool()
	{
		// Cancel clears any repeat or drag left from an earlier start.
		Cancel();

		ToolElement element = GetCurrentElement();
		PEPart part;
		PEPart partForNext;
		if (element != null)
		{
			// A matching element's part is instantiated and dragged, and a copy is kept for the
			// next placement. Without a match, a bare part named by the tool detail serves as
			// both.
			element.Part.Instantiate();
			part = element.Part;
			partForNext = element.Part.Copy();
		}
		else
		{
			part = new PEPart();
			part.FileName = ToolManager.Instance.GetDetail(m_mode, m_subMode);
			partForNext = part;
		}
		// Only the Acc sub mode asks DragPart for the subtle handler.
		bool hasSubtleHandler = (m_subMode == ToolSubModeT.Acc);

		partForNext.IsForTool = true;
		DragPart.StartMove( part, partForNext, false, m_mode, m_subMode, true, hasSubtleHandler );

		m_phase = PhaseT.Positioning;
	}

	/// <summary>
	/// Drag開始時に、いずれかのDrawEtcManagerがドラッグを開始したかを返す
	/// </summary>
	public static bool OnDragAny(Camera camera)
	{
		if (s_instanceDics == null)
		{
			return false;
		}

		for ( int i = 0, max = s_instanceDics.Length; i < max; i++ )
		{
			foreach (DrawEtcManager instance in s_instanceDics[i].Values)
			{
				// The first instance that is on claims the drag and true is returned, even when
				// its OnDrag does nothing because it is not repeating.
				if (instance.IsOn)
				{
					instance.OnDrag(camera);
					return true;
				}
			}
		}

		return false;
	}

	protected virtual void OnDrag(Camera camera)
	{
		// Only a repeat that is actually dragging updates its end point and reports the new size.
		if (m_phase != PhaseT.Repeating || !DragRepeatManager.Instance.IsDragging)
		{
			return;
		}

		Vector3 size;
		DragRepeatManager.Instance.SetPoint(camera, out size);
		if (onSizeChange != null)
		{
			onSizeChange(size);
		}
	}

	/// <summary>
	/// Pointer関係の処理開始時に、いずれかのDrawEtcManagerが処理を開始したかを返す
	/// </summary>
	public static bool OnPressAny(bool isDown, PEPart neigborPart, Camera camera)
	{
		if (s_instanceDics == null)
		{
			return false;
		}

		for ( int i = 0, max = s_instanceDics.Length; i < max; i++ )
		{
			foreach (DrawEtcManager instance in s_instanceDics[i].Values)
			{
				if (instance.IsOn)
				{
					instance.OnPress(isDown, neigborPart, camera);
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Takes the part being dragged, detaches it from the drag, and keeps a copy in m_partForNext.
	/// Only then can FinishRepeat resume dragging with it.
	/// </summary>
	protected void StartRepeat(PEPart neighborPart)
	{
		PEPart part = DragPart.DraggingDragPart.Part;

		DragPart.DraggingDragPart.LeavePart(false);
		m_partForNext = part.Copy();

		Vector3 size;
		DragRepeatManager.Instance.Start(part, neighborPart, out size);
		m_phase = PhaseT.Repeating;

		if (onSizeChange != null)
		{
			onSizeChange(size);
		}
	}

	/// <summary>
	/// Press down while positioning starts a repeat; release while repeating finishes it. Every
	/// other combination is ignored.
	/// </summary>
	protected virtual void OnPress(bool isDown, PEPart neighborPart, Camera camera)
	{
		if (m_phase == PhaseT.Positioning && DragPart.DraggingDragPart != null)
		{
			if (isDown)
			{
				StartRepeat(neighborPart);
			}
		}
		else if (m_phase == PhaseT.Repeating && DragRepeatManager.Instance.IsDragging)
		{
			if ( !isDown )
			{
				FinishRepeat();
			}
		}
	}

	/// <summary>
	/// Needs m_partForNext, so it must come after StartRepeat. Dragging restarts with the copy, and
	/// the phase goes back to Positioning so the next press can repeat again.
	/// </summary>
	protected void FinishRepeat()
	{
		PEPart part = m_partForNext;
		part.IsForTool = true;
		DragPart.StartMove( part, part, true, m_mode, m_subMode, true );
		
		// The bottom flag is passed only for the Conn Stud and Conn Bottom tools.
		bool useBottom = (m_mode == ToolModeT.Conn) && (m_subMode == ToolSubModeT.Stud || m_subMode == ToolSubModeT.Bottom);
		DragRepeatManager.Instance.Finish( useBottom, true );

		m_phase = PhaseT.Positioning;
		m_partForNext = null;

		if (onSizeChange != null)
		{
			onSizeChange(Vector3.zero);
		}
	}

	private void OnClick()
	{

	}

	protected virtual void Cancel()
	{
		if (m_phase == PhaseT.Repeating && DragRepeatManager.Instance.IsDragging)
		{
			DragRepeatManager.Instance.Cancel();

			if (onSizeChange != null)
			{
				onSizeChange(Vector3.zero);
			}
		}
		else if (m_phase == PhaseT.Positioning && DragPart.DraggingDragPart != null && DragPart.DraggingDragPart.ToolSubMode == m_subMode)
		{
			DragPart.Clear();
		}
		// Both branches, and the case where neither applies, end with no pending copy and the
		// phase set to Idle.
		m_partForNext = null;

		m_phase = PhaseT.Idle;
	}

	public void GetCurrentInfo( out string name, out string fileName )
	{
		ToolElement element = GetCurrentElement();

		if (element != null)
		{
			name = element.Name;
			fileName = element.Part.FileName;
		}
		else
		{
			// Without a matching element the name falls back to the fixed text "Acc", with the raw
			// tool detail as file name.
			name = "Acc";
			fileName = ToolManager.Instance.GetDetail(m_mode, m_subMode);
		}
	}

	public PEPart CreatePart(int index)
	{
		// An index outside 0..Count-1 yields null. Otherwise the element's part is instantiated
		// and a copy is returned, so callers never hold the element's own part.
		if (index < 0 || index >= m_elementList.Count)
		{
			return null;
		}

		var element = m_elementList[index];
		element.Part.Instantiate();
		return element.Part.Copy();
	}

	protected void AddElement(ToolElement elm)
	{
		m_elementList.Add(elm);
		// The first element added becomes the default.
		if (m_defaultElement == null)
		{
			m_defaultElement = elm;
		}
	}

	protected ToolElement GetCurrentElement()
	{
		string detail = ToolManager.Instance.GetDetail(m_mode, m_subMode);
		// An empty detail selects the default element, which is null when no element was added.
		if ( string.IsNullOrEmpty(detail) )
		{
			return m_defaultElement;
		}

		foreach (ToolElement element in m_elementList)
		{
			// Only the file name is lowered, so a detail containing capitals never matches and the
			// method returns null.
			if (element.Part.FileName.ToLower() == detail)
			{
				return element;
			}
		}

		return null;
	}

	/// <summary>
	/// Writes the detail under this instance's main mode but under the given sub mode, which may
	/// differ from this instance's own.
	/// </summary>
	public void SetToolDetail(ToolSubModeT toolSubMode, string detail)
	{
		ToolManager.Instance.SetDetail(m_mode, toolSubMode, detail);
	}

	protected enum PhaseT
	{
		Positioning,
		Repeating,
		Scaling,
		Idle,
	}

	private static Dictionary<ToolSubModeT, DrawEtcManager>[] s_instanceDics = null;

	private static object s_syncRoot = new object();

	protected PhaseT m_phase;
	protected ToolElement m_defaultElement;
	protected PEPart m_partForNext;	// ドラッグ中にリピートする際に使うPart.partが空の場合のAccessory用の対応。本来part自身にpartDataを持たせるべきだが、時間の都合で迂回している
}
