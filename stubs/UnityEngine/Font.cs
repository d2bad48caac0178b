// Stand-in for the Unity engine's Font (UnityEngine); plain: a named font asset, nothing drawn.
namespace UnityEngine
{
	public sealed class Font : Object
	{
		public Font()
		{
		}

		public Font(string name)
		{
			m_name = name;
		}
	}
}
