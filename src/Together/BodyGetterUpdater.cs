/*
 * Every cooldown seconds, 10 by default, moves this object's BodyGetterOverrider to the nearest
 * body, adding the overrider if it is missing; an optional condition can block the move.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using System;
using UnityEngine;
using Unity.VisualScripting;

namespace Together
{
	public class BodyGetterUpdater : MonoBehaviour
	{
		public float t;
		public float cooldown = 10f;
		public System.Func<GameObject, bool> condition;

		void Update()
		{
			t += Time.deltaTime;
			if (t > cooldown)
			{
				// The timer resets even when the condition says no, so the condition is checked
				// once per cooldown, not every frame.
				t = 0f;

				if (condition == null || condition(this.gameObject))
				{
					this.GetOrAddComponent<BodyGetterOverrider>().SetNearestBody();
				}
			}
		}
	}
}
