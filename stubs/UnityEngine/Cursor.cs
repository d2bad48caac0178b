// Stand-in for the Unity engine's Cursor (UnityEngine); plain: remembers the cursor image and hot spot it was given.
namespace UnityEngine
{
	public static class Cursor
	{
		internal static Texture2D s_texture;
		internal static Vector2 s_hotspot;

		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
		{
			s_texture = texture;
			s_hotspot = hotspot;
		}
	}
}
