using CasualtiesTogetherUtils;
using HarmonyLib;
using LiteNetLib.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Unity.VisualScripting;
using UnityEngine;

namespace Together
{
	/// <summary>
    /// Patchwork for [Entity].GetComponent&lt;Body&gt;/.body accesses.
	/// Allows attaching to anything that
	/// A: dynamically updates the Nearest Body, or
	/// B: Set the Body explicitly.
    /// </summary>
	public class BodyGetterOverrider : MonoBehaviour
	{
		/// <summary>
		/// The single target that all three transpilers put into patched IL.
		/// </summary>
		private static readonly MethodInfo GetBodyStaticMethodInfo = AccessTools.Method(
			typeof(BodyGetterOverrider), nameof(GetBodyStatic), null, null);
		
		
		public Body body;

		void Start()
		{
			// Resolves and caches the body early, so the first patched access does not search.
			GetBody(); // pre-initialize
		}

		/// <summary>
		/// Overrides Body for this component and synchronizes with all children.
		/// </summary>
		public void SetBody(Body b)
		{
			body = b;
			// Includes this object itself and inactive children.
			foreach(var go in GetComponentsInChildren<BodyGetterOverrider>(true))
				go.body = b;
		}

        #region GetBody/GetBodyStatic

		/// <summary>
		/// Prefferred method for locally attached component.
		/// </summary>
        /// <returns>Returns cached body if is not null, fetches it from all possible resources, at worst from GetNearestBodyPrioritizeAlive.</returns>
		public Body GetBody()
		{
			// Order: a Body in the parents, then the nearest body preferring living ones, then the
			// local player's body. The result stays cached until body is set to null.
			if(body == null)
			{
				if(TryGetBodyFromParent())
					return body;
				
				SetNearestBody(); // All other options are shit, switch to local GetNeasrestBodyPrioritizeAlive
				
				if(body == null) // If you still couldn't find it, switch to local player's body. Components needing netbodies should not be created :)
					body = PlayerCamera.main.body;

				return body;
			}
			else return body;
		}
		/// <summary>
		/// Redirects to GetBody. Supposed to be here just for transpiler methods.
		/// </summary>
		public Body GetBody(object source) => GetBody(); // You shouldn't get here via transpiler, since it has a specialized GetBodyStatic function.


		/// <summary>
        /// Redirector method for __instance.GetComponent&lt;Body&gt;() and __instance.body for methods.--
		/// It's a feature-full GetComponent&lt;Body&gt; for this mod.
        /// </summary>
        /// <param name="source">
		/// Effectively runs the CurrentSelf.GetOrAddComponent&lt;BodyGetterOverrider&gt;().GetBody routine
		/// on the object this call was initally meant for. If BodyGetterOverrider is attached to a non-Component,
		/// e.g. CrystalEffect, we can use GetBody() with the original crystal component.
		/// </param>
		/// CurrentSelf = (source as Component ?? (source as CrystalEffect)?.crystal).
        public static Body GetBodyStatic(object source)
		{
			// Accepts a Component or a CrystalEffect, which goes through its crystal; any other
			// type throws. An overrider is added when missing.
			if (source == null)
				throw new System.ArgumentNullException(nameof(source));

			Component currentComponent = null;

			if (source is Component c)
				currentComponent = c;
			else if (source is CrystalEffect cr)
				currentComponent = cr.crystal;
			else
				throw new InvalidTypeException(source.GetType().FullName + " (" + source.ToSafeString() + ") " + "is not supported in GetBodyStatic!");

			// Ensure BodyGetterOverrider
			var overrider = currentComponent.GetComponent<BodyGetterOverrider>();
			if (!overrider)
				overrider = currentComponent.AddComponent<BodyGetterOverrider>();

			// Get the body
			var body = overrider.GetBody(currentComponent);
			// Patched code never receives null from here; it gets an exception instead.
			if (body == null)
				throw new InvalidOperationException("Could not resolve Body for " + currentComponent.GetType().FullName);

			return body;
		}

		/// <summary>
		/// This will reset the GetBody to a new body found globally, replacing the old net body.
		/// </summary>
		public void SetNearestBody()
		{
			var options = NetBody.GetNearestBodyPrioritizeAlive(transform.position);
			var netbody = options.Item1;

			// A null result keeps the current body.
			if (netbody != null)
			{
				body = netbody.body; // may be the same as before
			}
		}
		#endregion

