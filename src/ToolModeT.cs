/// <summary>
/// The editor's main tool mode. Shape and Conn are the two modes the mode tab switches between;
/// DrawEtcManager keeps one table for each of them, indexed by (int)mode, so Shape is 0 and Conn
/// is 1. Build is the same mode as Shape under its other name: ToolManager and the tool bars test
/// for Build where the shape tools (brick, bottom, hole, erasers) are meant.
/// </summary>
public enum ToolModeT
{
	Shape = 0,
	Conn = 1,
	Part,
	Eraser,
	Attach,
	Build = Shape
}
