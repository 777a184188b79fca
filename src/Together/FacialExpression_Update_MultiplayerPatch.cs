using System.Collections.Generic;
using HarmonyLib;
using LiteNetLib.Utils;
using UnityEngine;
using CasualtiesTogetherUtils;
using Unity.VisualScripting;

namespace Together;

// Emote-based facial expression pause patch
[HarmonyPatch(typeof(FacialExpression), "Update")]
static class FacialExpression_Update_MultiplayerPatch
{
    /// <summary>
    /// Keeps the face's own eye list and a paused list in which every slot holds the same frozen
    /// eye, so any index the animation picks shows that one sprite.
    /// </summary>
    class FacialExpressionPause : MonoBehaviour
    {
        public List<Eye> originalEyeList = null;
        public List<Eye> pausedEyeList = null;
        public FacialExpression face => GetComponent<FacialExpression>();
        public bool lastAlive = true; // track previous alive state to detect transitions

        void Awake()
        {
            if (TryGetComponent(out FacialExpression face))
            {
                this.originalEyeList = face.eyeList;
            }
        }

        public void SetPausedEye(Eye curEye)
        {
            this.pausedEyeList = new List<Eye>();
            // The paused list matches the original list's length so every index the face code uses
            // stays in range. Requires originalEyeList to be set.
            for (int i = 0; i < this.originalEyeList.Count; i++)
            {
                this.pausedEyeList.Add(curEye);
            }
        }

        // Helper: get current eye index + doBackEye flag (byte + bool protocol)
        public (byte EyeIndex, bool DoBackEye) GetCurrentExpressionId()
        {
            Sprite curEyeSprite = face.eyes.sprite;
            // Index 2 is the fallback when the current sprite matches no entry.
            byte foundId = 2;
            Eye curEye = originalEyeList.Find(x => x.front == curEyeSprite || x.back == curEyeSprite);
            // When nothing matches, Find returns a default Eye whose front is null, so the
            // fallback is kept.
            if (curEye.front != null)
            {
                // The index travels as one byte, so only the first 256 entries can be sent.
                foundId = (byte)originalEyeList.IndexOf(curEye);
            }
            bool doBack = face.doBackEye;
            return (foundId, doBack);
        }

        // Helper: resolve one of the underlying eye sprites given an eye index & whether to use the back sprite.
        // If index/doBack not provided, current state is used.
        public Sprite GetEyeSprite(byte? index = null, bool? doBackEye = null)
        {
            var cur = GetCurrentExpressionId();
            byte idx = index ?? cur.EyeIndex;
            bool back = doBackEye ?? cur.DoBackEye;
            // An index from the network is used unchecked and throws if it is outside the list.
            Eye eye = originalEyeList[idx];
            return back ? eye.back : eye.front;
        }

        // Helper: build a fully frozen Eye struct (front & back use the same sprite)
        public Eye GetFrozenEye(byte? index = null, bool? doBackEye = null)
        {
            Sprite sprite = GetEyeSprite(index, doBackEye);
            return new Eye { front = sprite, back = sprite, lightMult = 0f };
        }
    }

    static bool Prefix(FacialExpression __instance)
    {
        var face = __instance;
        var body = face.body;
        // Ensure component exists and capture original list the first time we see the body.
        var comp = face.GetOrAddComponent<FacialExpressionPause>();
        if (comp.originalEyeList == null) comp.originalEyeList = face.eyeList;

        // If alive state changed since last frame, swap the eye list
        if (body.alive != comp.lastAlive)
        {
            if (body.alive)
            {
                // Resume normal animation: point to original list
                face.eyeList = comp.originalEyeList;
                comp.pausedEyeList = null; // paused list no longer needed
            }
            else
            {
                // Capture snapshot ONCE on death if not already built
                if (comp.pausedEyeList == null)
                {
                    var idPair = comp.GetCurrentExpressionId();
                    byte eyeId = idPair.EyeIndex;
                    bool doBack = idPair.DoBackEye;
                    // Indices 3, 5 and 7 become 0 before freezing. The mapped index is also the
                    // one sent, so clients freeze on the same eye.
                    switch (eyeId) { case 3: case 5: case 7: eyeId = 0; break; }
                    Eye frozenEye = comp.GetFrozenEye(eyeId, doBack);
                    comp.SetPausedEye(frozenEye);

                    // Server broadcast snapshot (only once per death)
                    if (Multiplayer.IsNetworkActiveAndIsServer() && body.TryGetNetBody(out NetBody nb))
                    {
                        // Layout is ushort netId, byte index, bool doBack. It must match the read
                        // order in the FacePause receiver.
                        NetDataWriter writer = Multiplayer.CreateNamedWriter("FacePause");
                        writer.Put((ushort)nb.netId);
                        writer.Put(eyeId);
                        writer.Put(doBack);
                        // Unreliable and sent once per death. If the packet is lost, the client
                        // keeps the snapshot its own Prefix built.
                        Net.Server_SendToClients(LiteNetLib.DeliveryMethod.Unreliable, writer, ServerMain.AllClientIdsExceptHost);
                    }
                }

                // Enter paused state
                face.eyeList = comp.pausedEyeList;
            }
        }

        // Update last alive snapshot (after we decide state)
        comp.lastAlive = body.alive;
        return true; // let original method still run
    }

    [CTPostInit]
    static void FacePause()
    {
        Multiplayer.RegisterCustomClientReceiver("FacePause", r =>
        {
            r.Get(out knetid netId);
            r.Get(out byte index);
            r.Get(out bool doBackEye);
            if (NetBody.TryGetNetBodyFromId(netId, out var nb))
            {
                var body = nb.body;
                var face = body.GetFace();
                var comp = face.GetOrAddComponent<FacialExpressionPause>();
                Eye frozen = comp.GetFrozenEye(index, doBackEye);
                // This is stored even while the body is alive. The client's next death transition
                // then finds pausedEyeList set and uses the server's eye instead of its own.
                comp.SetPausedEye(frozen);
                if (!body.alive)
                {
                    face.eyeList = comp.pausedEyeList; // force frozen look on clients when already dead
                }
            }
        });
    }
}