		/// <summary>
		/// Allows Get-only components that are atteched to a Body parent to work directly.
		/// </summary>
		public bool TryGetBodyFromParent()
			=> TryGetBodyFromParent(out _);
		public bool TryGetBodyFromParent(out Body b)
		{
			// GetComponentInParent also checks this object's own GameObject; a found body replaces
			// the cache.
			b = GetComponentInParent<Body>();
			if(b != null)
			{
				body = b;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Redirects calls to Body-returning getters declared on targetType or its subtypes. The
		/// instance already on the stack becomes the source argument, so the stack stays balanced.
		/// </summary>
		public static IEnumerable<CodeInstruction> TranspileGetter(IEnumerable<CodeInstruction> instructions, System.Type targetType)
		{
			List<CodeInstruction> codes = new List<CodeInstruction>(instructions);

			for (int i = 0; i < codes.Count; i++)
			{
				var code = codes[i];

				// Look for calls or virtual calls
				if (code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt)
				{
					var method = code.operand as MethodInfo;
					if (method != null && 
						method.IsSpecialName && 
						method.Name.StartsWith("get_") && 
						method.ReturnType == typeof(Body) &&
						method.DeclaringType != null &&
						targetType.IsAssignableFrom(method.DeclaringType))
					{
						// Replace with CALL to GetBodyStatic
						code.opcode = OpCodes.Call;
						code.operand = GetBodyStaticMethodInfo;
					}
				}
			}

			return codes;
		}
		
		public static IEnumerable<CodeInstruction> TranspileField(IEnumerable<CodeInstruction> instructions, System.Type targetType)
		{
			List<CodeInstruction> codes = new List<CodeInstruction>(instructions);

			for (int i = 0; i < codes.Count; i++)
			{
				var code = codes[i];

				// Ldfld pops the instance and pushes a Body, just as the static call does, so the
				// swap keeps the stack unchanged.
				if (code.opcode == OpCodes.Ldfld)
				{
					var field = code.operand as FieldInfo;
					if (field != null &&
						field.FieldType == typeof(Body) &&
						field.DeclaringType != null &&
						targetType.IsAssignableFrom(field.DeclaringType))
					{
						code.opcode = OpCodes.Call;
						code.operand = GetBodyStaticMethodInfo;
					}
				}
			}

			return codes;
		}
		
		public static IEnumerable<CodeInstruction> TranspileRawAccess(IEnumerable<CodeInstruction> instructions, System.Type targetType)
		{
			List<CodeInstruction> codes = new List<CodeInstruction>(instructions);

			// Stops one short of the end because each match also reads the next instruction.
			for (int i = 0; i < codes.Count - 1; i++)
			{
				var code = codes[i];
				var next = codes[i + 1];

				// check for Ldsfld PlayerCamera::main followed by Ldfld Body PlayerCamera::body
				if (code.opcode == OpCodes.Ldsfld &&
					code.operand is FieldInfo fieldStatic &&
					fieldStatic.FieldType == typeof(PlayerCamera) &&
					next.opcode == OpCodes.Ldfld &&
					next.operand is FieldInfo fieldInstance &&
					fieldInstance.DeclaringType == typeof(PlayerCamera) &&
					fieldInstance.FieldType == typeof(Body))
				{
					// Replace the original field load with our call
					code.opcode = OpCodes.Ldarg_0;
					// PlayerCamera.main.body becomes GetBodyStatic(this); Ldarg_0 is the instance
					// only in instance methods.
					code.operand = null;   // push the source object
					next.opcode = OpCodes.Call;
					next.operand = GetBodyStaticMethodInfo;
				}
			}

			return codes;
		}

		public static IEnumerable<CodeInstruction> TranspileAll(IEnumerable<CodeInstruction> instructions, ILGenerator generator, System.Type targetType)
		{
			// The patterns do not overlap: the first two never touch Ldsfld, and the last never
			// rewrites a call.
			return TranspileRawAccess(TranspileField(TranspileGetter(instructions, targetType), targetType), targetType);
		}
		
		public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase __originalMethod)
		{
			// The patched method's declaring type becomes targetType, so getter and field rewrites
			// apply only to that type and its subtypes.
			return TranspileAll(instructions, generator, __originalMethod.DeclaringType);
		}

		public static void HarmonyPatchEntireClass(Harmony harmony, Type targetType)
		{
			// Only instance methods declared on this type are patched; abstract and open generic
			// methods are skipped.
			foreach (var method in targetType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Cast<MethodBase>().Distinct())
			{
				if (method.IsAbstract || method.ContainsGenericParameters)
					continue;
				
				harmony.Patch(method,
					transpiler: new HarmonyMethod(typeof(BodyGetterOverrider), nameof(Transpiler))
				);
			}
		}
	}
}
