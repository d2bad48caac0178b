// Stand-in for the Unity engine's ISerializationCallbackReceiver (UnityEngine): told before its fields are copied and after a copy is filled.
namespace UnityEngine
{
	public interface ISerializationCallbackReceiver
	{
		void OnBeforeSerialize();
		void OnAfterDeserialize();
	}
}
