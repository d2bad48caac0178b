/// <summary>
/// Pairs a connector with a depth. Instances are equal only when both connectors are non-null and
/// equal and the depths match; hashing uses the connector alone, so equal instances hash alike.
/// </summary>
public class ConnectivityInfo
{
	public IConnectivity connectivity;
	public float depth;

	public override bool Equals(object obj)
	{
		if (connectivity == null){
			return (false);
		}
		if (!(obj is ConnectivityInfo)) {
			return (false);
		}
		if ((obj as ConnectivityInfo).connectivity == null) {
			return (false);
		}
		if (!connectivity.Equals((obj as ConnectivityInfo).connectivity)) {
			return (false);
		}
		if (!depth.Equals((obj as ConnectivityInfo).depth)) {
			return (false);
		}
		return (true);
	}

	public override int GetHashCode()
	{
		if (connectivity == null) {
			return (0);
		}
		return connectivity.GetHashCode ();
	}
}
