/// <summary>
/// Constant tag of all prefix literals
/// </summary>
public class PEPrefix {
	/// <summary>
	/// Prefix for winding CW primitives
	/// </summary>
	public const string BFC_CW = "0 BFC CERTIFY CW";

	/// <summary>
	/// Prefix for winding CCW primitives
	/// </summary>
	public const string BFC_CCW = "0 BFC CERTIFY CCW";

	/// <summary>
	/// Prefix for invert next sub file
	/// </summary>
	public const string BFC_INVERTNEXT = "0 BFC INVERTNEXT";

	/// <summary>
	/// All prefixes begin with "0 ", the comment/meta-command line type, so lines are told apart
	/// only by the text that follows. InitWithLine strips a prefix plus one separator character, so
	/// values follow the prefix after a single space.
	/// </summary>
	public const string MIN_SIZE = "0 MIN_SIZE";

	/// <summary>
	/// Prefix for define sub shell
	/// </summary>
	public const string SHELL = "0 SHELL";

	/// <summary>
	/// Prefix for define up vector
	/// </summary>
	public const string UP_VECTOR = "0 UP_VECTOR";

	/// <summary>
	/// Prefix for define offset vector on attaching
	/// </summary>
	public const string ATTACHING_OFFSET = "0 ATT_OFFSET";

	/// <summary>
	/// Prefix for define offset vector on target
	/// </summary>
	public const string ATTACHING_TARGET = "0 ATT_TARGET";

	/// <summary>
	/// Prefix for define scale of model
	/// </summary>
	public const string PE_SCALE = "0 PE_SCALE";

	/// <summary>
	/// Prefix for define connectivity of model
	/// </summary>
	public const string CONNECTIVITY = "0 PE_CONN";

	/// <summary>
	/// Prefix for define sub file repeating axis, x axis, y axis and z axis
	/// </summary>
	public const string REPEATING = "0 REPEATING";

	/// <summary>
	/// Prefix for referencing a subpart in LDraw studio model
	/// </summary>
	public const string CONVERTED_STUDIO_PART = "0 CONVERTED_STUDIO_PART";

	/// <summary>
	/// Prefix for define a texture asset
	/// </summary>
	public const string PE_TEXTURE = "0 PE_TEXTURE";

	/// <summary>
	/// Prefix for apply a texture
	/// </summary>
	public const string PE_TEX_INFO = "0 PE_TEX_INFO";

	/// <summary>
	/// Prefix for define a local texture path
	/// </summary>
	public const string PE_TEX_PATH = "0 PE_TEX_PATH";

	/// <summary>
	/// Prefix for next applied texture info, apply as shear mapping
	/// </summary>
	public const string PE_TEX_NEXT_INFO_SHEAR = "0 PE_TEX_NEXT_SHEAR";

	/// <summary>
	/// Prefix for next applied texture info, apply as volume mapping
	/// deprecated, use universal mapping instead
	/// </summary>
	public const string PE_TEX_NEXT_INFO_VOLUME = "0 PE_TEX_NEXT_VOLUME";

	/// <summary>
	/// Prefix for UV map string
	/// </summary>
	public const string UV = "0 UV";

	/// <summary>
	/// Prefix for define mirco LDraw model description
	/// </summary>
	public const string DESCRIPTION = "0 Description:";

	/// <summary>
	/// Prefix for define mirco LDraw model friendly name
	/// </summary>
	public const string NAME = "0 Name:";

	/// <summary>
	/// Prefix for define mirco LDraw model author
	/// </summary>
	public const string AUTHOR = "0 Author:";

	/// <summary>
	/// Prefix for define mirco LDraw model type
	/// </summary>
	public const string MODEL_TYPE = "0 ModelType:";

	/// <summary>
	/// Prefix for define PriviNex item number
	/// like: 0 BL_Item_No: 3023 as Plate 1x2 in PriviNex
	/// </summary>
	public const string BL_ITEM_NO = "0 BL_Item_No";
}
