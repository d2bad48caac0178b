// Stand-in for the NGUI widget kit's EventDelegate; plain: a callback, or a target's method found by name and run with its parameters.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class EventDelegate
{
	public delegate void Callback();

	public class Parameter
	{
		public UnityEngine.Object obj;
		public string field;
		public Type expectedType = typeof(void);

		public Parameter()
		{
		}

		public object value
		{
			get
			{
				if (obj == null)
					return null;
				if (string.IsNullOrEmpty(field))
					return obj;
				Type t = obj.GetType();
				const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				PropertyInfo p = t.GetProperty(field, flags);
				if (p != null)
					return p.GetValue(obj, null);
				FieldInfo f = t.GetField(field, flags);
				if (f != null)
					return f.GetValue(obj);
				return null;
			}
		}
	}

	MonoBehaviour mTarget;
	string mMethodName;
	Parameter[] mParameters;
	Callback mCallback;
	MethodInfo mMethod;
	bool mResolved;

	public EventDelegate()
	{
	}

	public EventDelegate(Callback call)
	{
		Set(call);
	}

	public EventDelegate(MonoBehaviour target, string methodName)
	{
		Set(target, methodName);
	}

	public Parameter[] parameters
	{
		get
		{
			Resolve();
			return mParameters;
		}
	}

	public void Set(Callback call)
	{
		mCallback = call;
		mTarget = null;
		mMethodName = null;
		mParameters = null;
		mMethod = null;
		mResolved = false;
	}

	public void Set(MonoBehaviour target, string methodName)
	{
		mCallback = null;
		mTarget = target;
		mMethodName = methodName;
		mParameters = null;
		mMethod = null;
		mResolved = false;
	}

	// Finds the target's method by name (public or not, here or in a base class) and makes one
	// parameter slot for each of its arguments.
	void Resolve()
	{
		if (mResolved || mCallback != null || (object)mTarget == null || string.IsNullOrEmpty(mMethodName))
			return;
		mResolved = true;
		const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		for (Type t = mTarget.GetType(); t != null && mMethod == null; t = t.BaseType)
		{
			foreach (MethodInfo m in t.GetMethods(flags | BindingFlags.DeclaredOnly))
			{
				if (m.Name == mMethodName)
				{
					mMethod = m;
					break;
				}
			}
		}
		int count = mMethod != null ? mMethod.GetParameters().Length : 0;
		mParameters = new Parameter[count];
		for (int i = 0; i < count; ++i)
			mParameters[i] = new Parameter();
	}

	public bool Execute()
	{
		if (mCallback != null)
		{
			mCallback();
			return true;
		}
		if (mTarget == null || string.IsNullOrEmpty(mMethodName))
			return false;
		Resolve();
		if (mMethod == null)
			return false;
		object[] args = new object[mParameters.Length];
		for (int i = 0; i < args.Length; ++i)
			args[i] = mParameters[i] != null ? mParameters[i].value : null;
		mMethod.Invoke(mTarget, args);
		return true;
	}

	bool Matches(EventDelegate other)
	{
		if (other == null)
			return false;
		if (mCallback != null || other.mCallback != null)
			return mCallback != null && other.mCallback != null && mCallback.Equals(other.mCallback);
		// A delegate by method name carries its own parameters: only the same one matches, so
		// adding a second one for the same method adds a second handler.
		return this == other;
	}

	bool Matches(Callback call)
	{
		return mCallback != null && call != null && mCallback.Equals(call);
	}

	// Runs each delegate of the list in order; a delegate that removes itself (or an earlier one)
	// while running does not make the next one skipped.
	public static void Execute(List<EventDelegate> list)
	{
		if (list == null)
			return;
		for (int i = 0; i < list.Count; )
		{
			EventDelegate del = list[i];
			if (del == null)
			{
				++i;
				continue;
			}
			del.Execute();
			if (i < list.Count && list[i] == del)
				++i;
		}
	}

	public static EventDelegate Add(List<EventDelegate> list, Callback callback)
	{
		if (list == null)
			return null;
		foreach (EventDelegate del in list)
		{
			if (del != null && del.Matches(callback))
				return del;
		}
		EventDelegate ed = new EventDelegate(callback);
		list.Add(ed);
		return ed;
	}

	public static void Add(List<EventDelegate> list, EventDelegate ev)
	{
		if (list == null || ev == null)
			return;
		foreach (EventDelegate del in list)
		{
			if (del != null && del.Matches(ev))
				return;
		}
		list.Add(ev);
	}

	public static void Set(List<EventDelegate> list, Callback callback)
	{
		if (list == null)
			return;
		list.Clear();
		if (callback != null)
			list.Add(new EventDelegate(callback));
	}

	public static bool Remove(List<EventDelegate> list, Callback callback)
	{
		if (list == null)
			return false;
		for (int i = 0; i < list.Count; ++i)
		{
			if (list[i] != null && list[i].Matches(callback))
			{
				list.RemoveAt(i);
				return true;
			}
		}
		return false;
	}

	public static bool Remove(List<EventDelegate> list, EventDelegate ev)
	{
		if (list == null)
			return false;
		for (int i = 0; i < list.Count; ++i)
		{
			if (list[i] != null && list[i].Matches(ev))
			{
				list.RemoveAt(i);
				return true;
			}
		}
		return false;
	}
}
