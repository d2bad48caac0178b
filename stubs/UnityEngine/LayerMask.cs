// Stand-in for the Unity engine's LayerMask (UnityEngine); plain: the engine's built-in layer names, and the project's own layer names
// (set in the editor, not shipped) take the user layers from 8 on in the order they are first asked for.
using System.Collections.Generic;

namespace UnityEngine
{
	public struct LayerMask
	{
		static readonly List<string> s_layers = new List<string>
		{
			"Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null
		};

		public static int NameToLayer(string layerName)
		{
			int index = s_layers.IndexOf(layerName);
			if (index >= 0)
				return index;
			if (string.IsNullOrEmpty(layerName) || s_layers.Count >= 32)
				return -1;
			s_layers.Add(layerName);
			return s_layers.Count - 1;
		}
	}
}
