/*
 * Saves each networked body's unchipped flag before the modifier initializes and writes the flags
 * back when it is disabled, then empties the saved set. Both patches use the same dictionary, so
 * Disable restores whatever the last Initialize saved.
 */
using CasualtiesTogetherUtils;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Together
{
	[HarmonyPatch(typeof(UnchippedModifier), "Initialize")]
	static class UnchippedModifier_Initialize_MultiplayerPatch
	{
		internal static Dictionary<NetBody, bool> OriginalUnchippedStates = new();

		static void Prefix(UnchippedModifier __instance)
		{
			if(!Net.IsRunning) return;

			foreach (var instance in NetBody.all_instances)
			{
				// Assigning by index overwrites, so a second Initialize replaces the earlier
				// values instead of throwing on duplicate keys.
				OriginalUnchippedStates[instance] = instance.unchipped;
			}
		}
	}

	[HarmonyPatch(typeof(UnchippedModifier), "Disable")]
	static class UnchippedModifier_Disable_MultiplayerPatch
	{
		static void Postfix(UnchippedModifier __instance)
		{
			if(!Net.IsRunning) return;

			UnchippedModifier_Initialize_MultiplayerPatch.OriginalUnchippedStates ??= new();

			try
			{
				foreach (var kvp in UnchippedModifier_Initialize_MultiplayerPatch.OriginalUnchippedStates)
				{
					if (kvp.Key != null) // still exists
						kvp.Key.SetUnchipped(kvp.Value);
				}
			}
			catch(Exception e)
			{
				log.error(e);
			}
			// Runs after the catch, so the saved set is dropped even if restoring failed partway.
			UnchippedModifier_Initialize_MultiplayerPatch.OriginalUnchippedStates.Clear();
		}
	}
}
