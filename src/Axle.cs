/// <summary>
/// Models one linear connector on a part: an axle, bar, pin, clip, round hole or socket, told apart
/// by the base subtype. It decides whether and where two such connectors can join. State is read
/// either from a space-separated text line or from a binary stream, each after the base class
/// parses its own part, and write and writeBytes emit the same five values in the same order.
/// isConnectable holds the subtype pairing table, the rotation and transform checks add direction
/// tests on top of it, and getProjectedDistance finds how far along the target's direction this
/// connector may sit, honouring caps and grabbing flags. getTransformMatrixForConnection chains
/// rotation choice, screen-depth placement, projected distance and grid snapping into a candidate
/// transform.
/// </summary>
public class Axle : Connectivity {
	private bool	isStartCapped;
	private bool	isEndCapped;
	/// <summary>
	/// Held in internal units. The text form stores it divided by 25, so a text value of 2 loads as
	/// 50 and write turns it back into 2.
	/// </summary>
	private float	length;
	private bool	isGrabbing;
	private bool	isRequrireGrabbing;
	/// <summary>
	/// Not read from the data: both parsers derive it from the subtype, and the copy constructor
	/// copies it.
	/// </summary>
	private bool	isCrossType;
	
	/// <summary>
	/// Cached cast of the base subtype, set at the end of both parsers and read by the Technic pin
	/// snapping branch in getTransformMatrixForConnection.
	/// </summary>
	private AxleT	axleType;
	
	public bool IsCrossType {
		get { return isCrossType; }
	}

	public bool IsStartCapped {
		get { return isStartCapped; }
		set { isStartCapped = value; }
	}

	public bool IsEndCapped {
		get { return isEndCapped; }
		set { isEndCapped = value; }
	}
	
	public override float Length {
		get { return length; }
		set { length = value; }
	}

	public bool IsGrabbing {
		get { return isGrabbing; }
	}

	public bool IsRequireGrabbing {
		get { return isRequrireGrabbing; }
		set { isRequrireGrabbing = value; }
	}

	/// <summary>
	/// Leaves ConnType and axleType at their defaults; only the string and binary constructors set
	/// ConnType to Axle.
	/// </summary>
	public Axle() : base() {
		isStartCapped	= false;
		isEndCapped		= false;
		length			= 0.0f;
		isGrabbing		= false;
		isRequrireGrabbing = false;
		isCrossType		= false;
	}

	/// <summary>
	/// ConnType is set first, then the base parser consumes the leading tokens and parseString
	/// reads the five Axle values that follow them.
	/// </summary>
	public Axle( string line ) : base() {
		ConnType = PhysicalT.Axle;
		parseString( line );
	}

	public Axle( Axle original ) : base( original ) {
		isStartCapped	= original.isStartCapped;
		isEndCapped		= original.isEndCapped;
		length			= original.length;
		isGrabbing		= original.isGrabbing;
		isRequrireGrabbing = original.isRequrireGrabbing;
		isCrossType		= original.isCrossType;
		axleType		= original.axleType;
	}
	
	public Axle( System.IO.BinaryReader br ) : base() {
		ConnType = PhysicalT.Axle;
		parseBytes( br );
	}

	/// <summary>
	/// Reads the base fields first, then exactly the five values writeBytes emits: two cap
	/// booleans, the length float and the two grabbing booleans. If the order changes on one side
	/// only, data written by the other side is read into the wrong fields.
	/// </summary>
	private void parseBytes( System.IO.BinaryReader br ) {
		base.parseBytes( br );
		
		isStartCapped = br.ReadBoolean();
		isEndCapped = br.ReadBoolean();
		//default scale for the axle
		length = br.ReadSingle();
		isGrabbing = br.ReadBoolean();
		isRequrireGrabbing = br.ReadBoolean();

		// HalfCross counts as a cross type, in binary form and in the text parser below alike.
		if(subType == (int)AxleT.Cross ||
			subType == (int)AxleT.HalfCross ||
			subType == (int)AxleT.TiltHalfCross) {
			isCrossType = true;
		} else {
			isCrossType = false;
		}
		axleType = (AxleT)subType;
	}
	
