/*
 * Lists the commands a key chord can be bound to, each tagged with a System.ComponentModel
 * DescriptionAttribute that holds the label shown for it. The members are grouped under the menu
 * headings in the comments. Only None sets a value, so each later member takes the number after
 * the one before it.
 */
using System.ComponentModel;

/// <summary>
/// A command that a key chord can be bound to. The preferences list shows each one by its
/// Description (KeyboardShortcutItem), and the saved key map stores it by name
/// (KeyboardShortcutPref parses it back with Enum.Parse), so the names are fixed. None is 0.
/// </summary>
public enum KeyboardShortcutItemT
{
	/// <summary>
	/// None is the only member without a Description. Escape then gets 1, MoveFine 2 and so on, so
	/// inserting a member mid-list renumbers every member after it while their names stay the same.
	/// </summary>
	None = 0,

	// Control
	[Description("Cancel")]
	Escape,
	[Description("Move finely")]
	MoveFine,
	[Description("Scale uniformly")]
	UniformScale,
	/// <summary>
	/// A label need not match its name: SelectAllBricks is shown as "Select all parts". The
	/// Description text can be reworded freely, but the name is what the saved key map holds.
	/// </summary>
	[Description("Select all parts")]
	SelectAllBricks,
	[Description("Select in turn")]
	SelectInTurn,
	[Description("Move left")]
	Move_Left,
	[Description("Move right")]
	Move_Right,
	[Description("Move forward")]
	Move_Forward,
	[Description("Move backward")]
	Move_Backward,
	[Description("Rotate forward")]
	Rotate_Forward,
	[Description("Rotate backward")]
	Rotate_Backward,
	[Description("Rotate left")]
	Rotate_Left,
	[Description("Rotate right")]
	Rotate_Right,
	[Description("Rotate forward by 45 degrees")]
	Rotate_Forward_45,
	[Description("Rotate backward by 45 degrees")]
	Rotate_Backward_45,
	[Description("Rotate left by 45 degrees")]
	Rotate_Left_45,
	[Description("Rotate right by 45 degrees")]
	Rotate_Right_45,
	[Description("Action palette: move")]
	ActionPalette_Translation,
	[Description("Action palette: rotate")]
	ActionPalette_Rotation,
	[Description("Drag: ignore guides")]
	Drag_IgnoreGuide,
	[Description("Drag: secondary guide")]
	Drag_SecondaryGuide,
	[Description("Drag: auto rotate")]
	Drag_AutoRotate,
	[Description("Drag: global grid")]
	Drag_GlobalGrid,

	// File
	[Description("New")]
	New,
	[Description("Open")]
	Open,
	[Description("Save")]
	Save,
	[Description("Save As")]
	SaveAs,
	/// <summary>
	/// Quit is labelled "Exit", another label that differs from its member name.
	/// </summary>
	[Description("Exit")]
	Quit,
	[Description("Import")]
	ImportModel,
	[Description("Export to Studio")]
	ExportToStudio,

	// Edit
	[Description("Undo")]
	Undo,
	[Description("Redo")]
	Redo,
	[Description("Cut")]
	Cut,
	[Description("Copy")]
	Copy,
	[Description("Delete")]
	Delete,
	[Description("Paste")]
	Paste,
	[Description("Duplicate")]
	Duplicate,

	// Model
	[Description("Group")]
	Group,
	[Description("Ungroup")]
	Ungroup,
	[Description("Put in near group")]
	PutInNearGroup,
	[Description("Remove from group")]
	RemoveFromGroup,
	[Description("Generate outlines")]
	GenerateOutline,

	// View
	[Description("Zoom in")]
	ZoomIn,
	[Description("Zoom out")]
	ZoomOut,
	[Description("Zoom to fit")]
	ZoomToFit,
	[Description("Full screen")]
	EnterFullScreen,
	[Description("Hide ground")]
	HideGround,
	/// <summary>
	/// CameraRotation_Free is labelled "Camera: perspective", so the list shows the label, not the
	/// name.
	/// </summary>
	[Description("Camera: perspective")]
	CameraRotation_Free,
	[Description("Camera: front")]
	CameraRotation_Front,
	[Description("Camera: back")]
	CameraRotation_Back,
	[Description("Camera: left")]
	CameraRotation_Left,
	[Description("Camera: right")]
	CameraRotation_Right,
	[Description("Camera: top")]
	CameraRotation_Top,
	[Description("Camera: bottom")]
	CameraRotation_Bottom,
	[Description("Camera: orthogonal")]
	CameraRotation_Ortho,

	// Toolbar
	[Description("Shape mode")]
	MainMode_Shape,
	[Description("Connection mode")]
	MainMode_Conn,
	[Description("Switch mode")]
	MainMode_Change,
	[Description("Select parts")]
	SelectMode_Default,
	[Description("Select studs")]
	SelectMode_Stud,
	[Description("Select bottoms")]
	SelectMode_Bottom,
	[Description("Select accessories")]
	SelectMode_Acc,
	[Description("Draw bricks")]
	ToolDrawBrick,
	[Description("Draw studs")]
	ToolDrawStud,
	[Description("Draw bottoms")]
	ToolDrawBottom,
	[Description("Draw accessories")]
	ToolDrawAcc,
	[Description("Cut holes")]
	ToolCutHoles,
	[Description("Snap to grid")]
	SnapToGrid,
	/// <summary>
	/// Preferences is last and so has the highest value. Adding a member after it extends the range
	/// without renumbering any other.
	/// </summary>
	[Description("Preferences")]
	Preferences
}
