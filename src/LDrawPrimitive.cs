/*
 * Base class for every parsed LDraw line. It holds vertices, a color code and the owning step, and
 * it notifies observers when the color or the hidden flag changes. Subclasses override its default
 * no-op parsing, hit testing and writing. parseFloat is the shared number reader used by the line
 * parsers.
 */
using System;
using System.Text;
using System.Collections;
using UnityEngine;

public abstract class LDrawPrimitive
{
	public delegate void IntDelegate(int colorCode);
	public delegate void VoidDelegate();
	public delegate void LDrawPrimitiveDelegate(LDrawPrimitive primitive);

	public VoidDelegate onColorChanged;
	public VoidDelegate onHideChanged;
	public LDrawPrimitiveDelegate onHideChangedWithPrimitive;
	
	protected Vector3[] vertices;           // length differs for each primitive,
  	protected int colorCode;                // color code for this primitive
  	protected LDrawStep parentStep;
  	
	protected bool isHided;           
	public bool IsHided {
		get {
			return this.isHided;
		}
		set {
			// Observers fire only on an actual change, and the plain observer runs before the one
			// that receives the primitive.
			if (this.isHided != value) {
				this.isHided = value;
				if (this.onHideChanged != null) {
					this.onHideChanged ();
				}
				if (this.onHideChangedWithPrimitive != null) {
					this.onHideChangedWithPrimitive (this);
				}
			}
		}
	}

	public LDrawStep ParentStep {
	  	get {
	    	return this.parentStep;
	  	}
	  	set {
	    	this.parentStep = value;
	  	}
	}
	
	public Vector3[] Vertices {
	  	get {
	    	return this.vertices;
	  	}
	}

	public StudioColor LDrawColor {
		get {
			return ColorLibrary.Instance.GetStudioColorForLDrawCode (this.ColorCode);
		}
	}

	public Color Color {
  		get {
    		return ColorLibrary.Instance.GetColorForLDrawCode(this.ColorCode);
  		}
	}
	
	public int ColorCode {
		get {
			return this.colorCode;
		}
		set {
			// Unlike IsHided, every assignment notifies observers, even with the same code.
			this.colorCode = value;
			if (this.onColorChanged != null) {
		      	this.onColorChanged ();
		    }
		}
	}

	public LDrawPrimitive() {
		this.colorCode = 16;
	}
	
	// copy constructor 
	public LDrawPrimitive(LDrawPrimitive original) : this() {
		// Vector3 is a struct, so the element-wise copy gives the two primitives independent
		// vertex arrays; original.vertices must not be null.
		this.vertices = new Vector3[original.vertices.Length];
		for (int i = 0; i < this.vertices.Length; i++) {
		  this.vertices[i] = original.vertices[i];
		}
		this.ColorCode = original.ColorCode;
	}
	
	// apply vertex transform
	public void applyTransform(Matrix4x4 matrix) {
		for (int i=0; i < this.vertices.Length; i++) {
			this.vertices[i] = matrix.MultiplyPoint3x4(this.vertices[i]);
		}
	}
	
	public virtual bool initWithLine (string line) {
		return true;
	}
	
	// parse and round off the precision
	public static float parseFloat(string str, float precision = 0.00001f)
	{
		// Leading doubled minus signs collapse to one; for example, "--5" and "---5" both become
		// "-5".
		while (str.StartsWith("--"))
			str = str.Substring(1);
		try
		{
			// Rounds to the nearest multiple of precision: 1.234567 gives Round(123456.7) =
			// 123457, times 1e-5, about 1.23457. Text that both parsers reject yields 0.
			return Mathf.Round(float.Parse(str) / precision) * precision;
		}
		catch
		{
			try
			{
				return Mathf.Round((float) double.Parse(str) / precision) * precision;
			}
			catch
			{
				return 0.0f;
			}
		}
	}
	
	// dummy hit test for primitive
    public virtual void hitTest(Ray pickRay, Matrix4x4 transform, Hashtable hits)
	{
	}
	
	// writeToBuilder stuff for file save
    public virtual string write(bool withBLId)
    {
		StringBuilder stringBuilder = new StringBuilder();
		this.writeToBuilder(withBLId, stringBuilder);
		return stringBuilder.ToString();
    }

    public virtual void writeToBuilder(bool withBLId, StringBuilder stringBuilder)
    {
    }
    public abstract void invert();
}
