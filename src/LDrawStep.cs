/*
 * Holds the primitives of one build step and converts between them and LDraw text. getRangeOfStep
 * finds a step's lines inside a model's range, and initWithLines parses them while tracking BFC
 * winding and INVERTNEXT state. writeWithStepCommand writes the primitives back, followed by a
 * STEP or ROTSTEP terminator chosen from the stored rotation type. ApplyCurrentCameraRotation and
 * ROTSTEP ABS parsing fill the same CameraControlInfo and rotAngle in mirrored forms.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Text;

// a step, which stores LDraw Primitives
public class LDrawStep
{

    public enum StepRotationType
    {
        LDrawStepRotationNone,
        LDrawStepRotationRelative,
        LDrawStepRotationAbsolute,
        LDrawStepRotationAdditive,
        LDrawStepRotationEnd
    }
	
	public delegate void VoidDelegate();
	
	private LDrawModel parentModel;
    private List<LDrawPrimitive> subPrimitives;
    private bool isCertified;	
    private LDrawStep.StepRotationType stepRotationT;
    private Vector3 rotAngle;
	
	public CameraControlInfo CameraControlInfo { get; set; }

	public LDrawStep.VoidDelegate onChangedSubPrimitive;
	
	public LDrawModel ParentModel {
		get {
			return this.parentModel;
		}
		
		set {
			this.parentModel = value;
		}
	}
	
	public void addSubPrimitive(LDrawPrimitive primitive) {
		// The previous owner's observer fires before the primitive is re-parented to this step.
		if ((primitive.ParentStep != null) && (primitive.ParentStep.onChangedSubPrimitive != null))
		{
			primitive.ParentStep.onChangedSubPrimitive ();
		}

		subPrimitives.Add(primitive);
		
		primitive.ParentStep = this;
		
		if (this.onChangedSubPrimitive != null)
		{
			this.onChangedSubPrimitive();
		}
	}
	
	public void insertSubPrimitive(int index, LDrawPrimitive primitive) {
		// A move within the same step does not notify that step twice, and an index at or past the
		// end appends instead of throwing.
		if ((primitive.ParentStep != null) && (primitive.ParentStep  != this)) {
			if(primitive.ParentStep.onChangedSubPrimitive != null)
				primitive.ParentStep.onChangedSubPrimitive();
		}

		if (index >= subPrimitives.Count) {
			subPrimitives.Add (primitive);
		}
		else {
			subPrimitives.Insert (index, primitive);
		}
		primitive.ParentStep = this;
		
		if (this.onChangedSubPrimitive != null)
		{
			this.onChangedSubPrimitive();
		}
	}

	public void removeSubPrimitive(LDrawPrimitive primitive) {
		subPrimitives.Remove (primitive);
		// ParentStep is cleared even when the primitive was not in this list.
		primitive.ParentStep = null;
		
		if (this.onChangedSubPrimitive != null)
		{
			this.onChangedSubPrimitive();
		}
	}
	
	public void clearSubPrimitives() {
		// Unlike removeSubPrimitive, this leaves each primitive's ParentStep pointing here.
		subPrimitives.Clear ();
		
		if (this.onChangedSubPrimitive != null)
		{
			this.onChangedSubPrimitive();
		}
	}

	public List<LDrawPrimitive> SubPrimitives {
		get {
			return this.subPrimitives;
		}
	}
	
	public bool IsCertified {
	    get {
	      return this.isCertified;
	    }
	}
	
	public void ApplyCurrentCameraRotation(OrbitControl orbitControl)
	{
		if(this.CameraControlInfo == null)
			this.CameraControlInfo = new CameraControlInfo();
		
		// Stores the orbit angles both as camera info and as an absolute rotation, mirroring
		// ROTSTEP ABS parsing: fai = 0.5236 radians gives an x angle of about -30 degrees.
		orbitControl.exportTo(this.CameraControlInfo);
		stepRotationT = StepRotationType.LDrawStepRotationAbsolute;
		rotAngle = new Vector3(-this.CameraControlInfo.fai * Mathf.Rad2Deg, this.CameraControlInfo.theta * Mathf.Rad2Deg, 0);
	}
	
	// `constructor
	public LDrawStep() {
		this.subPrimitives = new List<LDrawPrimitive>();
		this.stepRotationT = StepRotationType.LDrawStepRotationNone;
	}
	
	// copy constructor
	public LDrawStep(LDrawStep original)
		: this() {
	    	// The parent model reference is shared, not duplicated.
	    	this.stepRotationT = original.stepRotationT;
		    this.rotAngle = original.rotAngle;
		    this.parentModel = original.parentModel;
		    this.isCertified = original.isCertified;
			
		    foreach (LDrawPrimitive primitive in original.subPrimitives) {
		      LDrawPrimitive copiedPrimitive = null;
		      // we only create LDrawPart, because they can have sub parts...
		      if (primitive is LDrawPart) {
		        copiedPrimitive = new LDrawPart(primitive as LDrawPart);
		      }
		      if (copiedPrimitive != null) {
		        this.addSubPrimitive(copiedPrimitive);
		      }
		    }
  		}

  		public bool initWithLines (string[] strlines) {
  			// Parses every line of the array with the model cache enabled.
  			return this.initWithLines(strlines, new Range(0, strlines.Length), true);
        }
  		
  		// initialize this step with given lines from whole ldraw lines
  		public bool initWithLines(string[] strlines, Range range, bool withCache) 
  		{
  			bool _isToInvert = false;
  			bool _inCW = false;
  			bool _beInversionNext = false;
            string line = null;

			for (int i = range.StartIndex; i <= range.EndIndex; i ++)
			{
				try
				{
					string l = strlines[i];
					
					// Decided from flags left by earlier lines. Under CCW only INVERTNEXT inverts,
					// while under CW everything inverts except the INVERTNEXT target; so CCW plus
					// INVERTNEXT gives true and CW plus INVERTNEXT gives false.
					_isToInvert = _inCW ? (!_beInversionNext) : _beInversionNext;
					if (_inCW) {
						if (_beInversionNext) {
							_isToInvert = false;
						}
					}
					
					// Tabs become spaces and runs of spaces collapse to one, so the Split(' ')
					// token indices in each primitive parser line up.
					line = l.Trim().Replace("  ", " ");
					line = l.Trim().Replace("\t", " ");
					while (line.Contains("  "))
						line = line.Replace("  ", " ");
					// The BFC and ROTSTEP checks must come before the general "0 " branch, or
					// these commands would be stored as comments.
					if (line.StartsWith("0 BFC CERTIFY CW")) {
						_inCW = true;
						this.isCertified = true;
					} else if (line.StartsWith("0 BFC CERTIFY CCW")) {
						_inCW = false;
						this.isCertified = true;
					} else if (line.StartsWith("0 BFC INVERTNEXT")) {
						_beInversionNext = true;
					} else if (line.StartsWith("4")) {
						LDrawQuad quad = new LDrawQuad();
						quad.initWithLine(line);
						this.addSubPrimitive(quad);
						if (_isToInvert) {
							quad.invert();
						}
						_beInversionNext = false;
					} else if (line.StartsWith("3")) {
						LDrawTriangle triangle = new LDrawTriangle();
						triangle.initWithLine(line);
						if (_isToInvert) {
							triangle.invert();
						}
						this.addSubPrimitive(triangle);
						_beInversionNext = false;
					} else if (line.StartsWith("2")) {

						LDrawLine _line = new LDrawLine();
						_line.initWithLine(line);
						this.addSubPrimitive(_line);
						_beInversionNext = false;
					} else if (line.StartsWith("1")) {
						LDrawPart part = new LDrawPart();
						// Parts take the raw INVERTNEXT flag rather than _isToInvert, so CW
						// winding does not invert them. initWithLine may toggle the flag again for
						// a mirrored matrix.
						part.IsInverted = _beInversionNext;
						part.initWithLine(line, withCache);
						this.addSubPrimitive(part);
						_beInversionNext = false;
					} else if (line.StartsWith("0 ROTSTEP")) {
						// Only ABS rotations are kept; REL, ADD and END lines are consumed without
						// storing anything. For "0 ROTSTEP 15 -30 0 ABS", fai becomes -15 degrees
						// and theta -30 degrees, both in radians, rotAngle is (15,-30,0), and the
						// third angle is ignored.
						if (line.EndsWith("ABS")) {
							string[] strs = line.Split(' ');
							this.CameraControlInfo = new CameraControlInfo();
							this.CameraControlInfo.fai = -float.Parse(strs[2]) * Mathf.Deg2Rad;
							this.CameraControlInfo.theta = float.Parse(strs[3]) * Mathf.Deg2Rad;
							this.stepRotationT = StepRotationType.LDrawStepRotationAbsolute;
							this.rotAngle = new Vector3(float.Parse(strs[2]), float.Parse(strs[3]));
						} 
					} else if (line.StartsWith("0 ")) {
						// STEP lines are skipped because writeWithStepCommand emits the terminator
						// itself.
						if(line.StartsWith("0 STEP"))
							continue;

						LDrawComment comment = new LDrawComment ();
						comment.initWithLine (line);
						this.addSubPrimitive (comment);
					} else if (line.StartsWith("5 ")) {
						LDrawConditionalLine conditionalLine = new LDrawConditionalLine();
						conditionalLine.initWithLine(line);
						this.addSubPrimitive(conditionalLine);
					} else if (line.Length > 1) {
						return false;
					}
				}
				catch(Exception e)
				{
					// A line whose parsing throws is logged and skipped. Each branch parses before
					// adding, so the failing primitive is not added, and the loop continues.
					Debug.LogException (e);
					Debug.LogError ("Exception: " + line);
				}
			}

			return true;
		}
		
		// returns a range of a step, from modelRange of LDrawModel
		public static Range getRangeOfStep(string[] lines, Range modelRange, bool isForFirstStep = false) {
			if (modelRange.Length == 0) { return default(Range); }
			int startIndex = modelRange.StartIndex;
			int endIndex = modelRange.EndIndex;
			// For the first step, a terminator on the very first line forms a one-line step.
			// Otherwise the first line is never tested, because the search starts one line later.
			if (isForFirstStep) {
				string line = lines[startIndex];
				if (LDrawStep.lineIsStepTerminator(line) || LDrawStep.lineIsRotationStepTerminator(line)) {
					endIndex = startIndex;
					return new Range(startIndex, endIndex - startIndex + 1);
				}
			}
			// For example, with modelRange covering 10 to 20 and a terminator on 14, the result
			// covers 10 to 14 inclusive; with no terminator, it runs to 20.
			for (int i = startIndex + 1; i <= endIndex; i ++) {
				string line = lines[i];
		        if (LDrawStep.lineIsStepTerminator(line) || LDrawStep.lineIsRotationStepTerminator(line)) {
		          endIndex = i;
		          break;
		        }
			}
			return new Range(startIndex, endIndex - startIndex + 1);
		}

		// line is a step terminator or not
		private static bool lineIsStepTerminator(string originalLine) {
			// A single pass collapses double spaces and trims. Only the first two tokens are
			// compared, so "0 STEP" followed by more words still counts, but "0 STEPS" does not.
			string line = originalLine.Replace("  ", " ").Trim();
			string[] compositions = line.Split(' ');
			if (compositions.Length <= 1) { return false; }
		      if (compositions[0].Equals("0") && compositions[1].Equals("STEP")) {
		        return true;
		      }
			return false;
		}
		
		// line is a rotStep terminator or not
		private static bool lineIsRotationStepTerminator(string originalLine) {
			// Uses the same token test as lineIsStepTerminator, so ROTSTEP matches with any angle
			// arguments.
			string line = originalLine.Replace("  ", " ").Trim();
			string[] compositions = line.Split(' ');
			if (compositions.Length <= 1) { return false; }
		      if (compositions[0].Equals("0") && compositions[1].Equals("ROTSTEP")) {
		        return true;
		      }
			return false;
		}
		
		// write this sub command in file format, which will be
		// "0 ROTSTEP 15.000 -30.000 0.000 ABS"
		public string write(bool withBLId) {
		  // Passing true appends a terminator for every rotation type, so a step with no rotation
		  // ends in "0 STEP".
		  return this.writeWithStepCommand(true, withBLId);
		}
		
		public void write(bool withBLId, StringBuilder stringBuilder) {
		  this.writeWithStepCommand(true, withBLId, stringBuilder);
		}
		
		public string writeWithStepCommand(bool withStepCommand, bool withBLId) {
          StringBuilder stringBuilder = new StringBuilder();
          this.writeWithStepCommand(withStepCommand, withBLId, stringBuilder);
          return stringBuilder.ToString();
        }

        public void writeWithStepCommand(bool withStepCommand, bool withBLId, StringBuilder stringBuilder)
        {
          foreach (LDrawPrimitive subPrimitive in this.subPrimitives)
          {
            subPrimitive.writeToBuilder(withBLId, stringBuilder);
            // Each primitive is followed by CRLF, so a primitive that writes nothing still leaves
            // an empty line.
            stringBuilder.Append("\r\n");
          }
          // Without the step command, only a plain step is left unterminated; any rotation still
          // writes its ROTSTEP line.
          if (!withStepCommand && this.stepRotationT == LDrawStep.StepRotationType.LDrawStepRotationNone)
            return;
          switch (this.stepRotationT)
          {
            case LDrawStep.StepRotationType.LDrawStepRotationNone:
              stringBuilder.AppendFormat("0 {0}\r\n", "STEP");
              break;
            case LDrawStep.StepRotationType.LDrawStepRotationRelative:
              stringBuilder.AppendFormat("0 {0} {1:f3} {2:f3} {3:f3} {4}\r\n", "ROTSTEP", this.rotAngle.x, this.rotAngle.y, this.rotAngle.z, "REL");
              break;
            case LDrawStep.StepRotationType.LDrawStepRotationAbsolute:
              stringBuilder.AppendFormat("0 {0} {1:f3} {2:f3} {3:f3} {4}\r\n", "ROTSTEP", this.rotAngle.x, this.rotAngle.y, this.rotAngle.z, "ABS");
              break;
            case LDrawStep.StepRotationType.LDrawStepRotationAdditive:
              stringBuilder.AppendFormat("0 {0} {1:f3} {2:f3} {3:f3} {4}\r\n", "ROTSTEP", this.rotAngle.x, this.rotAngle.y, this.rotAngle.z, "ADD");
              break;
            case LDrawStep.StepRotationType.LDrawStepRotationEnd:
              stringBuilder.AppendFormat("0 {0} {1}\r\n", "ROTSTEP", "END");
              break;
          }
        }
}
