using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;

namespace Together
{
	/// <summary>
	/// For when we need to attach any type and it even isn't just Savable data. Doesn't require JsonObjectAttribute and is not serialized.
	/// </summary>
	public class AnyDataContainerComponent : MonoBehaviour
	{
		public readonly Dictionary<string, object> dict = new();

		public void Set(string key, object val)
		{
			dict[key] = val;
		}

		public bool WasntTouched(string key)
		{
			// Marks the key with true, so only the first call returns true; a stored 0 or false
			// counts as touched, since only null matches default.
			if (!dict.TryGetValue(key, out var val) || val == default || val == null)
			{
				dict[key] = true;
				return true;
			}
			else
			{
				return false;
			}
		}

		public T Get<T>(string key)
		{
			// Throws KeyNotFoundException when missing and InvalidCastException when the stored
			// type differs from T.
			return (T)dict[key];
		}

		public T GetOrDefault<T>(string key, T d)
		{
			if(dict.TryGetValue(key, out var val))
				return (T)val;
			else
				return d;
		}

		public T GetOrAdd<T>(string key, T d)
		{
			// An existing entry, even null, is returned as is; d is stored only when the key is
			// absent.
			if(dict.TryGetValue(key, out var val))
				return (T)val;
			dict[key] = d;
			return d;
		}

		public object this[string key]
		{
			get => dict[key];
			set => dict[key] = value;
		}
	}
}
