/// <summary>
/// Holds a source and target connector pair with two lazily computed distances. A value of -1 marks
/// a distance not yet computed, and unless set, ScreenDistance is measured from the same world
/// positions as WorldDistance.
/// </summary>
public class ConnectivityTestCase
{
	public ConnectivityInfo connInfoFrom;
	public ConnectivityInfo connInfoTo;
	private float m_screenDistance = -1;
	private float m_worldDistance = -1;
	public float ScreenDistance {
		get { 
			if (m_screenDistance < 0) {
				m_screenDistance = (connInfoFrom.connectivity.Position - connInfoTo.connectivity.Position).magnitude;
			}
			return m_screenDistance; 
		}
		set { 
			m_screenDistance = value;
		}
	}

	public float WorldDistance {
		get { 
			if (m_worldDistance < 0) {
				m_worldDistance = (connInfoFrom.connectivity.Position - connInfoTo.connectivity.Position).magnitude;
			}
			return m_worldDistance; 
		}
	}
}
