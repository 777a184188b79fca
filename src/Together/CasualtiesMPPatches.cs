using CasualtiesTogetherUtils;
using HarmonyLib;
using Unity.VisualScripting;

namespace Together
{
[HarmonyPatch(typeof(ManualDefibMinigame), "Update")]
public static class ManualDefibMinigame_Update_MultiplayerPatch
{
	public static void Postfix(ManualDefibMinigame __instance)
	{
		if (!Net.IsRunning) return;
		// For a patient simulated on another machine, the trace is drawn from that body's ECG
		// height instead of following it live.
		if (__instance.onTorso && __instance.limb != null && !__instance.limb.IsBodyLocal())
		{
			__instance.ecg.followBody = false;
			__instance.ecg.writeHeight = __instance.limb.body.GetECGHeight(__instance.ecg.timeToUpdate - 0.028f);
		}
	}
}

[HarmonyPatch(typeof(Minigame), "PhysicsUpdate")]
public static class Minigame_PhysicsUpdate_MultiplayerPatch
{
	public static void Postfix(Minigame __instance, ref float deltaTime)
	{
		if (!Net.IsRunning) return;
		// An AED on a remote patient steps a CPRHandler pointed at that body each physics tick.
		if (__instance is AEDMinigame aed && !aed.limb.body.IsBodyLocal())
		{
			CPRHandler cpr = MinigameBase.main.GetOrAddComponent<CPRHandler>();
			cpr.pacient = aed.limb.body;
			cpr.MG_PhysicsUpdate(deltaTime);
			// The host's copy of the patient is the one that counts: a healer on a client sends it the push; the host's own push goes to the patient's owner too.
			if (!aed.limb.body.TryGetNetBody(out NetBody patient)) return;
			if (Net.IsServer) MedicalSync.Server_QueueSendCharacterHealth(patient, true);
			else
			{
				var w = Multiplayer.CreateNamedWriter("CustomCommand");
				w.Put("cpr " + patient.netId.id + " " + deltaTime.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
				Net.Client_Send(LiteNetLib.DeliveryMethod.ReliableOrdered, w);
			}
		}
	}

	/// <summary>The host pushes its copy of a patient near the healer by one physics step and sends the patient's health.</summary>
	[CTPostInit]
	private static void Init() => ServerMain.ServerCustomCommandsDict["cpr"] = (plr, cmd, args) =>
	{
		if (plr == null || plr.body == null || args.Length < 3 || !ushort.TryParse(args[1], out ushort id) || !NetBody.TryGetNetBodyFromId((knetid)id, out NetBody patient)
			|| !float.TryParse(args[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float dt) || dt <= 0f || dt > 0.1f
			|| !KM.DistanceCheck(plr.body, patient.body, SharedMain.max_player_interaction_distance)) return;
		CPRHandler cpr = patient.GetOrAddComponent<CPRHandler>();
		cpr.pacient = patient.body;
		cpr.MG_PhysicsUpdate(dt);
		MedicalSync.Server_QueueSendCharacterHealth(patient, true);
	};
}
}
