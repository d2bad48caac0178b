/// <summary>
/// The editor's main tool mode. Shape and Conn are the two modes the mode tab switches between;
/// DrawEtcManager keeps one table for each of them, indexed by (int)mode, so Shape is 0 and Conn
/// is 1. Build and Part are the same mode as Shape under other names: ToolManager and the tool bars test
/// for Build where the shape tools (brick, bottom, hole, erasers) are meant, the status bar for Part.
/// </summary>
public enum ToolModeT
{
	Shape = 0,
	Conn = 1,
	Eraser,
	Attach,
	Build = Shape,
	Part = Shape
}
