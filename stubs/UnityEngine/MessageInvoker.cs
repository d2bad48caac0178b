// Stand-in for the Unity engine's message dispatch (UnityEngine, internal): calls a behaviour's method by name through reflection, as the engine does for its messages and SendMessage.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class MessageInvoker
	{
		static readonly Dictionary<string, MethodInfo[]> s_cache = new Dictionary<string, MethodInfo[]>();

		// The methods named so on the type, most derived first (private ones of base classes too).
		static MethodInfo[] Methods(Type type, string name)
		{
			string key = type.AssemblyQualifiedName + "::" + name;
			MethodInfo[] found;
			if (s_cache.TryGetValue(key, out found))
				return found;
			List<MethodInfo> list = new List<MethodInfo>();
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1)
						list.Add(m);
				}
			}
			found = list.ToArray();
			s_cache[key] = found;
			return found;
		}

		// With a value: a method taking it, else one taking nothing; without: one taking nothing, else one taking a reference (given null).
		static MethodInfo Pick(MethodInfo[] methods, object value, bool hasValue, out bool withValue)
		{
			withValue = false;
			MethodInfo none = null;
			MethodInfo one = null;
			foreach (MethodInfo m in methods)
			{
				ParameterInfo[] ps = m.GetParameters();
				if (ps.Length == 0)
				{
					if (none == null)
						none = m;
					continue;
				}
				Type pt = ps[0].ParameterType;
				if (one == null && (value == null ? !pt.IsValueType : pt.IsInstanceOfType(value)))
					one = m;
			}
			if (hasValue && one != null || none == null && one != null)
			{
				withValue = true;
				return one;
			}
			return none;
		}

		// Calls the message on the behaviour if it has it; returns what the method returned.
		internal static object Call(MonoBehaviour target, string name)
		{
			foreach (MethodInfo m in Methods(target.GetType(), name))
			{
				if (m.GetParameters().Length == 0)
					return Invoke(target, m, null);
			}
			return null;
		}

		internal static object Call(MonoBehaviour target, string name, object value)
		{
			bool withValue;
			MethodInfo m = Pick(Methods(target.GetType(), name), value, true, out withValue);
			if (m == null)
				return null;
			return Invoke(target, m, withValue ? new object[] { value } : null);
		}

		static object Invoke(MonoBehaviour target, MethodInfo m, object[] args)
		{
			try
			{
				return m.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return null;
			}
		}

		// SendMessage: every behaviour on the object that has the method gets it.
		internal static bool Send(GameObject go, string name, object value, bool hasValue)
		{
			bool received = false;
			foreach (Component c in go.m_components.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if ((object)mb == null || mb.m_destroyed)
					continue;
				bool withValue;
				MethodInfo m = Pick(Methods(mb.GetType(), name), value, hasValue, out withValue);
				if (m == null)
					continue;
				received = true;
				Invoke(mb, m, withValue ? new object[] { value } : null);
			}
			return received;
		}
	}
}