	/// <summary>
	/// The base parser's return value plus one is where the Axle values start. For example, if the
	/// base returns 10, tokens 11 to 15 are start cap, end cap, length, grabbing and
	/// require-grabbing. An integer equal to 1 means true and any other integer means false, while
	/// a missing or non-numeric token makes int.Parse or float.Parse throw.
	/// </summary>
	private int parseString( string line ) {
		int indexNext = base.parseString( line ); 
		
		string[] tokens = line.Split(' ');
		int paramStartIndex = indexNext + 1;
		
		//scale must be included to have correct default value
		isStartCapped	= ( int.Parse(tokens[paramStartIndex + 0]) == 1 );
		isEndCapped		= ( int.Parse(tokens[paramStartIndex + 1]) == 1 );
		//default scale for axle part
		length			= (float.Parse(tokens[paramStartIndex + 2])*25f);
		isGrabbing		= ( int.Parse(tokens[paramStartIndex + 3]) == 1 );
		isRequrireGrabbing = ( int.Parse(tokens[paramStartIndex + 4]) == 1 );
		
		if(subType == (int)AxleT.Cross || subType == (int)AxleT.HalfCross || subType == (int)AxleT.TiltHalfCross) {
			isCrossType = true;
		} else {
			isCrossType = false;
		}
		axleType = (AxleT)subType;

		return 0;
	}

    /// <summary>
    /// Pairing table keyed by this connector's subtype: the pair is accepted only when the other
    /// subtype is listed under this one. For example, an Axle accepts a RoundHole and a RoundHole
    /// accepts an Axle. A null connector, any other ConnType, or a subtype with no case returns
    /// false.
    /// </summary>
    override public bool isConnectable(IConnectivity conn) {
        if (conn == null || conn.ConnType != PhysicalT.Axle) {
            return false;
        }
        
        AxleT otherAxle = (AxleT)conn.SubType;
        switch ((AxleT)this.SubType) {
            case AxleT.Axle:
            case AxleT.AxleWidthGuard:
                if (otherAxle == AxleT.TechnicPinSocket ||
                    otherAxle == AxleT.AxleSocket ||
                    otherAxle == AxleT.RoundHole ||
					otherAxle == AxleT.TechnicPinSocket) {
                    return true;
                }
                break;
                
			case AxleT.AxleSocket:
				if (otherAxle == AxleT.Axle ||
					otherAxle == AxleT.AxleWidthGuard ||
					otherAxle == AxleT.Bar ||
					otherAxle == AxleT.BarWithPinSocket) {
					return true;
				}
                break;

            case AxleT.Bar:
                if (otherAxle == AxleT.Clip ||
                    otherAxle == AxleT.AxleSocket ||
                    otherAxle == AxleT.TechnicPin) {
                    return true;
                }
                break;
                
            case AxleT.BarForRoundHole:
                if (otherAxle == AxleT.RoundHole) {
                    return true;
                }
                break;
                
            case AxleT.BarWithPinSocket:
                if (otherAxle == AxleT.Clip ||
                    otherAxle == AxleT.AxleSocket ||
                    otherAxle == AxleT.TechnicPin ||
                    otherAxle == AxleT.Pin) {
                    return true;
                }
                break;
                
            case AxleT.Clip:
                if (otherAxle == AxleT.Bar ||
                    otherAxle == AxleT.BarWithPinSocket) {
                    return true;
                }
                break;
                
            case AxleT.Pin:
				if (otherAxle == AxleT.PinSocket ||
					otherAxle == AxleT.BarWithPinSocket) {
					return true;
				}
                break;
                
			case AxleT.PinSocket:
				if (otherAxle == AxleT.Pin) {
					return true;
				}
                break;

            case AxleT.RoundHole:
                if (otherAxle == AxleT.Axle ||
                    otherAxle == AxleT.AxleWidthGuard ||
                    otherAxle == AxleT.BarForRoundHole ||
                    otherAxle == AxleT.TechnicPin ||
                    otherAxle == AxleT.TechnicPinWOHole) {
                    return true;
                }
                break;
                
            case AxleT.TechnicPin:
				if (otherAxle == AxleT.TechnicPinSocket ||
                    otherAxle == AxleT.RoundHole ||
                    otherAxle == AxleT.Bar ||
                    otherAxle == AxleT.BarWithPinSocket) {
                    return true;
                }
                break;
                
            case AxleT.TechnicPinWOHole:
                if (otherAxle == AxleT.TechnicPinSocket ||
                    otherAxle == AxleT.RoundHole) {
                    return true;
                }
                break;
                
            case AxleT.TechnicPinSocket:
                if (otherAxle == AxleT.TechnicPin ||
                    otherAxle == AxleT.TechnicPinWOHole ||
                    otherAxle == AxleT.Axle ||
                    otherAxle == AxleT.AxleWidthGuard) {
                    return true;
                }
                break;
        }
        
        return false;
    }

