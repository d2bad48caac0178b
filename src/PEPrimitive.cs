/// <summary>
/// A PEModel component contains sc where it defines a primitive,
/// which corresponding to a single piece block,
/// or its connected accessories,
/// or decorations on their surface
/// </summary>
public class PEPrimitive {
	/// <summary>
	/// The underlying primitive definition
	/// </summary>
	public LDrawPrimitive ldrawPrimitive;
}
