/*
 * Gates the spider's threat music on a check of the main camera position against the spider's
 * position and seeDistance. A false result skips the original method.
 */
using HarmonyLib;
using UnityEngine;

namespace Together;

[HarmonyPatch(typeof(SpiderHandler), "PlayThreatMusic")]
internal static class SpiderHandler_PlayThreatMusic_MultiplayerPatch
{
    private static bool Prefix(SpiderHandler __instance)
    {
        Vector2 cameraPosition = Camera.main.transform.position;
        Vector2 spiderPosition = __instance.transform.position;
        return KM.DistanceCheck(
            in cameraPosition,
            in spiderPosition,
            __instance.seeDistance);
    }
}
