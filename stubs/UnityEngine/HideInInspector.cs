// Stand-in for the Unity engine's HideInInspector attribute (UnityEngine): a serialized field the editor doesn't show.
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class HideInInspector : Attribute
	{
	}
}