	/// <summary>
	/// Adds an orientation test to isConnectable: the two world directions must be within about 45
	/// degrees of parallel or antiparallel, because |dot| must reach 0.7. For example, directions
	/// 60 degrees apart give a dot of 0.5 and are rejected.
	/// </summary>
	override public bool isConnectableWithRotation( IConnectivity toConn ) {
		if(!isConnectable( toConn )) {
			return false;
		}

		float dot = UnityEngine.Vector3.Dot( DirectionVector, toConn.DirectionVector );
		if(dot < 0.7f && dot > -0.7f) {
			return false;
		}
		return true;
	}

	/// <summary>
	/// Runs the world-space check above, then rotates the local direction by the candidate
	/// rotation. It rejects only when the rotated direction is practically perpendicular to the
	/// target, with |dot| under 0.00001.
	/// </summary>
	override public bool isConnectableWithRotation( UnityEngine.Quaternion testQuaternionOfPart, IConnectivity toConn ) {
		if(!isConnectableWithRotation(toConn)) {
			return false;
		}
		
		float dotAtPoint = UnityEngine.Vector3.Dot( testQuaternionOfPart * LocalDirectionVector, toConn.DirectionVector );
		if(dotAtPoint < 0.00001f && dotAtPoint > -0.00001f) {
			return false;
		}
	
		return true;
	}

	/// <summary>
	/// Checks the current placement. When the positions are more than 0.001 apart, the offset
	/// between them must lie along this direction with |dot| at least 0.9. The two directions must
	/// also be nearly parallel or antiparallel. Then getProjectedDistance with the parent part's
	/// current transform gives the final answer.
	/// </summary>
	override public bool isConnectableWithTransform( IConnectivity toConn ) {
		if(!isConnectable( toConn )) {
			return false;
		}
		
		//check if two ends are facing the same direction
		float dot = UnityEngine.Vector3.Dot( DirectionVector, (Position - toConn.Position).normalized );
		// Coincident positions skip the alignment test: normalizing a near-zero offset gives no
		// usable direction and would fail the 0.9 test.
		if((Position - toConn.Position).magnitude > 0.001f && System.Math.Abs(dot) < 0.9f) {
			return false;
		}
		
		//check if two axles are in the same line
		dot = UnityEngine.Vector3.Dot( DirectionVector, toConn.DirectionVector );
		if( System.Math.Abs(dot) < 0.9f ) {
			return false;
		}
		
		float outDistance = 0;
		bool isSameDirection;
		bool ret = getProjectedDistance( ParentPart.TransformMatrix, toConn, out outDistance, out isSameDirection );
		return ret;
	}
	
	/// <summary>
	/// Tests a hypothetical transform using getProjectedDistance alone, without the world-space
	/// direction checks of the overload above; getTransformMatrixForConnection uses it to confirm
	/// the transform it builds.
	/// </summary>
	override public bool isConnectableWithTransform( UnityEngine.Matrix4x4 testTransformOfPart, IConnectivity toConn ) {
		float outDistance = 0;
		bool isSameDirection;
		return getProjectedDistance( testTransformOfPart, toConn, out outDistance, out isSameDirection );
	}
	
