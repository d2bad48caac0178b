/*
 * Holds what one table cell shows: its text, icon sprite, texture or part, its sort value and its
 * layout. Each constructor picks the cell type from the kind of value passed in. SBTable
 * overwrites Width, Alignment and Height from the column header when it builds the cell, and an
 * Image cell with no Texture gets one generated from Part. Number columns sort by ValueForSorting,
 * which the constructors never set, so callers must set it separately.
 */
using UnityEngine;

public class SBTable_CellData
{
  /// <summary>
  /// Cells are centered until SBTable copies in the column's alignment.
  /// </summary>
  private NGUIText.Alignment mAlignment = NGUIText.Alignment.Center;
  private SBTable.CellType mCellType;
  private double mValueForSorting;
  private string mText;
  private string mSpriteName;
  private Texture mTexture;
  private int mWidth;
  private int mHeight;
  private bool mIsEditable;
  private bool mIsBoolValue;
  private PEPart m_part;

  public string LinkUrl { get; set; }

  public PEPart Part
  {
    get
    {
      return this.m_part;
    }
    set
    {
      this.m_part = value;
    }
  }

  public bool IsBoolValue
  {
    get
    {
      return this.mIsBoolValue;
    }
    set
    {
      this.mIsBoolValue = value;
    }
  }

  public bool IsEditable
  {
    get
    {
      return this.mIsEditable;
    }
    set
    {
      this.mIsEditable = value;
    }
  }

  public string SpriteName
  {
    get
    {
      return this.mSpriteName;
    }
    set
    {
      this.mSpriteName = value;
    }
  }

  public double ValueForSorting
  {
    get
    {
      return this.mValueForSorting;
    }
    set
    {
      this.mValueForSorting = value;
    }
  }

  public int Width
  {
    get
    {
      return this.mWidth;
    }
    set
    {
      this.mWidth = value;
    }
  }

  public int Height
  {
    get
    {
      return this.mHeight;
    }
    set
    {
      this.mHeight = value;
    }
  }

  public SBTable.CellType CellType
  {
    get
    {
      return this.mCellType;
    }
    set
    {
      this.mCellType = value;
    }
  }

  public string Text
  {
    get
    {
      return this.mText;
    }
    set
    {
      this.mText = value;
    }
  }

  public Texture Texture
  {
    get
    {
      return this.mTexture;
    }
    set
    {
      this.mTexture = value;
    }
  }

  public NGUIText.Alignment Alignment
  {
    get
    {
      return this.mAlignment;
    }
    set
    {
      this.mAlignment = value;
    }
  }

  public SBTable_CellData(string text)
  {
    this.mText = text;
    this.mCellType = SBTable.CellType.Text;
  }

  public SBTable_CellData(string text, string spriteName)
  {
    this.mText = text;
    this.mSpriteName = spriteName;
    this.mCellType = SBTable.CellType.TextWithIcon;
  }

  /// <summary>
  /// Only Text is filled, through float.ToString, which formats with the current culture.
  /// </summary>
  public SBTable_CellData(float number)
  {
    this.mText = number.ToString() ?? "";
    this.CellType = SBTable.CellType.Number;
  }

  /// <summary>
  /// The texture is kept as given; SBTable generates one only when this is null.
  /// </summary>
  public SBTable_CellData(Texture texture)
  {
    this.mTexture = texture;
    this.mCellType = SBTable.CellType.Image;
  }
}
