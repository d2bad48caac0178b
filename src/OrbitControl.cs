using Lost.CameraControl;
using UnityEngine;

/// <summary>
/// Orbits the camera it sits on around a target (see CameraOrbit for the angles). Dragging with the
/// right button over its viewport turns the view; with the middle button, or the left button while
/// Space is held, it pans. ZoomDistance is the distance in CameraOrbit.DistanceUnit, kept within
/// MinZoomDistance and MaxZoomDistance. onChangeRotation fires only when the user turns the view;
/// onChangeZoom and onChangePosition when the distance or the target change; onSetTransform every
/// time the camera is moved. The control set as Followed copies this one's view after every change
/// and takes no input of its own.
/// </summary>
public class OrbitControl : MonoBehaviour
{
	public const float MinZoomDistance = 0.01f;

	public const float MaxZoomDistance = 100f;

	/// <summary>
	/// World units a pan moves per pixel, for each world unit of camera distance.
	/// </summary>
	public const float PanRate = 0.001f;

	public delegate void VoidDelegate();

	public event VoidDelegate onChangeRotation;

	public event VoidDelegate onChangeZoom;

	public event VoidDelegate onChangePosition;

	public event VoidDelegate onSetTransform;

	/// <summary>
	/// True while the camera is past the top or bottom and so upside down.
	/// </summary>
	public bool m_isInverted;

	private Vector3 m_targetPos = Vector3.zero;

	private float m_theta = CameraOrbit.DefaultTheta;

	private float m_fai = CameraOrbit.DefaultFai;

	private float m_zoomDistance = 1f;

	private OrbitControl m_followed;

	private OrbitControl m_leader;

	private bool m_isDragging;

	private Vector3 m_lastMousePosition;

	public Vector3 TargetPos
	{
		get { return m_targetPos; }
		set
		{
			m_targetPos = value;
			ApplyTransform();
			if (onChangePosition != null)
			{
				onChangePosition();
			}
		}
	}

	public float ZoomDistance
	{
		get { return m_zoomDistance; }
		set
		{
			m_zoomDistance = Mathf.Clamp(value, MinZoomDistance, MaxZoomDistance);
			ApplyTransform();
			if (onChangeZoom != null)
			{
				onChangeZoom();
			}
		}
	}

	public OrbitControl Followed
	{
		get { return m_followed; }
		set
		{
			if (m_followed != null)
			{
				m_followed.m_leader = null;
			}
			m_followed = value;
			if (m_followed != null)
			{
				m_followed.m_leader = this;
				m_followed.CopyFrom(this);
			}
		}
	}

	/// <summary>
	/// True while a drag of this control is turning or panning the view, so the viewport leaves
	/// that press alone.
	/// </summary>
	public bool IsShiftOn()
	{
		return m_isDragging;
	}

	/// <summary>
	/// Back to the default view of the origin at ZoomDistance 1.
	/// </summary>
	public void reset()
	{
		m_theta = CameraOrbit.DefaultTheta;
		m_fai = CameraOrbit.DefaultFai;
		m_targetPos = Vector3.zero;
		m_zoomDistance = 1f;
		ApplyTransform();
		if (onChangeZoom != null)
		{
			onChangeZoom();
		}
		if (onChangePosition != null)
		{
			onChangePosition();
		}
	}

	/// <summary>
	/// Takes the view saved in info. With notifyRotation, onChangeRotation fires as if the user had
	/// turned the camera.
	/// </summary>
	public void apply(CameraControlInfo info, bool notifyRotation)
	{
		if (info == null)
		{
			return;
		}
		m_theta = info.theta;
		m_fai = info.fai;
		m_targetPos = info.targetPos;
		m_zoomDistance = Mathf.Clamp(info.zoomDistance / CameraOrbit.DistanceUnit, MinZoomDistance, MaxZoomDistance);
		ApplyTransform();
		if (notifyRotation && onChangeRotation != null)
		{
			onChangeRotation();
		}
		if (onChangeZoom != null)
		{
			onChangeZoom();
		}
		if (onChangePosition != null)
		{
			onChangePosition();
		}
	}

