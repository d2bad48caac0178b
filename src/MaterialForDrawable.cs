/*
 * Supplies Unity materials for drawing parts, edges, highlights and connection markers. Most
 * public properties load a resource once, instantiate it, usually tint it, and keep it in a static
 * field, so every caller shares that one instance. GetMaterial and GetMaterialForRenderTexture
 * choose a template by the color's category index and cache one material per color code in
 * separate dictionaries. GetMaterialForConn caches by a string key built from the connection type.
 * The private template properties create a new instance on every access, so the caching is done by
 * the methods that call them.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// MaterialForDrawable.
/// </summary>
public class MaterialForDrawable
{
	/// <summary>
	/// Created on first access and then shared by all callers, so changing its color affects every
	/// edge drawn with it.
	/// </summary>
	public static UnityEngine.Material Edge
	{
		get
		{
			if(s_edge == null){
				s_edge = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForEdge")) as UnityEngine.Material;
				s_edge.color = ColorLibrary.Instance.DefaultEdgeColor;
			}
			return s_edge;
		}
	}

	/// <summary>
	/// A separate instance from Edge with its own color; GetMaterialForEdge picks it for color code
	/// 0.
	/// </summary>
	public static UnityEngine.Material EdgeForBlack
	{
		get
		{
			if(s_edgeForBlack == null){
                s_edgeForBlack = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForEdge")) as UnityEngine.Material;
				s_edgeForBlack.color = ColorLibrary.Instance.DefaultEdgeColorForBlack;
			}
			return s_edgeForBlack;
		}
	}

	public static UnityEngine.Material DisableEdge
	{
		get
		{
			if(s_disableEdge == null){
                s_disableEdge = UnityEngine.Resources.Load("Materials/MaterialForDisableEdge") as UnityEngine.Material;
				s_disableEdge.color = ColorLibrary.Instance.DefaultEdgeColor;
			}
			return s_disableEdge;
		}
	}

    public static UnityEngine.Material TransparentEdge
	{
		get
		{
			if(s_transparentEdge == null){
                s_transparentEdge = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForTransparentEdge")) as UnityEngine.Material;
				s_transparentEdge.color = ColorLibrary.Instance.DefaultTransparentEdgeColor;
			}
			return s_transparentEdge;
		}
	}

	public static UnityEngine.Material ToolEdge
	{
		get
		{
            // Returns the same instance as EdgeForBlack, not a copy.
            return EdgeForBlack;
		}
	}

	public static UnityEngine.Material Punch
	{
		get
		{
			if(s_punch == null){
                // Light grey at a quarter opacity, on the transparent template.
                UnityEngine.Color color = new UnityEngine.Color(0.8f, 0.8f, 0.8f, 0.25f);
                s_punch = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForTransparent")) as UnityEngine.Material;
                s_punch.color = color;
			}
			return s_punch;
		}
	}
	public static UnityEngine.Material PunchEdge
	{
		get
		{
            // Returns the same instance as DisableEdge.
            return DisableEdge;
		}
	}

    public static UnityEngine.Material ShapeInConnMode
    {
        get
        {
            if (s_shapeInConnMode == null)
            {
                s_shapeInConnMode = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForDisableSelection")) as UnityEngine.Material;
                // ShapeInConnMode and DisableSelection load the same resource with the same color
                // and alpha. Each keeps its own instance, so one can be changed without affecting
                // the other.
                var color = ColorLibrary.Instance.GetColorForLDrawCode(19);
                color.a = 0.25f;
                s_shapeInConnMode.color = color;
            }
            return s_shapeInConnMode;
        }
    }

	public static UnityEngine.Material DisableSelection
	{
		get
		{
			if(s_disableSelection == null){
				var color = ColorLibrary.Instance.GetColorForLDrawCode(19);
				color.a = 0.25f;
                s_disableSelection = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForDisableSelection")) as UnityEngine.Material;
                s_disableSelection.color = color;
			}
			return s_disableSelection;
		}
	}
	public static UnityEngine.Material SiblingOfSelected
	{
		get
		{
			if(s_siblingOfSelected == null){
				var color = ColorLibrary.Instance.GetColorForLDrawCode(19);
				// Same base color as DisableSelection but more opaque, and built on a different
				// resource.
				color.a = 0.7f; 
                s_siblingOfSelected = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForSelectedSibling")) as UnityEngine.Material;
                s_siblingOfSelected.color = color;
			}
			return s_siblingOfSelected;
		}
	}

	public static UnityEngine.Material Collision
	{
		get
		{
			if(s_collision == null){
				s_collision = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForSolid")) as UnityEngine.Material;
				s_collision.color = ColorLibrary.Instance.ColorForCollision;
			}
			return s_collision;
		}
	}
    public static UnityEngine.Material TextureOpaque
    {
        get
        {
            if(s_textureOpaque == null)
            {
                s_textureOpaque = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/TextureOpaque")) as UnityEngine.Material;
                // White at 0.3 alpha, the same tint as TextureTransparent.
                s_textureOpaque.color = new UnityEngine.Color(1, 1, 1, 0.3f);
            }
            return s_textureOpaque;
        }
    }

    public static UnityEngine.Material TextureTransparent
    {
        get
        {
            if(s_textureTransparent == null)
            {
                s_textureTransparent = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/TextureTransparent")) as UnityEngine.Material;
                s_textureTransparent.color = new UnityEngine.Color(1, 1, 1, 0.3f);
            }
            return s_textureTransparent;
        }
    }

    public static UnityEngine.Material ColorFace
    {
        get
        {
            if(s_colorFace == null)
            {
                // Left untinted, unlike the other cached materials.
                s_colorFace = UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForColoredVertex")) as UnityEngine.Material;
            }
            return s_colorFace;
        }
    }


	/// <summary>
	/// Both are keyed by color code. GetMaterial fills the first and GetMaterialForRenderTexture
	/// fills the second.
	/// </summary>
	static Dictionary<int, UnityEngine.Material> s_materialMap = new Dictionary<int, UnityEngine.Material>();
	static Dictionary<int, UnityEngine.Material> s_extraMaterialMapForRenderTexture = new Dictionary<int, UnityEngine.Material>();

	/// <summary>
	/// True only for category indices 2 and 4, which GetMaterial maps to the chrome and metallic
	/// templates; a code with no category gives false.
	/// </summary>
	public static bool IsReflectionProbeNeeded( int colorCode )
	{
		bool ret = false;
		var category = ColorLibrary.Instance.GetStudioColorForLDrawCode(colorCode);
		if( category != null )
		{
			int tmp = category.CategoryIndex;
			if( tmp == 2 || tmp == 4 )
			{
				ret = true;
			}
		}
		return ret;
	}//end IsReflectionProbeNeeded

	/// <summary>
	/// Gets the material for the specified color.
	/// </summary>
	/// <returns>The material.</returns>
	/// <param name="colorCode">Color code.</param>
	public static UnityEngine.Material GetMaterial(int colorCode)
	{
		// On a cache hit mat is already set and every branch below leaves it alone, so the cached
		// instance is returned; on a miss a new instance is built and tinted.
		UnityEngine.Material mat = null;
		bool needAddToAll = false;

		if(!s_materialMap.TryGetValue(colorCode, out mat)){
			mat = null;
			needAddToAll =true;
		}

		var category = ColorLibrary.Instance.GetStudioColorForLDrawCode(colorCode);
		if( category != null )
		{
			switch( category.CategoryIndex )
			{
				case 0:
					if(mat == null){ mat = SolidMaterial; }
					break;
				case 1:
					if(mat == null){ mat = TransparentMaterial; }
					break;
				case 2:
					if(mat == null){ mat = ChromeMaterial; }
					break;
				case 3:
					if(mat == null){ mat = PearlMaterial; }
					break;
				case 4:
					if(mat == null){ mat = MetallicMaterial; }
					break;
				case 5:
					if(mat == null){ mat = MilkyMaterial; }
					break;
				case 6:
					if(mat == null){ mat = GlitterMaterial; }
					break;
				case 7:
					// Category 7 picks the speckle template by color code: 133 gets gold, 75 gets
					// copper, and any other code gets silver.
					if( colorCode == 133 )
					{
						if(mat == null){ mat = SpeckleMaterialGold; }
					}
					else if( colorCode == 75 )
					{
						if(mat == null){ mat = SpeckleMaterialCopper; }
					}
					else
					{
						if(mat == null){ mat = SpeckleMaterialSilver; }
					}
					break;
				case 8:
					if(mat == null){ mat = RubberMaterial; }
					break;
				default:
					break;
			}
		}

		// A null category or an index outside 0 to 8 falls back to the solid template.
		if(mat == null){ mat = SolidMaterial; }

		if(needAddToAll)
		{
			// The color is applied only when the material is first cached, so later calls for the
			// same code return it without retinting.
			mat.color = ColorLibrary.Instance.GetColorForLDrawCode(colorCode);
			s_materialMap.Add(colorCode, mat);
		}
        
		return mat;
	}

	/// <summary>
	/// Render textures have their own cache. On a miss the method starts from the material
	/// GetMaterial already cached, if there is one, so for most categories both dictionaries end up
	/// holding the same instance.
	/// </summary>
	public static UnityEngine.Material GetMaterialForRenderTexture(int colorCode)
	{
        UnityEngine.Material mat = null;
		bool needAddToAll = false;

		if(!s_extraMaterialMapForRenderTexture.TryGetValue(colorCode, out mat))
		{
			mat = null;
			needAddToAll =true;
			if( !s_materialMap.TryGetValue(colorCode, out mat))
			{
				mat = null;
			}
		}
		else
		{
			// A hit in the render-texture cache returns at once and skips the category switch.
			return mat;
		}

		var category = ColorLibrary.Instance.GetStudioColorForLDrawCode(colorCode);
		if( category != null )
		{
			switch( category.CategoryIndex )
			{
				case 0:
					if(mat == null){ mat = SolidMaterial; }
					break;
				case 1:
					if(mat == null){ mat = TransparentMaterial; }
					break;
				case 2:
					// Categories 2 and 4 always get a new solid material here, even when
					// GetMaterial cached a chrome or metallic one, so render textures draw them as
					// plain colors.
					mat = SolidMaterial;
					break;
				case 3:
					if(mat == null){ mat = PearlMaterial; }
					break;
				case 4:
					mat = SolidMaterial;
					break;
				case 5:
					if(mat == null){ mat = MilkyMaterial; }
					break;
				case 6:
					if(mat == null){ mat = GlitterMaterial; }
					break;
				case 7:
					if( colorCode == 133 )
					{
						if(mat == null){ mat = SpeckleMaterialGold; }
					}
					else if( colorCode == 75 )
					{
						if(mat == null){ mat = SpeckleMaterialCopper; }
					}
					else
					{
						if(mat == null){ mat = SpeckleMaterialSilver; }
					}
					break;
				case 8:
					if(mat == null){ mat = RubberMaterial; }
					break;
				default:
					break;
			}
		}

		if(mat == null){ mat = SolidMaterial; }

		if(needAddToAll)
		{
			// When mat came from s_materialMap, this also retints that shared instance, with the
			// same color code.
			mat.color = ColorLibrary.Instance.GetColorForLDrawCode(colorCode);
			s_extraMaterialMapForRenderTexture.Add(colorCode, mat);
		}
        
		return mat;
	}

	/// <summary>
	/// Edge materials are not cached per color code, because each property they come from already
	/// holds a single instance.
	/// </summary>
	public static UnityEngine.Material GetMaterialForEdge(int colorCode)
	{
		UnityEngine.Material mat = null;

		var category = ColorLibrary.Instance.GetStudioColorForLDrawCode(colorCode);
		if( category != null )
		{
			switch( category.CategoryIndex )
			{
			case 0:
			case 2:
			case 3:
			case 4:
			case 7:
			case 8:
                    // Color code 0 gets EdgeForBlack; every other code in these categories shares
                    // Edge.
                    if (colorCode == 0)
                    {
                        mat = EdgeForBlack;
                    }
                    else
                    {
                        mat = Edge;
                    }
					break;
			case 1:
			case 5:
			case 6:
                    // Categories 1, 5 and 6, which GetMaterial maps to the transparent, milky and
                    // glitter templates, share TransparentEdge.
                    mat = TransparentEdge;
					break;
			default:
				break;
			}
		}

		// Unknown codes and unlisted categories fall back to Edge.
		if(mat == null){ mat = Edge; }

		return mat;
	}

	/// <summary>
	/// Each access instantiates a new copy of the resource; the dictionaries and the callers above
	/// cache the result.
	/// </summary>
	static UnityEngine.Material SolidMaterial
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForSolid")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material ChromeMaterial
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForChrome")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material TransparentMaterial
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForTransparent")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material PearlMaterial
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForPearl")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material MetallicMaterial
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForMetal")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material RubberMaterial
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForRubber")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material MilkyMaterial
	{
		get
		{
			// Uses the same resource as TransparentMaterial; only the category that selects it is
			// different.
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForTransparent")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material GlitterMaterial
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForGlitter")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material SpeckleMaterialGold
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForSpeckleGold")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material SpeckleMaterialSilver
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForSpeckleSilver")) as UnityEngine.Material;
		}
	}

	static UnityEngine.Material SpeckleMaterialCopper
	{
		get
		{
			return UnityEngine.Object.Instantiate(UnityEngine.Resources.Load("Materials/MaterialForSpeckleCopper")) as UnityEngine.Material;
		}
	}

    /// <summary>
    /// One material per key: the connection name plus an optional _Tool suffix.
    /// </summary>
    static Dictionary<string, UnityEngine.Material> s_materialForConnDic = new Dictionary<string, UnityEngine.Material>();
    /// <summary>
    /// Alpha shared by all non-tool connection markers.
    /// </summary>
    static float s_alphaForConn = 0.545f;
    public static UnityEngine.Material GetMaterialForConn(Connectivity conn, bool isForTool = false)
    {
        UnityEngine.Material mat = null;
        string key;
        UnityEngine.Color color;
        switch (conn.ConnType)
        {
            case PhysicalT.Stud:
                key = "Stud";
                color = new UnityEngine.Color(1f, 0f, 0f, s_alphaForConn);
                break;
            case PhysicalT.Hole:
                key = "Hole";
                color = new UnityEngine.Color(0f, 1f, 1f, s_alphaForConn);
                break;
            case PhysicalT.Axle:
                // An even SubType gives the socket key. For example, an axle with SubType 4 gives
                // Axle_Socket in yellow, and one with SubType 3 gives Axle in blue.
                if (conn.SubType % 2 == 0)
                {
                    key = "Axle_Socket";
                    color = new UnityEngine.Color(1f, 1f, 0f, s_alphaForConn);
                }
                else
                {
                    key = "Axle";
                    color = new UnityEngine.Color(0f, 0f, 1f, s_alphaForConn);
                }
                break;
            case PhysicalT.Slider:
                if (conn.SubType % 2 == 0)
                {
                    key = "Slider_Socket";
                    color = new UnityEngine.Color(1f, 1f, 0.5f, s_alphaForConn);
                }
                else
                {
                    key = "Slider";
                    color = new UnityEngine.Color(0f, 0f, 0.5f, s_alphaForConn);
                }
                break;
            case PhysicalT.Hinge:
                if (conn.SubType % 2 == 0)
                {
                    key = "Hinge_Socket";
                    color = new UnityEngine.Color(0.5f, 0.5f, 1f, s_alphaForConn);
                }
                else
                {
                    key = "Hinge";
                    color = new UnityEngine.Color(0.5f, 0.5f, 0f, s_alphaForConn);
                }
                break;
            case PhysicalT.Ball:
                if (conn.SubType % 2 == 0)
                {
                    key = "Ball_Socket";
                    color = new UnityEngine.Color(0.5f, 1f, 1f, s_alphaForConn);
                }
                else
                {
                    key = "Ball";
                    color = new UnityEngine.Color(0.5f, 0f, 0f, s_alphaForConn);
                }
                break;
            default:
                // Any other ConnType uses the Fixed keys with the same parity rule; Stud and Hole
                // ignore SubType.
                if (conn.SubType % 2 == 0)
                {
                    key = "Fixed_Socket";
                    color = new UnityEngine.Color(1f, 0.5f, 0f, s_alphaForConn);
                }
                else
                {
                    key = "Fixed";
                    color = new UnityEngine.Color(0f, 0.5f, 1f, s_alphaForConn);
                }
                break;
        }

        // Tool markers get their own key and a lower alpha, so they never share a material with
        // normal markers.
        if (isForTool)
        {
            key += "_Tool";
            color.a = 0.2f;
        }

        // The color is computed before the lookup but applied only when the material is first
        // created.
        if (s_materialForConnDic.TryGetValue(key, out mat))
        {
            return mat;
        }

        // Tool markers use the transparent template and normal markers use the solid one.
        if (isForTool)
        {
            mat = TransparentMaterial;
        }
        else
        {
            mat = SolidMaterial;
        }
        mat.color = color;
        s_materialForConnDic.Add(key, mat);

        return mat;
    }


	/// <summary>
	/// Backing fields for the lazy properties above; each stays null until its property is first
	/// read.
	/// </summary>
	static UnityEngine.Material s_edge = null;
	static UnityEngine.Material s_edgeForBlack = null;
	static UnityEngine.Material s_disableEdge = null;
    static UnityEngine.Material s_transparentEdge = null;
	static UnityEngine.Material s_punch = null;
    static UnityEngine.Material s_shapeInConnMode = null;
	static UnityEngine.Material s_disableSelection = null;
	static UnityEngine.Material s_siblingOfSelected = null;
	static UnityEngine.Material s_collision = null;
    static UnityEngine.Material s_textureOpaque = null;
    static UnityEngine.Material s_textureTransparent = null;
    static UnityEngine.Material s_colorFace = null;
}
