/*
 * A set that treats two values as equal when every float from KeyArray is within eps of the
 * other's. Each value is filed under two integer buckets taken from its rounded key sum, and
 * lookups search both buckets of the queried value. Add returns an already stored near match
 * instead of inserting.
 */
using System.Collections.Generic;
using UnityEngine;

public class NearHashSet<TValue> where TValue : INearable
{
	public NearHashSet(float eps = 0.001f)
	{
		this.m_dict = new Dictionary<int, HashSet<TValue>>();
		this.SetEps(eps);
	}

	/// <summary>
	/// Counts buckets, not values; one value may sit in two buckets.
	/// </summary>
	public int Count
	{
		get
		{
			return this.m_dict.Count;
		}
	}

	/// <summary>
	/// The bucket width on the summed keys is 10·eps, via the coefficient 0.1/eps (100 for eps
	/// 0.001). Values already stored keep the buckets computed with the old coefficient.
	/// </summary>
	public void SetEps(float eps)
	{
		this.m_eps = eps;
		this.m_roundCoeff = 0.1f / eps;
	}

	public bool TryGetValue(TValue value, out TValue inValue)
	{
		float[] keys;
		int key0;
		int key1;
		this.GetKeys(value, out keys, out key0, out key1);
		return this.TryGetValue(keys, key0, key1, out inValue);
	}

	/// <summary>
	/// Callers get one shared instance for each group of near-equal values: the stored match if
	/// there is one, otherwise value itself after it is stored.
	/// </summary>
	public TValue Add(TValue value)
	{
		float[] keys;
		int key0;
		int key1;
		this.GetKeys(value, out keys, out key0, out key1);
		TValue result = default(TValue);
		if (this.TryGetValue(keys, key0, key1, out result))
		{
			return result;
		}
		this.AddWODuplicateCheck(value, key0, key1);
		return value;
	}

	public void Clear()
	{
		this.m_dict.Clear();
	}

	public HashSet<TValue> GetHashSet()
	{
		HashSet<TValue> hashSet = new HashSet<TValue>();
		foreach (HashSet<TValue> other in this.m_dict.Values)
		{
			hashSet.UnionWith(other);
		}
		return hashSet;
	}

	private bool TryGetValue(float[] keys, int key0, int key1, out TValue inValue)
	{
		inValue = default(TValue);
		HashSet<TValue> hashSet = null;
		if (this.m_dict.TryGetValue(key0, out hashSet))
		{
			foreach (TValue stored in hashSet)
			{
				if (this.EqualValues(keys, stored))
				{
					inValue = stored;
					return true;
				}
			}
		}
		if (key0 != key1)
		{
			hashSet = null;
			if (this.m_dict.TryGetValue(key1, out hashSet))
			{
				foreach (TValue stored in hashSet)
				{
					if (this.EqualValues(keys, stored))
					{
						inValue = stored;
						return true;
					}
				}
			}
		}
		return false;
	}

	private bool EqualValues(float[] keys, TValue b)
	{
		float[] otherKeys = b.KeyArray();
		for (int i = 0; i < keys.Length; i++)
		{
			if (Mathf.Abs(keys[i] - otherKeys[i]) > this.m_eps)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// With coefficient 100, sum 1.234 gives key0 = round(123.4) = 123 and key1 = round(123.9) =
	/// 124, while sum 1.236 gives 124 for both, so the two values share bucket 124.
	/// </summary>
	private void GetKeys(TValue value, out float[] keys, out int key0, out int key1)
	{
		keys = value.KeyArray();
		float sum = 0f;
		foreach (float key in keys)
		{
			sum += key;
		}
		key0 = Mathf.RoundToInt(sum * this.m_roundCoeff);
		key1 = Mathf.RoundToInt(sum * this.m_roundCoeff + 0.5f);
	}

	private void AddWODuplicateCheck(TValue value, int key0, int key1)
	{
		HashSet<TValue> hashSet = null;
		if (!this.m_dict.TryGetValue(key0, out hashSet))
		{
			hashSet = new HashSet<TValue>();
			this.m_dict.Add(key0, hashSet);
		}
		hashSet.Add(value);
		if (key0 != key1)
		{
			hashSet = null;
			if (!this.m_dict.TryGetValue(key1, out hashSet))
			{
				hashSet = new HashSet<TValue>();
				this.m_dict.Add(key1, hashSet);
			}
			hashSet.Add(value);
		}
	}

	private Dictionary<int, HashSet<TValue>> m_dict;

	private float m_eps = 0.001f;

	private float m_roundCoeff = 100f;
}