	/// <summary>
	/// Saves the view into info, which then counts as changed.
	/// </summary>
	public void exportTo(CameraControlInfo info)
	{
		if (info == null)
		{
			return;
		}
		info.theta = m_theta;
		info.fai = m_fai;
		info.targetPos = m_targetPos;
		info.zoomDistance = m_zoomDistance * CameraOrbit.DistanceUnit;
		info.isChanged = true;
	}

	/// <summary>
	/// Turns the camera to look at the target from the given side, keeping the target and the
	/// distance. Free and Orthogonal keep the present angles.
	/// </summary>
	public void setFromPosByCameraOrientation(CameraOrientationT orientation)
	{
		float halfPi = 0.5f * Mathf.PI;
		switch (orientation)
		{
			case CameraOrientationT.Front:
				m_theta = 0f;
				m_fai = 0f;
				break;
			case CameraOrientationT.Back:
				m_theta = Mathf.PI;
				m_fai = 0f;
				break;
			case CameraOrientationT.Left:
				m_theta = -halfPi;
				m_fai = 0f;
				break;
			case CameraOrientationT.Right:
				m_theta = halfPi;
				m_fai = 0f;
				break;
			case CameraOrientationT.Top:
				m_theta = 0f;
				m_fai = halfPi;
				break;
			case CameraOrientationT.Bottom:
				m_theta = 0f;
				m_fai = -halfPi;
				break;
			default:
				break;
		}
		ApplyTransform();
	}

	/// <summary>
	/// Moves the target so the scene shifts by delta pixels on the screen (the camera moves the
	/// other way).
	/// </summary>
	public void pan(Vector2 delta)
	{
		Quaternion rotation = CameraOrbit.Rotation(m_theta, m_fai);
		float worldPerPixel = m_zoomDistance * CameraOrbit.DistanceUnit * PanRate;
		m_targetPos -= (rotation * Vector3.right * delta.x + rotation * Vector3.up * delta.y) * worldPerPixel;
		ApplyTransform();
		if (onChangePosition != null)
		{
			onChangePosition();
		}
	}

	private void Rotate(Vector2 delta)
	{
		CameraOrbit.Drag(delta, ref m_theta, ref m_fai);
		ApplyTransform();
		if (onChangeRotation != null)
		{
			onChangeRotation();
		}
	}

	private void CopyFrom(OrbitControl leader)
	{
		m_theta = leader.m_theta;
		m_fai = leader.m_fai;
		m_targetPos = leader.m_targetPos;
		m_zoomDistance = leader.m_zoomDistance;
		ApplyTransform();
	}

	private void ApplyTransform()
	{
		transform.position = CameraOrbit.Position(m_targetPos, m_theta, m_fai, m_zoomDistance * CameraOrbit.DistanceUnit);
		transform.rotation = CameraOrbit.Rotation(m_theta, m_fai);
		m_isInverted = CameraOrbit.IsUpsideDown(m_fai);
		if (onSetTransform != null)
		{
			onSetTransform();
		}
		if (m_followed != null)
		{
			m_followed.CopyFrom(this);
		}
	}

	private void Awake()
	{
		ApplyTransform();
	}

	private void Update()
	{
		if (m_leader != null)
		{
			return;
		}
		bool isRotating = Input.GetMouseButton(1);
		bool isPanning = Input.GetMouseButton(2) || (Input.GetMouseButton(0) && Input.GetKey(KeyCode.Space));
		if (!isRotating && !isPanning)
		{
			m_isDragging = false;
			return;
		}

		Vector3 mousePosition = Input.mousePosition;
		if (!m_isDragging)
		{
			// A drag belongs to the viewport it starts over.
			if (!IsPointerOverViewport())
			{
				return;
			}
			m_isDragging = true;
			m_lastMousePosition = mousePosition;
			return;
		}

		Vector2 delta = new Vector2(mousePosition.x - m_lastMousePosition.x, mousePosition.y - m_lastMousePosition.y);
		m_lastMousePosition = mousePosition;
		if (delta.x == 0f && delta.y == 0f)
		{
			return;
		}
		if (isRotating)
		{
			Rotate(delta);
		}
		else
		{
			pan(delta);
		}
	}

	private bool IsPointerOverViewport()
	{
		GameObject hovered = UICamera.hoveredObject;
		Transform viewport = transform.parent;
		if (hovered == null || viewport == null)
		{
			return false;
		}
		return hovered.transform == viewport || hovered.transform.IsChildOf(viewport);
	}
}
