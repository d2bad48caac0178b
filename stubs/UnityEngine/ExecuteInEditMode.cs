// Stand-in for the Unity engine's ExecuteInEditMode attribute (UnityEngine): editor-only, nothing at run time.
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ExecuteInEditMode : Attribute
	{
	}
}
