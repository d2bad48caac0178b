// Stand-in for the Unity engine's FormerlySerializedAs attribute (UnityEngine.Serialization): an old field name for the serializer, nothing at run time.
using System;

namespace UnityEngine.Serialization
{
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public sealed class FormerlySerializedAsAttribute : Attribute
	{
		public FormerlySerializedAsAttribute(string oldName)
		{
		}
	}
}
