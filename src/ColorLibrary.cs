/*
 * Holds one shared color table loaded from a tab-separated definition file, translating between
 * LDraw, BL, LDD and studio color codes and supplying Unity Color values for rendering. The
 * private constructor reads the file first and only then groups palette colors into families,
 * because GenerateColorFamily walks the table the loader fills. Lookups answer from dictionaries
 * keyed by code, with fixed fallbacks when a code is missing. GetLDrawColorCodeForCustomColor
 * extends the same tables at run time with new codes for arbitrary hex colors.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One row's cross-reference between the code systems; the same instance is shared by every mapping
/// dictionary the row is registered in.
/// </summary>
public class ColorMappingInfo
{
    public int ldrawColorCode;
    public string ldrawColorName;
    public int blColorId;
    public string blColorName;
    public int lddColorCode;
    public string lddColorName;
}

public class ColorLibrary
{
    /// <summary>
    /// Set to true as soon as loading begins, so it reads true even when the definition file is
    /// missing and the tables stay empty.
    /// </summary>
    private bool m_isLoaded = false;
    private StudioArchiveManager m_studioArchiveManager = null;

    /// <summary>
    /// StudioColor per LDraw code, filled by the loader and by custom colors and read by the
    /// palette family builder.
    /// </summary>
    private Dictionary<int, StudioColor> m_ldrawColorTableByCode;
    /// <summary>
    /// Unity Color per LDraw code built from the row's RGB and alpha; it is added alongside
    /// m_ldrawColorTableByCode in each place a color is registered.
    /// </summary>
    private Dictionary<int, Color> m_colorTableByCode;
    /// <summary>
    /// Lazy cache filled by GetDisableColorForLDrawCode; entries are never removed.
    /// </summary>
    private Dictionary<int, Color> m_disableColorTableByCode;

    /// <summary>
    /// Lower-cased hex string to the code assigned by GetLDrawColorCodeForCustomColor, so the same
    /// color written in any letter case reuses one code.
    /// </summary>
    private Dictionary<string, int> m_CustomColorToCode;

    /// <summary>
    /// The loader creates these four dictionaries anew; in the "o" branch the first row claiming a
    /// key keeps it.
    /// </summary>
    public Dictionary<int, ColorMappingInfo> m_colorMappingMapFromLDD;
    public Dictionary<int, ColorMappingInfo> m_colorMappingMapFromLDraw;
    public Dictionary<int, ColorMappingInfo> m_colorMappingMapFromBL;
    public Dictionary<int, ColorMappingInfo> m_colorMappingMapFromStudio;

    private Color m_ColorForCollision = new Color(0.5f, 0f, 0f, 0.1f);
    private Color m_DefaultDisableColor = new Color(1f, 1f, 1f, 0.1f);

    private Color m_DefaultEdgeColor = new Color(0.3f, 0.3f, 0.3f, 0.35f);
    private Color m_DefaultEdgeColorForBlack = new Color(0.5f, 0.5f, 0.5f, 0.35f);
    private Color m_DefaultTransparentEdgeColor = new Color(0.2f, 0.2f, 0.2f, 0.0f);

    // colors used for material colors
    private Color m_Cyan = Color.cyan;
    private Color m_LightCyan = new Color(0.35f, 1f, 1f, 1f);

    private Color m_ligthMagenta = new Color(1f, 0.27f, 1f, 1f);

    private Color m_Green = Color.green;
    private Color m_Red = Color.red;
    private Color m_White = Color.white;

    /// <summary>
    /// Palette colors per family, plus an All entry, built once by GenerateColorFamily.
    /// </summary>
    private Dictionary<StudioColor.ColorFamilyT, List<StudioColor>> m_colorFamilyDic;

    public bool IsLoaded
    {
        get { return m_isLoaded; }
    }

    public Color ColorForCollision
    {
        get { return m_ColorForCollision; }
    }

    public Color DefaultDisableColor
    {
        get { return m_DefaultDisableColor; }
    }

    public Color DefaultEdgeColor
    {
        get { return m_DefaultEdgeColor; }
        set { m_DefaultEdgeColor = value; }
    }

    public Color DefaultEdgeColorForBlack
    {
        get { return m_DefaultEdgeColorForBlack; }
        set { m_DefaultEdgeColorForBlack = value; }
    }

    public Color DefaultTransparentEdgeColor
    {
        get { return m_DefaultTransparentEdgeColor; }
        set { m_DefaultTransparentEdgeColor = value; }
    }

    public Color Cyan
    {
        get { return m_Cyan; }
    }

    public Color LightCyan
    {
        get { return m_LightCyan; }
    }

    public Color LightMagenta
    {
        get { return m_ligthMagenta; }
    }

    public Color Green
    {
        get { return m_Green; }
    }

    public Color Red
    {
        get { return m_Red; }
    }

    public Color White
    {
        get { return m_White; }
    }

    /// <summary>
    /// Order matters: GenerateColorFamily reads m_ldrawColorTableByCode, so the definitions must be
    /// loaded first, and a missing file leaves every family list empty.
    /// </summary>
    private ColorLibrary()
    {
        m_studioArchiveManager = StudioArchiveManager.Instance;
        m_ldrawColorTableByCode = new Dictionary<int, StudioColor>();
        m_colorTableByCode = new Dictionary<int, Color>();
        m_disableColorTableByCode = new Dictionary<int, Color>();
        m_colorFamilyDic = new Dictionary<StudioColor.ColorFamilyT, List<StudioColor>>();
        m_CustomColorToCode = new Dictionary<string, int>();

        LoadColorDefinitionFromLocal();

        GenerateColorFamily();
    }

    /// <summary>
    /// Creates the instance on first access under syncRoot, so concurrent first calls build only
    /// one library; the lock is taken on every access, not just the first.
    /// </summary>
    public static ColorLibrary Instance
    {
        get 
        {
            lock (syncRoot)
            {
                if (s_instance == null)
                    s_instance = new ColorLibrary();
            }
            return s_instance; 
        }
    }

    /// <summary>
    /// Maps the nine known category names, compared exactly and case-sensitively, to 0..8 and
    /// everything else to 100. The loader drops rows whose category gives 100, and the family sort
    /// uses the index to order categories. A null name throws.
    /// </summary>
    public static int IndexOfCategoryName(string name)
    {
        if (name.Equals("Solid Colors") == true)
        {
            return 0;
        }
        else if (name.Equals("Transparent Colors") == true)
        {
            return 1;
        }
        else if (name.Equals("Chrome Colors") == true)
        {
            return 2;
        }
        else if (name.Equals("Pearl Colors") == true)
        {
            return 3;
        }
        else if (name.Equals("Metallic Colors") == true)
        {
            return 4;
        }
        else if (name.Equals("Milky Colors") == true)
        {
            return 5;
        }
        else if (name.Equals("Glitter Colors") == true)
        {
            return 6;
        }
        else if (name.Equals("Speckle Colors") == true)
        {
            return 7;
        }
        else if (name.Equals("Rubber Colors") == true)
        {
            return 8;
        }

        return 100;
    }

    /// <summary>
    /// Returns the table color of one representative LDraw code per hue family, so it falls back to
    /// black if that code isn't loaded; Neutral, All and any other value give Color.clear.
    /// </summary>
    public Color GetColorForFamily(StudioColor.ColorFamilyT type)
    {
        switch (type)
        {
            case StudioColor.ColorFamilyT.Magenta:
                return GetColorForLDrawCode(26);

            case StudioColor.ColorFamilyT.Red:
                return GetColorForLDrawCode(4);

            case StudioColor.ColorFamilyT.Orange:
                return GetColorForLDrawCode(25);

            case StudioColor.ColorFamilyT.Yellow:
                return GetColorForLDrawCode(14);

            case StudioColor.ColorFamilyT.Green:
                return GetColorForLDrawCode(2);

            case StudioColor.ColorFamilyT.Cyan:
                return GetColorForLDrawCode(322);

            case StudioColor.ColorFamilyT.Blue:
                return GetColorForLDrawCode(1);

            case StudioColor.ColorFamilyT.Violet:
                return GetColorForLDrawCode(85);
        }

        return Color.clear;
    }

    /// <summary>
    /// Builds m_colorFamilyDic from palette-visible colors: an All list plus one list per family in
    /// familyList. A color can land in several family lists, because IsInColorFamily decides
    /// membership for each family separately. It uses Add, so a second call would throw on the
    /// existing keys.
    /// </summary>
    private void GenerateColorFamily()
    {
        List<StudioColor.ColorFamilyT> familyList = new List<StudioColor.ColorFamilyT>();
        familyList.Add(StudioColor.ColorFamilyT.Neutral);
        familyList.Add(StudioColor.ColorFamilyT.Magenta);
        familyList.Add(StudioColor.ColorFamilyT.Red);
        familyList.Add(StudioColor.ColorFamilyT.Orange);
        familyList.Add(StudioColor.ColorFamilyT.Yellow);
        familyList.Add(StudioColor.ColorFamilyT.Green);
        familyList.Add(StudioColor.ColorFamilyT.Cyan);
        familyList.Add(StudioColor.ColorFamilyT.Blue);
        familyList.Add(StudioColor.ColorFamilyT.Violet);

        List<StudioColor> allcolorList = new List<StudioColor>();
        foreach (StudioColor color in m_ldrawColorTableByCode.Values)
        {
            if (color.IsShowOnColorPalette)
            {
                allcolorList.Add(color);
            }
        }
        // The All list orders by CategoryIndex, then alphabetically by ColorName.
        allcolorList.Sort((x, y) =>
        {
            int result = x.CategoryIndex - y.CategoryIndex;
            if (result != 0)
            {
                return result;
            }

            return x.ColorName.CompareTo(y.ColorName);
        });

        m_colorFamilyDic.Add(StudioColor.ColorFamilyT.All, allcolorList);

        // Each family rescans the whole table, so the cost is the number of families times the
        // number of colors.
        foreach (StudioColor.ColorFamilyT family in familyList)
        {
            List<StudioColor> colorList = new List<StudioColor>();
            m_colorFamilyDic.Add(family, colorList);

            foreach (StudioColor color in m_ldrawColorTableByCode.Values)
            {
                if (color.IsShowOnColorPalette && color.IsInColorFamily(family))
                {
                    colorList.Add(color);
                }
            }

            // Family lists order by category position from IndexOfCategoryName, then by ascending
            // brightness. For example, two Solid Colors entries with brightness 0.2 and 0.8 sort
            // with 0.2 first, and any Transparent Colors entry follows both whatever its
            // brightness.
            colorList.Sort((x, y) =>
            {
                int result = IndexOfCategoryName(x.CategoryName) - IndexOfCategoryName(y.CategoryName);
                if (result < 0)
                {
                    return -1;
                }
                else if (result > 0)
                {
                    return 1;
                }

                float bx = x.Brightness;
                float by = y.Brightness;

                if (bx == by)
                {
                    return 0;
                }
                else if (bx > by)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            });
        }
    }

    /// <summary>
    /// Reads the definition file row by row into the mapping and color tables. Returns false only
    /// when the file doesn't exist; rows that fail to parse are logged and skipped, so true does
    /// not mean every row loaded.
    /// </summary>
    private bool LoadColorDefinitionFromLocal()
    {
        m_isLoaded = true;

        m_colorMappingMapFromLDD = new Dictionary<int, ColorMappingInfo>();
        m_colorMappingMapFromBL = new Dictionary<int, ColorMappingInfo>();
        m_colorMappingMapFromLDraw = new Dictionary<int, ColorMappingInfo>();
        m_colorMappingMapFromStudio = new Dictionary<int, ColorMappingInfo>();

        string definitionFileName = StudioPathInfoManager.MappingInfoDirectory + "StudioColorDefinition.txt";

        if (m_studioArchiveManager.Exists(definitionFileName) == false)
        {
            return false;
        }

        string[] lines = m_studioArchiveManager.ReadAllLines(definitionFileName);
        // Starts at 1 to skip the header row. A row with fewer than 13 tab-separated fields throws
        // IndexOutOfRangeException inside the try and is skipped.
        for (int i = 1; i < lines.Length; ++i)
        {
            string line = lines[i];
            string[] s = line.Split('\t');

            try
            {
                int studioColorCode = Int32.Parse(s[0]);

                int blColorId;
                // Empty BL and LDD columns become 0. The studio and LDraw columns have no such
                // default, so an empty value there makes Int32.Parse throw and the row is skipped.
                if (string.IsNullOrEmpty(s[1]))
                {
                    blColorId = 0;
                }
                else
                {
                    blColorId = Int32.Parse(s[1]);
                }

                int ldrawColorCode = Int32.Parse(s[2]);

                int lddColorCode;
                if (!string.IsNullOrEmpty(s[3]))
                {
                    lddColorCode = Int32.Parse(s[3]);
                }
                else
                {
                    lddColorCode = 0;
                }

                string colorName = s[4];
                string ldrawColorName = s[6];
                string blColorName = s[5];
                string lddColorName = s[7];

                string hexRGB = s[8];
                float alpha = float.Parse(s[9]);

                string categoryName = s[10];
                int colorGroupIndex = Int32.Parse(s[11]);

                // The rule is lower-cased, so "O" or "FROM_BL" match the same as their lower-case
                // forms.
                string rule = s[12].ToLower();

                ColorMappingInfo mappingInfo = new ColorMappingInfo();
                mappingInfo.blColorId = blColorId;
                mappingInfo.blColorName = blColorName;
                mappingInfo.ldrawColorCode = ldrawColorCode;
                mappingInfo.ldrawColorName = ldrawColorName;
                mappingInfo.lddColorCode = lddColorCode;
                mappingInfo.lddColorName = lddColorName;

                StudioColor color = new StudioColor();
                color.LDrawColorCode = studioColorCode;
                color.BLColorID = blColorId;
                color.LDrawColorCode = ldrawColorCode;
                color.LDDColorCode = lddColorCode;
                color.ColorName = colorName;
                color.setRGBByHexString(hexRGB);
                color.Alpha = alpha;
                color.CategoryName = categoryName;
                color.ColorGroupIndex = colorGroupIndex;

                // Rows with an unrecognized category are dropped after parsing, before any map is
                // touched.
                if (IndexOfCategoryName(categoryName) == 100)
                {
                    continue;
                }

                // For "o" rows, palette visibility follows the sign of the studio code. Each map
                // keeps the first row that claims a key, so later duplicates are passed over
                // without error. An empty BL column still registers here under BL id 0.
                if (rule.Equals("o") == true)
                {
                    if (studioColorCode >= 0)
                    {
                        color.IsShowOnColorPalette = true;
                    }
                    else
                    {
                        color.IsShowOnColorPalette = false;
                    }

                    if (m_colorMappingMapFromLDraw.ContainsKey(ldrawColorCode) == false)
                    {
                        m_colorMappingMapFromLDraw.Add(ldrawColorCode, mappingInfo);
                    }

                    if (m_colorMappingMapFromBL.ContainsKey(blColorId) == false)
                    {
                        m_colorMappingMapFromBL.Add(blColorId, mappingInfo);
                    }

                    // LDD codes of 0 or below are not mapped in this branch.
                    if (lddColorCode > 0 && m_colorMappingMapFromLDD.ContainsKey(lddColorCode) == false)
                    {
                        m_colorMappingMapFromLDD.Add(lddColorCode, mappingInfo);
                    }

                    if (m_colorMappingMapFromStudio.ContainsKey(studioColorCode) == false)
                    {
                        m_colorMappingMapFromStudio.Add(studioColorCode, mappingInfo);
                    }

                    if (m_ldrawColorTableByCode.ContainsKey(ldrawColorCode) == false)
                    {
                        m_ldrawColorTableByCode.Add(color.LDrawColorCode, color);
                    }

                    if (m_colorTableByCode.ContainsKey(ldrawColorCode) == false)
                    {
                        m_colorTableByCode.Add(color.LDrawColorCode, new Color(color.RGBValue[0], color.RGBValue[1], color.RGBValue[2], color.Alpha));
                    }
                }
                else
                {
                    // Any other rule is a comma list of flags. Unknown tokens are ignored, and a
                    // token with surrounding spaces won't match. For example "from_bl,to_lego"
                    // keeps the row out of the LDraw and studio tables, adds it to the BL map if
                    // its BL id is non-zero, and leaves it out of the LDD map.
                    string[] rules = rule.Split(',');
                    bool ruleFromLego = false;
                    bool ruleFromBL = false;
                    bool ruleToLego = false;
                    bool ruleToBL = false;
                    bool ruleIgnore = false;
                    foreach (string r in rules)
                    {
                        if (r == "from_lego")
                        {
                            ruleFromLego = true;
                        }
                        else if (r == "from_bl")
                        {
                            ruleFromBL = true;
                        }
                        else if (r == "to_lego")
                        {
                            ruleToLego = true;
                        }
                        else if (r == "to_bl")
                        {
                            ruleToBL = true;
                        }
                        else if (r == "ignore")
                        {
                            ruleIgnore = true;
                        }
                    }

                    if (color.IsShowOnColorPalette == true)
                    {
                        color.IsShowOnColorPalette = !ruleIgnore;
                    }

                    // Without from_lego or from_bl, the row becomes the entry for its LDraw code.
                    // These Add calls don't check for an existing key, so a repeated code throws
                    // and the catch logs the row, while maps already filled for that row keep
                    // their entries.
                    if (!ruleFromLego && !ruleFromBL)
                    {
                        m_colorMappingMapFromLDraw.Add(ldrawColorCode, mappingInfo);

                        if (!m_colorMappingMapFromStudio.ContainsKey(studioColorCode))
                        {
                            m_colorMappingMapFromStudio.Add(studioColorCode, mappingInfo);
                        }

                        m_ldrawColorTableByCode.Add(color.LDrawColorCode, color);

                        m_colorTableByCode.Add(color.LDrawColorCode, new Color(color.RGBValue[0], color.RGBValue[1], color.RGBValue[2], color.Alpha));
                    }

                    // The BL and LDD maps in this branch skip zero ids, and their Adds are
                    // likewise unchecked.
                    if (blColorId != 0 && !ruleToBL)
                    {
                        m_colorMappingMapFromBL.Add(blColorId, mappingInfo);
                    }

                    if (lddColorCode != 0 && !ruleToLego)
                    {
                        m_colorMappingMapFromLDD.Add(lddColorCode, mappingInfo);
                    }
                }
            }
            catch (Exception e)
            {
                // Parse and duplicate-key failures land here; the offending line is logged after
                // the exception so it can be found in the file.
                Debug.Log(e);
                Debug.Log(line);
                continue;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the color with alpha 0.1, computed once per code and cached. An unknown code gets
    /// mid gray (0.5, 0.5, 0.5, 0.1), and that gray stays cached for the code.
    /// </summary>
    public Color GetDisableColorForLDrawCode(int code)
    {
        if (!m_disableColorTableByCode.ContainsKey(code))
        {
            if (!m_colorTableByCode.ContainsKey(code))
            {
                m_disableColorTableByCode[code] = new Color(0.5f, 0.5f, 0.5f, 0.1f);
            }
            else
            {
                Color color = new Color(m_colorTableByCode[code].r, m_colorTableByCode[code].g, m_colorTableByCode[code].b, 0.1f);
                m_disableColorTableByCode[code] = color;
            }
        }
        return m_disableColorTableByCode[code];
    }

    /// <summary>
    /// Falls back to the entry for code 0, and returns null when code 0 is missing too.
    /// </summary>
    public StudioColor GetStudioColorForLDrawCode(int code)
    {
        StudioColor color;
        if (m_ldrawColorTableByCode.TryGetValue(code, out color))
        {
            return color;
        }
        m_ldrawColorTableByCode.TryGetValue(0, out color);
        return color;
    }

    /// <summary>
    /// Unknown codes give black rather than throwing.
    /// </summary>
    public Color GetColorForLDrawCode(int code)
    {
        Color color;
        if (m_colorTableByCode.TryGetValue(code, out color))
        {
            return color;
        }
        return Color.black;
    }

    /// <summary>
    /// Reverse lookup by a linear scan with exact component equality, so a color that differs by
    /// rounding matches nothing and -1 comes back. Codes 16 and 24 are never returned. If several
    /// codes share the color, the first one the dictionary enumerates wins.
    /// </summary>
    public int GetLDrawCodeForColor(Color color)
    {
        foreach (KeyValuePair<int, Color> pair in m_colorTableByCode)
        {
            if (pair.Value.Equals(color) && pair.Key != 16 && pair.Key != 24)
            {
                return pair.Key;
            }
        }
        return -1;
    }


    /// <summary>
    /// Returns the dictionary's live Values collection, so custom colors added later appear in it,
    /// and adding one while it is being enumerated makes the enumerator throw.
    /// </summary>
    public ICollection GetLDrawColors()
    {
        return m_ldrawColorTableByCode.Values;
    }

    /// <summary>
    /// Returns a stable code for a hex color string, creating a Solid Colors entry on first use.
    /// The new code is the current StudioColor.CustomColor value, which is then decremented, so
    /// each new custom color gets a distinct code. A string that fails to parse is logged and still
    /// registered, with whatever RGB the fresh StudioColor holds. Custom colors enter the color
    /// tables but not the families or the mapping maps.
    /// </summary>
    public int GetLDrawColorCodeForCustomColor(string rgbValue)
    {
        int colorCode = 0;
        string key = rgbValue.ToLower();
        if(m_CustomColorToCode.TryGetValue(key, out colorCode))
        {
            return colorCode;
        }

        colorCode = StudioColor.CustomColor--;
        StudioColor color = new StudioColor();
        try
        {
            color.setRGBByHexString(rgbValue);
        }
        catch(Exception e)
        {
            Debug.LogException(e);
        }
        
        color.Alpha = 1f;
        color.LDrawColorCode = colorCode;
        color.ColorName = rgbValue;
        color.CategoryName = "Solid Colors";
        m_CustomColorToCode.Add(key, colorCode);

        m_ldrawColorTableByCode.Add(colorCode, color);
        m_colorTableByCode.Add(color.LDrawColorCode, new Color(color.RGBValue[0], color.RGBValue[1], color.RGBValue[2], color.Alpha));

        return colorCode;
    }

    /// <summary>
    /// Codes 16 and 24 get the fixed values -1 and -2 before any lookup. Other codes return the
    /// mapped BL id, or 0 when unmapped. LDrawTriangle.writeToBuilder writes these results directly
    /// into its output.
    /// </summary>
    public int GetBLColorIdFromLDrawId(int ldrawColorCode)
    {
        if (ldrawColorCode == 16)
        {
            return -1;
        }

        if (ldrawColorCode == 24)
        {
            return -2;
        }

        ColorMappingInfo m;
        if (m_colorMappingMapFromLDraw.TryGetValue(ldrawColorCode, out m))
        {
            return m.blColorId;
        }

        return 0;
    }

    /// <summary>
    /// Unmapped BL ids return -1, unlike the 0 that GetBLColorIdFromLDrawId gives for a miss.
    /// </summary>
    public int GetLDrawColorCodeFromBLId(int blColorId)
    {
        ColorMappingInfo m;
        if (m_colorMappingMapFromBL.TryGetValue(blColorId, out m))
        {
            return m.ldrawColorCode;
        }
        return -1;
    }

    /// <summary>
    /// LDD code 0 is never added as a key by the loader, so looking it up always returns -1.
    /// </summary>
    public int GetLDrawColorCodeFromLDDId(int lddColorId)
    {
        ColorMappingInfo m;
        if (m_colorMappingMapFromLDD.TryGetValue(lddColorId, out m))
        {
            return m.ldrawColorCode;
        }
        return -1;
    }

    public Dictionary<StudioColor.ColorFamilyT, List<StudioColor>> ColorFamilyDic
    {
        get { return m_colorFamilyDic; }
    }
    /// <summary>
    /// Created lazily by Instance; syncRoot guards that creation.
    /// </summary>
    private static ColorLibrary s_instance = null;
    private static System.Object syncRoot = new System.Object();

}
