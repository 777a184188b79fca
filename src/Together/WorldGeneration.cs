/*
 * Harmony patches on the world generator that carry block edits, block damage and world
 * regeneration from the server to the other clients, and change generation for biome depth 8. On
 * the server, each SetBlock call is queued into one of two capped lists. FlushChangedBlocks packs
 * each list into one message, sends it to every client except the host, and empties the list, so
 * it has to be called regularly elsewhere. At depth 8, the top chunk-high band of the world has
 * block 36 swapped for 37 and is kept free of lava fills and geysers. Other patches swap
 * coroutines for multiplayer versions, remove blocks near remote players during earthquakes, and
 * hand out per-layer rewards.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using CasualtiesTogether;
using System.Collections.Generic;
using CasualtiesTogetherUtils;
using System.Linq;

namespace Together
{
    [HarmonyPatch(typeof(WorldGeneration), "SetBlock", typeof(Vector2Int), typeof(ushort))]
    public static class WorldGeneration_SetBlock_MultiplayerPatch
    {
        /// <summary>
        /// Pairs a position narrowed to Vector2Int16 with a block id; FlushChangedBlocks writes
        /// these one after another into a single SetBlock message.
        /// </summary>
        public struct ChangedBlockInfo : INetSerializeByMemcpy
        {
            public Vector2Int16 pos;
            public ushort block;

            public ChangedBlockInfo(in Vector2Int16 p, in ushort b)
            {
                pos = p;
                block = b;
            }

            public BlockInfo GetBlockInfo()
            {
                return WorldGeneration.world.GetBlockInfo(this.block);
            }

            // Implicit conversion in-place
            public static implicit operator BlockInfo(ChangedBlockInfo b) => b.GetBlockInfo();
        }
        /// <summary>
        /// Caps the unreliable queue; changes past 96 between two flushes are dropped and never
        /// sent.
        /// </summary>
        private static readonly int MaxChangedBlocksQueue = 96;

        public static readonly List<ChangedBlockInfo> changedBlocks = new List<ChangedBlockInfo>(MaxChangedBlocksQueue);
        /// <summary>
        /// The starting capacity is 64, but QueueBlockChange allows up to 256 entries, so this list
        /// can grow past it.
        /// </summary>
        public static readonly List<ChangedBlockInfo> reliableChangedBlocks = new List<ChangedBlockInfo>(64);

        /// <summary>
        /// Each writer is created once with the SetBlock id and reset after every send while
        /// keeping that id, so entries always follow the header.
        /// </summary>
        private static NetDataWriter writer = Net.CreateWriter(NetmsgId.SetBlock);
        private static NetDataWriter reliableWriter = Net.CreateWriter(NetmsgId.SetBlock);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void QueueBlockChange(in WorldGeneration __instance, in Vector2Int pos, in ushort block, in bool IsNoUpdate)
        {
            
            // Only a server whose world is already generated queues changes; clients and writes
            // made before generation finishes are ignored.
            if(!Multiplayer.IsNetworkActiveAndIsServer() || !SharedMain.LocalWorldIsGenerated)
            {
                return;
            }
           
            // Writes made while doing_autoUpdateChunk is set are not queued at all.
            if(WorldGenerationGenerateBlockCirclePatch.doing_autoUpdateChunk) 
            {
                return;
            }

            ChangedBlockInfo bi = new ChangedBlockInfo((Vector2Int16)pos, in block);
            // Block 37 goes to the reliable queue, up to 256 entries; every other id goes to the
            // unreliable queue, up to 96. Overflow is discarded silently.
            if(block == 37)
            {
                if(reliableChangedBlocks.Count < 256)
                {
					reliableChangedBlocks.Add(bi);
				}
			}
			else
            {
				if (changedBlocks.Count < MaxChangedBlocksQueue)
				{
					changedBlocks.Add(bi);
				}
			}
		}

        public static void FlushChangedBlocks()
        {
            // When syncing is impossible, both queues are cleared so stale changes are not sent by
            // a later flush.
            if (!Multiplayer.IsNetworkActiveAndIsServer() || !SharedMain.LocalWorldIsGenerated || !WorldChunkSync._TILE_SYNC_ENABLED)
            {
                changedBlocks.Clear();
                reliableChangedBlocks.Clear();
                return;
            }
                
            if(changedBlocks.Count > 0)
            {
                // The whole queue travels in one packet; for example, 40 queued changes become one
                // unreliable message holding 40 entries.
                int Count = changedBlocks.Count;
                for (int i = 0; i < Count; i++)
                {
                    writer.Put(changedBlocks[i]);
                }

                Net.Server_SendToClients(DeliveryMethod.Unreliable, in writer, ServerMain.AllClientIdsExceptHost);

                // Without this reset the next flush would append to the old payload and resend
                // these changes.
                writer.ResetKeepMsgId();
                changedBlocks.Clear();
            }
            if (reliableChangedBlocks.Count > 0)
            {
				int Count = reliableChangedBlocks.Count;
				for (int i = 0; i < Count; i++)
				{
					reliableWriter.Put(reliableChangedBlocks[i]);
				}

                Net.Server_SendToClients(DeliveryMethod.ReliableUnordered, in reliableWriter, ServerMain.AllClientIdsExceptHost);

                reliableWriter.ResetKeepMsgId();
				reliableChangedBlocks.Clear();
			}
		}

        /// <summary>
        /// Returns true so the original SetBlock still runs after queuing; IsNoUpdate is always
        /// false here.
        /// </summary>
        static bool Prefix(WorldGeneration __instance, Vector2Int pos, ushort block)
        {
			bool IsNoUpdate = false;
			QueueBlockChange(in __instance, in pos, in block, in IsNoUpdate);
            return true;
        }
    }

	[HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.RegenerateWorld))]
	public static class RegenerateWorldPatch
	{
		public static void Prefix(WorldGeneration __instance, bool __0)
		{
			try
			{
				// __0 is the first argument of RegenerateWorld, passed through unchanged.
				LobbyHostTransfer.ArmBoundary(__instance, __0);
				Con.UnNoclip();
				if(Net.IsRunning)
				{
				    if(Net.IsServer)
				    {
				        var netevent = Net.CreateWriter(NetmsgId.CLIENT_Announce_RegenerateWorld);
				        // doPod is sent as a ushort, 1 or 0.
				        netevent.Put((ushort)(__instance.doPod ? 1 : 0));
				        Net.Server_SendToClientsVeryReliable(netevent, ServerMain.AllClientIdsExceptHost);
						Multiplayer.DoMultiplayerStatusMessageLog(Lang.Get("worldgen_announced_regen"));
						// Unless the rules keep inventory on respawn, players whose bodies are
						// dead drop everything before the world is rebuilt.
						if(!Multiplayer.rules.RespawnKeepInventory)
						{
				        	foreach(var scav in ScavPlayer.BodyToPlayerDict)
				        	{
				        	    if(!scav.Key.alive)
				        	    {
				        	        scav.Value.Server_DropAllInventory();
				        	    }
				        	}
						}
				    }
				    else
				    {
				        // Clients only record that the server is generating; the announcement to
				        // clients comes from the server branch.
				        ClientMain.ServerIsGeneratingWorld = true;
				    }
				}
				NetObjectRegistry.UnregisterAllObjectsButKeepInventory();

				SharedMain.LastWorldgenFinishTime = Time.realtimeSinceStartupAsDouble;
				// Every player must request a spawn location, load in and reach the exit again for the new world.
				foreach(var scav in ScavPlayer.AllPlayers)
				{
					if(scav.ServerPlayerState != null)
					{
						scav.ServerPlayerState.did_give_spawn_location = false;
						scav.ServerPlayerState.is_loaded_in = false;
					}
					scav.ResetEntropy();
					scav.levelPlayTime = 0;
					scav.finishedLayer = false;
				}
			}
			catch (Exception e)
			{
				// Exceptions are logged and swallowed; a void prefix lets the original
				// RegenerateWorld run either way.
				log.error(e);
			}
		}
	}

	[HarmonyPatch(typeof(WorldGeneration), "GenerateEntityAtPos")]
	public static class WorldGeneration_GenerateEntityAtPos_MultiplayerPatch
	{
		public static void Prefix(WorldGeneration __instance, Vector2 pos, GameObject basObj)
		{
			// Each direct child of basObj is registered before the original places the entity.
			foreach(Transform t in basObj.transform)
			{
				ScavMPBuildingSynchronizer.RegisterNonUniqueIdBg(t, false);
			}
		}
	}
	
	[HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Update))]
	static class WorldGeneration_Update_EarthquakeBlocksPatch
	{
		/// <summary>
		/// The squared radius, 60 × 60 = 3600, so distances are compared without a square root.
		/// </summary>
		const float DiscReachSqr = 60f * 60f;

		static readonly List<Vector2> quake_centers = new List<Vector2>();

		static void Postfix(WorldGeneration __instance)
		{
			if (!Net.IsServer || __instance == null || __instance.earthquakeIntensity <= 0f)
				return;

			float dt = Time.deltaTime;
			if (dt <= 0f)
				return;

			// Treated as a rate per second: a roll succeeds when Random.value < 16 × intensity ×
			// dt. With intensity 0.5 and dt 0.02 the threshold is 0.16, about eight removals per
			// second for each player.
			float p_per_tick = 16f * __instance.earthquakeIntensity;

			// Rebuilt every frame. The local camera body goes in first, so remote players within
			// 60 units of it are skipped, and so are players near a remote player counted earlier.
			quake_centers.Clear();

			PlayerCamera main_cam = PlayerCamera.main;
			if (main_cam != null && main_cam.body != null)
				quake_centers.Add(main_cam.body.transform.position);

			foreach (ScavPlayer scav in ScavPlayer.BodyToPlayerDict.Values)
			{
				if (scav == null || scav.IsLocal || scav.body == null || !scav.IsAlive())
					continue;

				Vector2 pos = scav.body.transform.position;
				if (DiscHits(pos))
					continue;

				quake_centers.Add(pos);

				// Because insideUnitCircle has length up to 1, the offset below reaches from 0 to
				// 30 units, not just 5 to 30.
				if (UnityEngine.Random.value / dt >= p_per_tick)
					continue;

				Vector2 block_pos = pos + UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(5f, 30f);
				Vector2Int tile = __instance.WorldToBlockPos(block_pos);
				// Setting block 0 goes through the SetBlock prefix, so the removal is queued for
				// clients.
				__instance.SetBlock(tile, 0);
			}
		}

		static bool DiscHits(Vector2 center)
		{
			for (int i = 0; i < quake_centers.Count; i++)
			{
				if ((quake_centers[i] - center).sqrMagnitude <= DiscReachSqr)
					return true;
			}

			return false;
		}
	}

	[HarmonyPatch(typeof(WorldGeneration), "UpdateWorld")]
	static class WorldGeneration_UpdateWorld_GeothermalSpawnRow_MultiplayerPatch
	{
		static void Prefix(WorldGeneration __instance)
		{
			// Runs only while the world is still generating at depth 8, before UpdateWorld uses
			// the blocks.
			if (__instance == null || __instance.biomeDepth != 8 || !__instance.generatingWorld)
				return;

			ScrubHotRock(__instance);
		}

		/// <summary>
		/// True for positions above halfHeight minus one chunk, the same top band that ScrubHotRock
		/// clears in array rows.
		/// </summary>
		internal static bool InSpawnBand(Vector2 worldPos)
		{
			WorldGeneration world = WorldGeneration.world;
			if (world == null || world.biomeDepth != 8)
				return false;

			int chunk = WorldGeneration.CHUNKSIZE;
			// A CHUNKSIZE below 8 is replaced by 32; every band calculation in this file uses that
			// same rule.
			if (chunk < 8)
				chunk = 32;

			return worldPos.y > world.halfHeight - chunk;
		}

		static void ScrubHotRock(WorldGeneration world)
		{
			ushort[,] blocks = world.worldBlocks;
			if (blocks == null)
				return;

			int chunk = WorldGeneration.CHUNKSIZE;
			if (chunk < 8)
				chunk = 32;

			int w = blocks.GetLength(0);
			int h = blocks.GetLength(1);
			// For example, with h = 256 and chunk = 32, rows 224 to 255 are scrubbed; a chunk
			// taller than the array clamps to row 0.
			int yStart = h - chunk;
			if (yStart < 0)
				yStart = 0;

			for (int x = 0; x < w; x++)
			{
				for (int y = yStart; y < h; y++)
				{
					if (blocks[x, y] == 36)
						blocks[x, y] = 37;
				}
			}
		}
	}

	[HarmonyPatch(typeof(WorldGeneration), "PlaceLiquids")]
	static class WorldGeneration_PlaceLiquids_GeothermalSpawnRow_MultiplayerPatch
	{
		static bool Prefix(WorldGeneration __instance, float perChunk, byte type, int maxFill)
		{
			// Only lava fills (type 6) at depth 8 are replaced; every other call runs the
			// original.
			if (__instance == null || __instance.biomeDepth != 8 || type != 6
				|| FluidManager.main == null)
				return true;

			int sBand = WorldGeneration.CHUNKSIZE;
			if (sBand < 8)
				sBand = 32;

			// For example, 10 × 8 chunks at 0.5 per chunk gives 40 fill attempts.
			float fills = __instance.chunkWidth * __instance.chunkHeight * perChunk;
			// y is drawn from the bottom up to halfHeight minus the band, so no fill starts inside
			// the top band.
			float yMax = __instance.halfHeight - sBand;

			for (int i = 0; i < fills; i++)
			{
				Vector2 vector = new Vector2(
					UnityEngine.Random.Range(-__instance.halfWidth, __instance.halfWidth),
					UnityEngine.Random.Range(-__instance.halfHeight, yMax));
				FluidManager.main.StartFill(__instance.WorldToBlockPos(vector), type, maxFill);
			}

			return false;
		}
	}

	[HarmonyPatch(typeof(GeyserScript), "Start")]
	static class GeyserScript_Start_GeothermalSpawnRow_MultiplayerPatch
	{
		static void Postfix(GeyserScript __instance)
		{
			if (__instance == null)
				return;

			if (!WorldGeneration_UpdateWorld_GeothermalSpawnRow_MultiplayerPatch.InSpawnBand(__instance.transform.position))
				return;

			// Geysers whose position after Start lies in the spawn band are destroyed.
			UnityEngine.Object.Destroy(__instance.gameObject);
		}
	}

	[HarmonyPatch(typeof(WorldGeneration), "GeothermalLavaCool")]
	static class WorldGeneration_GeothermalLavaCool_AllPlayers_MultiplayerPatch
	{
		static bool Prefix(WorldGeneration __instance, ref IEnumerator __result)
		{
			// Clients and offline games keep the original coroutine.
			if (!Net.IsRunning || !Net.IsServer)
				return true;

			__result = CoolLavaNearAllPlayers(__instance);
			return false;
		}

		static IEnumerator CoolLavaNearAllPlayers(WorldGeneration world)
		{
			// Runs until generation starts again or the world is destroyed.
			while (world != null && !world.generatingWorld)
			{
				// forceRain raises the attempts per tick from 1 to 5.
				int rolls = world.forceRain ? 5 : 1;
				for (int i = 0; i < rolls; i++)
				{
					Body body = PickCoolBody();
					if (body == null)
						continue;

					Vector2 move = body.transform.position;
					// Samples a point up to 16 units from the chosen body.
					Vector2 pos = move + UnityEngine.Random.insideUnitCircle * 8f * 2f;

					// Lava found there becomes block 37 and its liquid is cleared; setting the
					// fluid sync timer to 10 hurries a fluid sync to clients.
					if (FluidManager.main != null && FluidManager.main.GetLiquid(pos) == 6)
					{
						world.SetBlock(pos, (ushort)37);
						FluidManager.main.SetLiquid(pos, 0);

						if (WorldChunkSync.singleton != null)
							WorldChunkSync.singleton.timer_TilemapFluidSync = 10f;
					}
				}

				// About 15 ticks per second.
				yield return new WaitForSeconds(0.066f);
			}
		}

		static Body PickCoolBody()
		{
			List<ScavPlayer> alive = ScavPlayer.AllLivingPlayers;
			if (alive != null && alive.Count > 0)
			{
				// Starts at a random index and wraps around, returning the first living player
				// with a body; if none has one, it falls back to the camera body.
				int start = UnityEngine.Random.Range(0, alive.Count);
				for (int i = 0; i < alive.Count; i++)
				{
					ScavPlayer scav = alive[(start + i) % alive.Count];
					if (scav?.body != null)
						return scav.body;
				}
			}

			if (PlayerCamera.main == null)
				return null;

			return PlayerCamera.main.body;
		}
	}

	[HarmonyPatch(typeof(WorldGeneration), "DamageBlock", new[] { typeof(Vector2Int), typeof(float), typeof(bool), typeof(bool), typeof(bool) })]
	public static class WorldGenerationDamageBlockAnnouncePatch
	{
		// Set elsewhere around a damage call; when it is null, netId 0 is sent.
		public static NetBody cur_damaging_netbody = null;
		public static void Postfix(WorldGeneration __instance, Vector2Int pos, float dmg, bool hitSound = true, bool bonusMetal = false, bool ignoreLoot = false)
		{
			if(Net.IsRunning)
			{
				if (Net.IsServer)
				{
					// Damage is relayed only while the block still has a damage record.
					BlockDamage bd = __instance.GetBlockDamage(pos);
					
					if (bd != null)
					{                
						NetDataWriter writer = Net.CreateWriter(NetmsgId.PlayerDamageBlockRelay);
                    	if (cur_damaging_netbody != null)
                        	writer.Put((ushort)cur_damaging_netbody.netId);
                    	else
                        	writer.Put((ushort)0);

						writer.Put(pos);
						writer.Put(bd.damage);
						Net.Server_SendToClients(DeliveryMethod.Unreliable, writer, ServerMain.AllClientIdsExceptHost);
					}
				}
			}
		}
	}

	[HarmonyPatch(typeof(WorldGeneration), "FinishWorldGeneration")]
	public static class WorldGeneration_FinishWorldGeneration_MultiplayerPatch
	{
        public static bool Prefix(WorldGeneration __instance, ref IEnumerator __result)
        {
            // Returns the multiplayer coroutine instead, and false skips the original.
            __result = WorldMP.Patched_FinishWorldGeneration();
            return false;
        }
	}

	[HarmonyPatch(typeof(WorldGeneration), "WorldPlacePlayer")]
	public static class WorldGeneration_WorldPlacePlayer_MultiplayerPatch
	{
        public static bool Prefix(WorldGeneration __instance, ref IEnumerator __result)
        {
            // Same replacement for player placement.
            __result = WorldMP.Patched_WorldPlacePlayer();
            return false;
        }
	}

	[HarmonyPatch(typeof(WorldGeneration), "IncreaseDepthByLayer")]
	static class WorldGeneration_IncreaseDepthByLayer_MultiplayerPatch
	{
		static void Postfix()
		{
			if (!Net.IsServer)
				return;

			foreach (var body in ScavPlayer.BodyToPlayerDict.Keys)
			{
				if (body == null || body.skills == null)
					continue;

				// Only non-local bodies get the 80 Scavenger experience, while every body with a
				// NetBody has its health queued for sending.
				if (!body.IsBodyLocal())
					body.skills.AddExp((int)SkillNames.Scavenger, 80f);

				if (body.TryGetNetBody(out var netBody))
					MedicalSync.Server_QueueSendCharacterHealth(netBody, true);
			}
		}
	}
}
