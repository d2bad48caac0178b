/// <summary>
/// The tool within a main mode. Select is 0, so a new ToolManager starts in plain selection; the
/// order of the others is not read anywhere.
/// </summary>
public enum ToolSubModeT
{
	Select = 0,
	Element,
	Primitive,
	Triangle,
	Brick,
	Stud,
	Bottom,
	Acc,
	Hole,
	Eraser,
	LineEraser,
	TextureEraser,
	Etc,
	Scale,
	None
}
