// Stand-in for the Unity engine's Instantiate (UnityEngine, internal): a deep copy of a hierarchy and its components' serialized fields, references inside the copy remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class ObjectCloner
	{
		const int MaxDepth = 8;
		static readonly object Skip = new object();

		internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
		{
			if ((object)original == null)
				throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject srcRoot = original as GameObject;
			Component srcComponent = original as Component;
			if ((object)srcRoot == null && (object)srcComponent != null)
				srcRoot = srcComponent.m_gameObject;
			if ((object)srcRoot == null)
			{
				Object copy = original.CloneAsset();
				copy.m_name = original.m_name + "(Clone)";
				return copy;
			}

			Dictionary<int, Object> map = new Dictionary<int, Object>();
			List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
			GameObject root = CopyStructure(srcRoot, map, pairs);
			root.m_name = srcRoot.m_name + "(Clone)";
			foreach (KeyValuePair<Component, Component> pair in pairs)
				CopyFields(pair.Key, pair.Value, pair.Key.GetType(), map, 0);

			Transform rt = root.m_transform;
			Transform st = srcRoot.m_transform;
			if (worldPositionStays && (object)st.m_parent != null)
			{
				rt.m_localPosition = st.position;
				rt.m_localRotation = st.rotation;
				rt.m_localScale = st.lossyScale;
			}
			root.m_isAsset = false;
			if ((object)parent != null)
				rt.SetParent(parent, worldPositionStays);
			else
				SceneRegistry.AddRoot(root);
			if (root.activeInHierarchy)
				SceneRegistry.RefreshHierarchy(root);
			return map[original.GetInstanceID()];
		}

		// The objects and components of the copy, made without lifecycle messages (those come once it's placed).
		static GameObject CopyStructure(GameObject src, Dictionary<int, Object> map, List<KeyValuePair<Component, Component>> pairs)
		{
			GameObject go = GameObject.CreatePlaceholderAsset(src.m_name);
			go.m_isPlaceholder = src.m_isPlaceholder;
			go.m_activeSelf = src.m_activeSelf;
			go.tag = src.tag;
			go.layer = src.layer;
			map[src.GetInstanceID()] = go;
			Transform st = src.m_transform;
			Transform t = go.m_transform;
			map[st.GetInstanceID()] = t;
			t.m_localPosition = st.m_localPosition;
			t.m_localRotation = st.m_localRotation;
			t.m_localScale = st.m_localScale;
			foreach (Component c in src.m_components)
			{
				if (c is Transform || c.m_destroyed)
					continue;
				Component copy = SceneRegistry.CreateComponent(go, c.GetType());
				Behaviour b = c as Behaviour;
				if ((object)b != null)
					((Behaviour)copy).m_enabled = b.m_enabled;
				map[c.GetInstanceID()] = copy;
				pairs.Add(new KeyValuePair<Component, Component>(c, copy));
			}
			foreach (Transform child in st.m_children)
			{
				if (child.m_gameObject.m_destroyed)
					continue;
				GameObject childCopy = CopyStructure(child.m_gameObject, map, pairs);
				childCopy.m_isAsset = false;
				childCopy.m_transform.m_parent = t;
				t.m_children.Add(childCopy.m_transform);
			}
			return go;
		}

		static void CopyFields(object src, object dst, Type type, Dictionary<int, Object> map, int depth)
		{
			ISerializationCallbackReceiver receiver = src as ISerializationCallbackReceiver;
			if (receiver != null)
				receiver.OnBeforeSerialize();
			IEnumerable<FieldInfo> fields = src is Component ? Placeholders.SerializedFields(type) : SerializableFields(type);
			foreach (FieldInfo f in fields)
			{
				object value = CopyValue(f.GetValue(src), f.FieldType, map, depth);
				if (value != Skip)
					f.SetValue(dst, value);
			}
			receiver = dst as ISerializationCallbackReceiver;
			if (receiver != null)
				receiver.OnAfterDeserialize();
		}

		static IEnumerable<FieldInfo> SerializableFields(Type type)
		{
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (Placeholders.IsSerialized(f))
						yield return f;
				}
			}
		}

		static bool IsSerializableClass(Type t)
		{
			// The engine's serializer takes the project's own [Serializable] classes, not the system's collections.
			return t.IsClass && !t.IsAbstract && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t)
				&& !typeof(Object).IsAssignableFrom(t) && (t.Namespace == null || !t.Namespace.StartsWith("System"));
		}

		static object CopyValue(object value, Type fieldType, Dictionary<int, Object> map, int depth)
		{
			if (depth > MaxDepth)
				return Skip;
			if (typeof(Object).IsAssignableFrom(fieldType))
			{
				Object o = value as Object;
				Object mapped;
				if ((object)o != null && map.TryGetValue(o.GetInstanceID(), out mapped))
					return mapped;
				return o;
			}
			if (fieldType == typeof(string) || fieldType.IsPrimitive || fieldType.IsEnum)
				return value;
			if (fieldType.IsValueType)
				return fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(Nullable<>) ? Skip : value;
			if (fieldType.IsArray && fieldType.GetArrayRank() == 1)
			{
				Type et = fieldType.GetElementType();
				Array src = value as Array;
				Array dst = Array.CreateInstance(et, src != null ? src.Length : 0);
				for (int i = 0; src != null && i < src.Length; i++)
				{
					object v = CopyValue(src.GetValue(i), et, map, depth + 1);
					if (v == Skip)
						return Skip;
					dst.SetValue(v, i);
				}
				return dst;
			}
			if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>))
			{
				Type et = fieldType.GetGenericArguments()[0];
				IList src = value as IList;
				IList dst = (IList)Activator.CreateInstance(fieldType);
				for (int i = 0; src != null && i < src.Count; i++)
				{
					object v = CopyValue(src[i], et, map, depth + 1);
					if (v == Skip)
						return Skip;
					dst.Add(v);
				}
				return dst;
			}
			if (IsSerializableClass(fieldType))
			{
				// A null field stays null, and a subclass instance is copied as its own runtime
				// type; Unity's serializer puts a new instance of the declared type into a null
				// field and copies a subclass instance as the declared type.
				if (value == null)
					return null;
				Type actual = value.GetType();
				object copy;
				try
				{
					copy = Activator.CreateInstance(actual, true);
				}
				catch (MissingMethodException)
				{
					copy = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(actual);
				}
				CopyFields(value, copy, actual, map, depth + 1);
				return copy;
			}
			return Skip;
		}
	}
}
