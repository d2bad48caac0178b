// Stand-in for the Unity engine's Resources (UnityEngine); plain: nothing is shipped, so a load gives a blank placeholder asset,
// the same one each time for a path: a material under "Materials/", a font under "Font/", else a prefab whose hierarchy fills in on demand.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<string, Object> s_loaded = new Dictionary<string, Object>();

		public static Object Load(string path)
		{
			Object asset;
			if (s_loaded.TryGetValue(path, out asset) && asset)
				return asset;
			string name = path.Substring(path.LastIndexOf('/') + 1);
			if (path.StartsWith("Materials/"))
				asset = new Material();
			else if (path.StartsWith("Font/"))
				asset = new Font();
			else
				asset = GameObject.CreatePlaceholderAsset(name);
			asset.name = name;
			s_loaded[path] = asset;
			return asset;
		}
	}
}
