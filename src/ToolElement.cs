/*
 * Holds one tool entry: an editor part created from a lower-cased file name, an optional sub-part,
 * and display fields. Name, description and icon part name fall back to the part's file name or
 * model description when unset, and give null when there is no part.
 */
using UnityEngine;

public class ToolElement {
	protected string m_name;
	protected string m_desc;
	protected string m_iconSpriteName;
	protected string m_iconPartName;
	protected PEPart m_part;
	protected PEPart m_subPart;

	protected bool m_isLoaded;

	public PEPart Part { get { return m_part; } }

	public PEPart SubPart { get { return m_subPart; } }

	public bool IsLoaded {
		get { return m_isLoaded; }
		set { m_isLoaded = value; }
	}

	public string Name {
		get {
			if ( string.IsNullOrEmpty( m_name ) ) {
				if ( m_part == null ) {
					return null;
				}
				return m_part.FileName;
			}
			return m_name;
		}
	}

	public string Desc {
		get {
			if ( string.IsNullOrEmpty( m_desc ) ) {
				if ( m_part == null ) {
					return null;
				}
				return m_part.Model.Description;
			}
			return m_desc;
		}
	}

	public string PartName {
		get {
			if ( m_part == null ) {
				return null;
			}
			return m_part.FileName;
		}
	}

	public string IconPartName {
		get {
			if ( string.IsNullOrEmpty( m_iconPartName ) ) {
				if ( m_part == null ) {
					return null;
				}
				return m_part.FileName;
			}
			return m_iconPartName;
		}
	}

	public string IconSpriteName {
		get { return m_iconSpriteName; }
	}

	/// <summary>
	/// The main part's file name is lower-cased, but the sub-part's is stored as given. The
	/// sub-part exists only when a name is passed, and IsLoaded starts false.
	/// </summary>
	public ToolElement( string name, string partName, string desc = null, string iconSpriteName = null, string iconPartName = null, string subPartName = null ) {
		m_name = name;
		m_desc = desc;
		m_iconSpriteName = iconSpriteName;
		m_iconPartName = iconPartName;

		m_part = new PEPart();
		m_part.FileName = partName.ToLower();

		if ( !string.IsNullOrEmpty( subPartName ) ) {
			m_subPart = new PEPart();
			m_subPart.FileName = subPartName;
		}

		m_isLoaded = false;
	}
}