	/// <summary>
	/// Scratch buffer for the four candidate distances in getRotationForConnection, shared by every
	/// call on the same instance.
	/// </summary>
	private float[] m_distTemp = new float[4];
	//toConn is another Axle where this Axle will be connected
	private bool getProjectedDistance( UnityEngine.Matrix4x4 testTransformOfPart, IConnectivity toConn, out float outDistance, out bool isSameDirection ) {
		outDistance = 0;
		isSameDirection = false;
		
		if(!isConnectable( toConn )) {
			return false;
		}
		
		// isConnectable only checks ConnType, so this cast throws if toConn is some other class.
		Axle toAxle = (Axle)toConn;
		
		//if two axles require grabbing each other, they only can be connected to each other.
		if( (isRequrireGrabbing && !toAxle.isGrabbing) ||
			(toAxle.isRequrireGrabbing && !isGrabbing) ) {
			return false;
		}
		
		float dotDirection = UnityEngine.Vector3.Dot( testTransformOfPart.MultiplyVector(LocalDirectionVector), toConn.DirectionVector );
		if(dotDirection < 0.00001f && dotDirection > -0.00001f) {
			return false; //not connectable
		}
		
		// Signed offset from this connector's transformed origin to the target's position,
		// measured along the target direction.
		float dist = UnityEngine.Vector3.Dot( toConn.Position - testTransformOfPart.MultiplyPoint3x4(LocalPosition), toConn.DirectionVector );
		//the margin is defined as 4.0f for temporal
		if(dotDirection > 0.0f) {
			isSameDirection = true;
			if(dist > toAxle.length + 4.0f|| dist < -Length - 4.0f) {
				return false;
			}

			// Unless the target grabs, this connector's caps stop it at the target's ends. With a
			// start cap, a positive dist of up to 4 snaps to 0, and anything beyond 4 fails.
			if( !toAxle.IsGrabbing ) {
				if(isStartCapped && dist > 0) {
					if(dist > 4.0f) {
						return false;
					}
					outDistance = 0;
					return true;
				} else if(isEndCapped && dist + length < toAxle.length) {
					if(dist + length < toAxle.length - 4.0f) {
						return false;
					}
					outDistance = toAxle.length - length;
					return true;
				}
			}
			
			// Same rules applied to the target's caps, skipped when this connector grabs.
			if(!isGrabbing) {
				if(toAxle.isStartCapped && dist < 0) {
					if(dist < -4.0f) {
						return false;
					}
					outDistance = 0;
					return true;
				} else if(toAxle.isEndCapped && dist + length > toAxle.Length) {
					if(dist + length > toAxle.Length + 4.0f) {
						return false;
					}
					outDistance = toAxle.length - length;
					return true;
				}
			}
			

			// When one side is a plain Axle and the other is not a TechnicPin, Pin or AxleSocket,
			// an out-of-range dist is clamped 4 units inside each end. For example, with
			// toAxle.length 100, a dist of 98 gives outDistance 96.
			if((subType == (int)AxleT.Axle && toConn.SubType != (int)AxleT.TechnicPin && toConn.SubType != (int)AxleT.Pin && toConn.SubType != (int)AxleT.AxleSocket)  ||
				(toConn.SubType == (int)AxleT.Axle && subType != (int)AxleT.TechnicPin && subType != (int)AxleT.Pin && subType != (int)AxleT.AxleSocket) ) {
				//if the shaft, other sahft is connectable to, has caps, our shaft can have -4 margin
				if(dist > toAxle.length - 4.0f) {
					outDistance = toAxle.length - 4.0f;
					return true;
				} else if(dist < -Length + 4.0f) {
					outDistance = -Length + 4.0f;
					return true;
				}
			} else {
				// All other pairs clamp exactly at -Length and toAxle.length.
				if(dist > toAxle.length) {
					outDistance = toAxle.length;
					return true;
				} else if(dist < -Length) {
					outDistance = -Length;
					return true;
				}
			}
		}
		else {
			// Opposite-direction case: the valid range becomes 0 to length + toAxle.length, again
			// with 4 units of tolerance. For example, with lengths 50 and 100, a dist of -3
			// passes, -5 fails, 153 passes and 155 fails.
			if(dist > length + toAxle.length+ 4.0f || dist < -4.0f ) {
				return false;
			}
			
			// Cap snapping for the opposite-direction case, against the ends of the range 0 to
			// length + toAxle.length.
			if( !toAxle.IsGrabbing ) {
				if(isStartCapped && dist < toAxle.Length) {
					if(dist < toAxle.Length - 4.0f) {
						return false;
					}
					outDistance = toAxle.Length;
					return true;
				} else if(isEndCapped && dist > length) {
					if(dist - length > 4.0f) {
						return false;
					}
					outDistance = length;
					return true;
				}
			}
			
			if(!isGrabbing) {
				if(toAxle.isStartCapped && dist < length) {
					if(dist < -4.0f + length) {
						return false;
					}
					outDistance = length;
					return true;
				} else if(toAxle.isEndCapped && dist > toAxle.Length) {
					if(dist > toAxle.Length + 4.0f) {
						return false;
					}
					outDistance = toAxle.Length;
					return true;
				}
			}

			// Same plain-Axle rule as in the same-direction branch, inset by 4 from 0 and from
			// length + toAxle.length.
			if((subType == (int)AxleT.Axle && toConn.SubType != (int)AxleT.TechnicPin && toConn.SubType != (int)AxleT.Pin && toConn.SubType != (int)AxleT.AxleSocket)  ||
				(toConn.SubType == (int)AxleT.Axle && subType != (int)AxleT.TechnicPin && subType != (int)AxleT.Pin && subType != (int)AxleT.AxleSocket) ) {
				if(dist > length + toAxle.length - 4.0f) {
					outDistance = length + toAxle.length - 4.0f;
					return true;
				} else if(dist < 4.0f) {
					outDistance = 4.0f;
					return true;
				}
			} else {
				if(dist > length + toAxle.length) {
					outDistance = length + toAxle.length;
					return true;
				} else if(dist < 0) {
					outDistance = 0;
					return true;
				}
			}
		}
		
		// An in-range dist that was not clamped is used as it is.
		outDistance = dist;
		//length of two axles is close, we may have to set the projected value to the half of the length
		if(length < 9.0f && toAxle.length < 9.0f) {
			if(dotDirection > 0.0f) {
				outDistance = 0;
			} else {
				outDistance = (length + toAxle.length) / 2;
			}
		}
		return true;
	}

