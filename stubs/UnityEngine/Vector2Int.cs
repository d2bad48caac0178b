// Stand-in for the Unity engine's Vector2Int (UnityEngine).
namespace UnityEngine
{
	public struct Vector2Int
	{
		public int x;
		public int y;

		public Vector2Int(int x, int y) { this.x = x; this.y = y; }

		public override string ToString() { return "(" + x + ", " + y + ")"; }
	}
}
