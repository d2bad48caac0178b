/*
 * Carries the outcome of one placement attempt: the two connectors, the new part transform,
 * whether it succeeded, and the distance and depth used to rank it against other attempts.
 */
using UnityEngine;

public class ConnectivityTestResult
{
	#region attributes

	private bool isSuccess;
	private IConnectivity connFrom;
	private IConnectivity connTo;
	private Matrix4x4 newTransform;
	private float distance;
	private float depthOfConnTo;

	#endregion


	public float DepthOfConnTo
	{
		get { return depthOfConnTo; }
		set { depthOfConnTo = value; }
	}
	public float Distance
	{
		get{ return distance;}
		set{ distance = value;}
	}

	public bool IsSuccess
	{
		set
		{
			isSuccess = value;
		}
		get
		{
			return isSuccess;
		}
	}

	public IConnectivity ConnFrom
	{
		set
		{
			connFrom = value;
		}
		get
		{
			return connFrom;
		}
	}

	public IConnectivity ConnTo
	{
		set
		{
			connTo = value;
		}
		get
		{
			return connTo;
		}
	}

	public Matrix4x4 NewTransform
	{
		set
		{
			newTransform = value;
		}
		get
		{
			return newTransform;
		}
	}

	/// <summary>
	/// Orders by distance first, treating differences up to 5 as ties, then by the target's depth;
	/// e.g. distances 10 and 13 tie and depth decides, while 10 against 16 gives -1. Orthographic
	/// and perspective cameras follow the same rule.
	/// </summary>
	public int compare(ConnectivityTestResult other, Camera viewportCamera, bool isViewportCameraBeingUnderGround) {
		if (!viewportCamera.orthographic) {
			if (Distance > other.Distance + 5f) {
				return 1;
			}
			else if (Distance < other.Distance - 5f) {
				return -1;
			}
			else {
				if (DepthOfConnTo > other.DepthOfConnTo) {
					return 1;
				}
				else if (DepthOfConnTo < other.DepthOfConnTo) {
					return -1;
				}
				else {
					return 0;
				}
			}
		}
		else {
			if (Distance > other.Distance + 5f) {
				return 1;
			}
			else if (Distance < other.Distance - 5f) {
				return -1;
			}
			else {
				if (DepthOfConnTo > other.DepthOfConnTo) {
					return 1;
				}
				else if (DepthOfConnTo < other.DepthOfConnTo) {
					return -1;
				}
				else {
					return 0;
				}
			}
		}
    }
}
