// Stand-in for the standalone file browser plug-in's ExtensionFilter (SFB); plain: a named list of file extensions.
namespace SFB
{
	public struct ExtensionFilter
	{
		public string Name;
		public string[] Extensions;

		public ExtensionFilter(string filterName, params string[] filterExtensions)
		{
			Name = filterName;
			Extensions = filterExtensions;
		}
	}
}
