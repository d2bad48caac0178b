// Stand-in for the Unity engine's serialized setup of objects (UnityEngine, internal): what the editor would have built for a prefab or scene object that isn't shipped is made on demand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Placeholders
	{
		static int s_fillDepth;
		const int MaxFillDepth = 3;

		internal static bool CanAdd(Type type)
		{
			return typeof(Component).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface
				&& !type.ContainsGenericParameters && type != typeof(Transform);
		}

		// A numbered child ("Scale0", "Scale1", ...) belongs to a series the editor built with a few members;
		// code that looks for the next number until one is missing finds none from this number on.
		const int SeriesLength = 16;

		// Set while the player looks up the object its input names: the input reaches only what exists.
		internal static bool MakeNone;

		// A missing child of a placeholder: a blank placeholder too (none past a series' length, or while MakeNone: null).
		internal static Transform MakeChild(Transform parent, string name)
		{
			if (MakeNone)
				return null;
			int digits = 0;
			while (digits < name.Length && char.IsDigit(name[name.Length - 1 - digits]))
				digits++;
			int number;
			if (digits > 0 && digits < name.Length && int.TryParse(name.Substring(name.Length - digits), out number) && number >= SeriesLength)
				return null;
			GameObject go = new GameObject(name);
			go.m_isPlaceholder = true;
			go.m_transform.SetParent(parent, false);
			return go.m_transform;
		}

		// The fields the engine serializes: public or [SerializeField], not [NonSerialized], not readonly,
		// declared below the engine's own bases (Object, Component, Behaviour, MonoBehaviour, Transform).
		internal static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
				&& t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (IsSerialized(f))
						yield return f;
				}
			}
		}

		internal static bool IsSerialized(FieldInfo f)
		{
			if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized)
				return false;
			return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
		}

		// As the engine's serializer leaves them: a serialized string, array or list is never null.
		internal static void InitSerializedFields(Component c)
		{
			foreach (FieldInfo f in SerializedFields(c.GetType()))
			{
				if (f.GetValue(c) != null)
					continue;
				Type ft = f.FieldType;
				if (ft == typeof(string))
					f.SetValue(c, "");
				else if (ft.IsArray && ft.GetArrayRank() == 1)
					f.SetValue(c, Array.CreateInstance(ft.GetElementType(), 0));
				else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
					f.SetValue(c, Activator.CreateInstance(ft));
			}
		}

		// A component added on a placeholder: its GameObject and component fields that the editor would have
		// set get blank placeholder objects (children of the component's object, named after the field); a
		// renderer gets a blank material.
		internal static void FillFields(Component c)
		{
			Renderer renderer = c as Renderer;
			if ((object)renderer != null && (object)renderer.sharedMaterial == null)
				renderer.sharedMaterial = new Material();
			// The engine's own components keep their defaults: the editor leaves their object fields
			// (a renderer's probe anchor) unset.
			if (s_fillDepth >= MaxFillDepth || c.GetType().Namespace == typeof(Object).Namespace)
				return;
			s_fillDepth++;
			try
			{
				foreach (FieldInfo f in SerializedFields(c.GetType()))
				{
					Type ft = f.FieldType;
					bool isGameObject = ft == typeof(GameObject);
					if (!isGameObject && !(ft == typeof(Transform) || CanAdd(ft)))
						continue;
					if (f.IsDefined(typeof(HideInInspector), true))
						continue;
					if ((object)(f.GetValue(c) as Object) != null)
						continue;
					Transform child = c.transform.Find(f.Name);
					if ((object)child == null)
						continue;
					if (isGameObject)
						f.SetValue(c, child.gameObject);
					else if (ft == typeof(Transform))
						f.SetValue(c, child);
					else
						f.SetValue(c, child.gameObject.FindOrFill(ft));
				}
			}
			finally
			{
				s_fillDepth--;
			}
		}
	}
}
