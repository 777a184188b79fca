using CasualtiesTogetherUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

namespace Together
{
	/// <summary>
	/// Makes it easier to store persistent save data across server restarts.
	/// Provides Dictionary interface. Sets/Gets key-value by persistent ID.
	/// </summary>
	[Saveable]
	[JsonObject(MemberSerialization.OptIn)]
	public class SaveDataComponent : MonoBehaviour
	{
		private static ulong IdCounter = 1;

		[JsonProperty]
		public ulong persistentId { get; private set; }
		

		void Awake()
		{
		}
		/// <summary>
		/// A loaded id is kept; otherwise the counter is taken. The counter then passes every id
		/// seen, e.g. loaded 7 with counter 3 gives 8.
		/// </summary>
		void Start()
		{
			// If no persistent ID was loaded, assign a new one
			if (persistentId == 0)
				persistentId = IdCounter;

			// Track the max ID so new ones don't clash
			IdCounter = Math.Max(IdCounter + 1, persistentId + 1);
		}

		[JsonProperty]
		public Dictionary<string, string> dict = new();

		public void Set(string key, string val)
		{
			dict[key] = val;
		}

		public bool WasntTouched(string key)
		{
			// A missing or null entry counts as untouched; the key is then set to "1", so only the
			// first call per key returns true.
			if(!dict.TryGetValue(key, out var val) || val == default || val == null)
			{
				dict[key] = "1";
				return true;
			}
			else
			{
				return false;
			}
		}

		public string GetOrDefault(string key, string d)
		{
			if(dict.TryGetValue(key, out var val))
				return val;
			else
				return d;
		}


		public string this[string key]
		{
			// Throws KeyNotFoundException for a missing key; use GetOrDefault when absence is
			// expected.
			get => dict[key];
			set => dict[key] = value;
		}
	}
}