	/// <summary>
	/// Builds a candidate transform for placing this connector's part on toConn while dragging. It
	/// picks a rotation, moves the part along the view by screenDepthDiff, gets the offset along
	/// the target from getProjectedDistance, snaps that offset to the coarse grid and places the
	/// part there. The result holds the change relative to parentPartInitialTransform, with
	/// IsSuccess false when no placement fits.
	/// </summary>
	override public ConnectivityTestResult getTransformMatrixForConnection( UnityEngine.Camera camera, float screenDepthDiff, UnityEngine.Matrix4x4 parentPartInitialTransform, IConnectivity toConn ) {
		ConnectivityTestResult testResult = new ConnectivityTestResult();
		testResult.ConnFrom = this;
		testResult.ConnTo = toConn;
		testResult.IsSuccess = true;
		
		Axle toAxle = toConn as Axle;
		//////////////////////////// ROTATION calculation
		
		UnityEngine.Quaternion initialPartQuaternion = Matrix4x4Util.getQuaternionFromTransformMatrix( parentPartInitialTransform );
		
		//shortest path of rotation to direction we want
		//we hae to make it for left and right respectively, because in some cases there are two routes to rotate the part
		UnityEngine.Quaternion at45Degree = getRotationForConnection( initialPartQuaternion, toAxle );
		UnityEngine.Quaternion connectionQuaternion = at45Degree * initialPartQuaternion;
		//////////////////////////// ROTATION calculation end
		
		//part that I want to find connection here. 
		UnityEngine.Vector3 localPointInWorldBasis = BLPartEditor.ParentCombinedMatrix.MultiplyPoint3x4 (parentPartInitialTransform.MultiplyPoint3x4(LocalPosition));
		// tempMatrixForZAlignTest : partRootMatrix with rotation of connected axle
		//		below matrix will be modified to have modified translation
		UnityEngine.Matrix4x4 tempMatrixForZAlignTest = BLPartEditor.ParentCombinedMatrix * parentPartInitialTransform;
		
		//find delta position of screen and plane where transformed part is located through its projection on the 2d screen
		UnityEngine.Vector3 screenPos = camera.WorldToScreenPoint( localPointInWorldBasis );			
		// Changing only the screen depth moves the part along the view ray while keeping its place
		// on screen; the resulting world delta is added to the translation column.
		screenPos.z -= screenDepthDiff;
		//this depthed position has proper z value for transformed part
		UnityEngine.Vector3 newPosInWorld = (UnityEngine.Vector3)tempMatrixForZAlignTest.GetColumn(3) + (camera.ScreenToWorldPoint(screenPos) - localPointInWorldBasis); 
		tempMatrixForZAlignTest.SetColumn( 3, new UnityEngine.Vector4( newPosInWorld.x, newPosInWorld.y, newPosInWorld.z, 1.0f ) );
		
		//translate back to part root
		tempMatrixForZAlignTest = BLPartEditor.ParentCombinedMatrix.inverse * tempMatrixForZAlignTest;
		
		float outDistance;
		bool isPerpendicular = false;
		// The isSameDirection output lands in isPerpendicular, so true here means the two
		// directions point the same way.
		if(getProjectedDistance( tempMatrixForZAlignTest, toAxle, out outDistance, out isPerpendicular ) == false) {
			//no possible attachment result
			testResult.IsSuccess = false;
			return testResult;
		}
		
		// A Technic pin into a pin socket always snaps to whole coarse units; for example, with a
		// coarse unit u, an offset of 1.4u becomes u.
		if((axleType==AxleT.TechnicPin || axleType==AxleT.TechnicPinWOHole) && toAxle.axleType == AxleT.TechnicPinSocket ||
			(toAxle.axleType==AxleT.TechnicPin || toAxle.axleType==AxleT.TechnicPinWOHole) && axleType == AxleT.TechnicPinSocket ) {
			//Technic pins must be attached to each other with its minimum granularity
			outDistance = UnityEngine.Mathf.Round(outDistance/Extenstions.UnitValueXZ(GridType.Coarse))*Extenstions.UnitValueXZ(GridType.Coarse);
		} else if(isPerpendicular == true) {
			//we need to allow sort of an exception to axle only because it is used for walls in packages a lot.
			float roundedOutDist = Extenstions.RoundToGridUnit(GridType.Coarse, outDistance);
			if(UnityEngine.Mathf.Abs(roundedOutDist-outDistance) <= Extenstions.UnitValueXZ(GridType.Fine)) {
				outDistance = roundedOutDist;
			}
		} else {
			// Opposite-direction pairs snap the offset minus this connector's length, then add the
			// length back, again only within one fine unit.
			float roundedOutDist = Extenstions.RoundToGridUnit(GridType.Coarse, outDistance-length);
			if(UnityEngine.Mathf.Abs(roundedOutDist-outDistance+length) <= Extenstions.UnitValueXZ(GridType.Fine)) {
				outDistance = roundedOutDist + length;
			}
		}
		
		UnityEngine.Vector3 offsetFromToConn = toAxle.DirectionVector * outDistance;
		//need to apply the rotation computed above because of application order
		UnityEngine.Vector3 newPos = toAxle.Position - offsetFromToConn - connectionQuaternion * LocalPosition;
		
		testResult.NewTransform = UnityEngine.Matrix4x4.TRS( newPos, connectionQuaternion, UnityEngine.Vector3.one );
		
		// Running the projection again on the built transform confirms it. The inverse of the
		// initial transform then leaves only the change to apply.
		if(isConnectableWithTransform( testResult.NewTransform, toConn ) == false) {
			testResult.IsSuccess = false;
		} else {
			//only return the transform applied to initial transform matrix
			//make it back to default basis
			testResult.NewTransform = testResult.NewTransform * parentPartInitialTransform.inverse;
		}
		
		return testResult;
	}
	
