// Stand-in for the Unity engine's SerializeField attribute (UnityEngine): marks a non-public field the engine serializes (copied by Instantiate).
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute
	{
	}
}
