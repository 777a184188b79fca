/*
 * forces OnWillRenderObject on a target behaviour when the game would not call it itself. Update
 * picks a path by the target's type. For traders, TickTrader sets _wantSim each frame, and
 * AfterCam reads it once the main camera has rendered. On a client, gun mines and blood sucker
 * traps get their own ticks. For any other target on the server, the method is called by
 * reflection when the tracker reports the object visible but none of its renderers is drawn. Both
 * call paths share the cached _willRender lookup.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Together
{
    public class OnWillRenderObject_ForceForMPComponent : MonoBehaviour
    {
        /// <summary>
        /// GetComponent runs on every read, so each use looks the component up again.
        /// </summary>
        public SyncInfoGameObjectTracker tracker => GetComponent<SyncInfoGameObjectTracker>(); 
        public Renderer renderer => GetComponent<Renderer>(); 
        
        
        /// <summary>
        /// the behaviour whose OnWillRenderObject is forced; its type decides which path Update
        /// takes.
        /// </summary>
        public MonoBehaviour target;
        /// <summary>
        /// filled on first use from every child renderer of the target, inactive ones included.
        /// </summary>
        private Renderer[]  _childRenderers;
        // resolved once and reused
        private MethodInfo  _willRender;
        
           // whether a trader should be simulated this frame; read after the main camera renders.
           bool _wantSim;

           /// <summary>
           /// Camera.onPostRender is a static event, so removing the handler in OnDisable stops a
           /// disabled or destroyed component from still being called after each camera renders.
           /// </summary>
           void OnEnable()  => Camera.onPostRender += AfterCam;
           void OnDisable() => Camera.onPostRender -= AfterCam;

           // decides whether a trader is simulated: hostile traders and traders near a living body
           // always are, and on the server also those the tracker sees.
           void TickTrader(TraderScript trader)
           {
               if (trader == null || !Net.IsRunning)
               {
                   // clearing the flag here keeps AfterCam from acting on an earlier frame's
                   // decision.
                   _wantSim = false;
                   return;
               }

               TraderProbe.Tick(trader, "sim");

               if (Net.IsClient)
               {
                   var local = CasualtiesTogetherUtils.Util.GetLocalBody();
                   var localNear = local != null && Vector2.Distance(trader.transform.position, local.transform.position) < 12f;
                   // for example, a trader 10 units from the local body is under the 12 unit limit
                   // and is simulated; at 13 units it is simulated only if hostile.
                   _wantSim = trader.hostile || localNear;
                   return;
               }

               // the server measures against the closest living body, not just its own.
               var closest = TrackerTrader.ClosestLiving(trader.transform.position);
               var near = closest != null && Vector2.Distance(trader.transform.position, closest.transform.position) < 12f;

               // keep this object awake and out of chunk sleep while the trader matters.
               if (trader.hostile || near)
               {
                   if (!gameObject.activeSelf) gameObject.SetActive(true);
                   ChunkSleep.Ignore(gameObject);
               }

               // && binds tighter than ||, so tracker visibility counts only when a tracker
               // exists.
               _wantSim = trader.hostile || near || tracker != null && tracker.isVisible;

               TraderScript_OnWillRender_PinLog.EnsureClimb(trader);
           }

           void AfterCam(Camera cam)
           {
               if (cam != Camera.main || !_wantSim || target is not TraderScript trader) return;
               // skips the forced call when the trader's own OnWillRenderObject already ran this
               // frame, so it does not run twice.
               if (TraderScript_OnWillRender_PinLog.RanThisFrame(trader)) return;
               InvokeWillRender();
           }

           void InvokeWillRender()
           {
                    // the flags take in static and inherited methods as well.
                    _willRender ??= target.GetType().GetMethod("OnWillRenderObject",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static |
                        BindingFlags.FlattenHierarchy);
                    if (_willRender == null) return;
                    // a failure is logged rather than thrown, so the post-render callback carries
                    // on.
                    try { _willRender.Invoke(target, null); }
                    catch (Exception e) { Plugin.log.LogError($"Failed force OnWillRenderObject for {target?.name}\n{e}"); }
                }
           
           
                    void CacheRenderers()
                    {
                        if (target == null) return;
                        // only a non-empty result is kept; an empty one means the lookup is
                        // repeated next time.
                        if (_childRenderers is { Length: > 0 }) return;
                        _childRenderers = target.GetComponentsInChildren<Renderer>(true);
                    }
                    
                    bool AnyRendererVisible()
                    {
                        CacheRenderers();
                        // with no renderers to check, the object counts as not drawn and the
                        // forced call goes ahead.
                        if (_childRenderers is not { Length: > 0 }) return false;
                        for (var i = 0; i < _childRenderers.Length; i++)
                        {
                            var r = _childRenderers[i];
                            if (r != null && r.isVisible) return true;
                        }
                        return false;
                    }

                    void Update()
                    {
                        // traders are handled separately.
                        if (target is TraderScript trader)
                        {
                            TickTrader(trader);
                            return;
                        }

                        // on a client only the gun mine and blood sucker traps are ticked here.
                        if (Net.IsClient)
                        {
                            if (target is GunmineScript mine) TrapClaim.TickClientGun(mine);
                            if (target is BloodSuckerScript suckerTrap) BloodSuckerClientVisual.Tick(suckerTrap);
                            return;
                        }

                        try
                        {
                            // Unity's bool conversion treats a destroyed tracker as missing too.
                            if (!tracker)
                            {
                                return;
                            }

                            if (!target)
                            {
                                return;
                            }
                            
                            if (tracker is { isVisible: false }) return;
                            // game draws, nothing to do
                            if (AnyRendererVisible())
                            { 
                                return;
                            }

                            // the tracker sees the object but no renderer of it is drawn, so call
                            // OnWillRenderObject for it.
                            _willRender ??= target.GetType().GetMethod("OnWillRenderObject",
                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);
                            if (_willRender == null)
                            {
                                // this lands in the catch below, so a target with no such method
                                // logs an error on every frame it is visible.
                                throw new Exception($"OnWillRenderObject wasnt found wtf {target.GetType()}");
                            }
                            _willRender.Invoke(target, null);
                        }
                        catch (Exception e)
                        {
                            Plugin.log.LogError($"Failed force OnWillRenderObject for {target?.name}\n{e}");
                        }
                    }
    }
}