	/// <summary>
	/// Picks the rotation that turns this connector's direction onto the target direction, trying
	/// both the direction and its reverse and keeping whichever moves the direction vector less.
	/// For example, a connector already pointing opposite to the target gets the identity from the
	/// reversed option. When both sides are cross types, it also turns about the axis so the front
	/// directions match.
	/// </summary>
	public UnityEngine.Quaternion getRotationForConnection(UnityEngine.Quaternion initialPartQuaternion, Axle toAxle) {
		UnityEngine.Vector3 partRootForwardDirection = initialPartQuaternion * LocalDirectionVector;

		//get quaternion at direction of forwards and backwards direction respectively
		UnityEngine.Quaternion forwardQuaternionToDirection = UnityEngine.Quaternion.FromToRotation( partRootForwardDirection, toAxle.DirectionVector );
		UnityEngine.Quaternion backwardQuaternionToDirection = UnityEngine.Quaternion.FromToRotation( -partRootForwardDirection, toAxle.DirectionVector );
		//compare which one is closer way to rotate in the way we want
		UnityEngine.Quaternion at45Degree;
		if( (((forwardQuaternionToDirection * partRootForwardDirection) - partRootForwardDirection).magnitude <
			((backwardQuaternionToDirection * partRootForwardDirection) - partRootForwardDirection).magnitude) ) {
			at45Degree = forwardQuaternionToDirection;
		} else {
			at45Degree = backwardQuaternionToDirection;
		}
		
		//if two axles are cross types ( mainly four hole auto )
		//we must adjust rotating direction
		//it should be available between all types of auto-axles.
		if(IsCrossType && toAxle.IsCrossType ) 
		{
			UnityEngine.Vector3 partRootFrontDirection = at45Degree * initialPartQuaternion * LocalFrontDirectionVector;
			//these quaternions are for frontDirectionVector of connected part to align with frontDirectionVector from another part
			forwardQuaternionToDirection = UnityEngine.Quaternion.FromToRotation( partRootFrontDirection, toAxle.FrontDirectionVector );
			backwardQuaternionToDirection = UnityEngine.Quaternion.FromToRotation( -partRootFrontDirection, toAxle.FrontDirectionVector );

			//we need to get four quaternion for frontDirectionVector
			UnityEngine.Quaternion leftAt90QuaternionToFrontDirection = UnityEngine.Quaternion.FromToRotation( at45Degree * initialPartQuaternion * transformMatrix.MultiplyVector(UnityEngine.Vector3.left), toAxle.FrontDirectionVector );
			UnityEngine.Quaternion rightAt90QuaternionToFrontDirection = UnityEngine.Quaternion.FromToRotation( at45Degree * initialPartQuaternion * transformMatrix.MultiplyVector(UnityEngine.Vector3.right), toAxle.FrontDirectionVector );
			
			m_distTemp[0] = ((forwardQuaternionToDirection * partRootFrontDirection) - partRootFrontDirection).magnitude;
			m_distTemp[1] = ((backwardQuaternionToDirection * partRootFrontDirection) - partRootFrontDirection).magnitude;
			m_distTemp[2] = ((leftAt90QuaternionToFrontDirection * partRootFrontDirection) - partRootFrontDirection).magnitude;
			m_distTemp[3] = ((rightAt90QuaternionToFrontDirection * partRootFrontDirection) - partRootFrontDirection).magnitude;
			
			float minDist = UnityEngine.Mathf.Min( m_distTemp );
			// On a tie, the first candidate in the order forward, backward, left, right wins. The
			// chosen turn is applied after the direction rotation.
			if( m_distTemp[0] == minDist ) {
				at45Degree = forwardQuaternionToDirection * at45Degree;
			} else if( m_distTemp[1] == minDist ) {
				at45Degree = backwardQuaternionToDirection * at45Degree;
			} else if( m_distTemp[2] == minDist ) {
				at45Degree =  leftAt90QuaternionToFrontDirection * at45Degree;
			} else if( m_distTemp[3] == minDist ) {
				at45Degree =  rightAt90QuaternionToFrontDirection * at45Degree;
			}

		}
		
		return at45Degree;
	}
	
	/// <summary>
	/// Writes the five values in the order parseString reads them, dividing length by 25 to undo
	/// its scaling, and passes them to the base write.
	/// </summary>
	public override string write() {
		string content = string.Format( "{0} {1} {2} {3} {4}", 
				   isStartCapped		? 1 : 0,
				   isEndCapped			? 1 : 0,
				   length / 25.0f,
				   isGrabbing			? 1 : 0,
				   isRequrireGrabbing	? 1 : 0 );
		return write (content);
	}
	
	/// <summary>
	/// Writes the same five fields in the order parseBytes reads them after the base fields, then
	/// hands the bytes to the base writeBytes.
	/// </summary>
	public override byte[] writeBytes() {
		System.IO.MemoryStream ms = new System.IO.MemoryStream();
		System.IO.BinaryWriter bw = new System.IO.BinaryWriter(ms);
		
		bw.Write(isStartCapped);
		bw.Write(isEndCapped);
		bw.Write(length);
		bw.Write(isGrabbing);
		bw.Write(isRequrireGrabbing);
		bw.Flush();

		return writeBytes (ms.ToArray());
	}
}
