/*
 * Bridges LiteEntitySystem into the game's logging and networking. The logger sends library
 * messages to a BepInEx log source and, when a console is present, to that console too. The type
 * map registers five entity classes under ids 2 through 6 for the entity managers. Two receivers
 * pass incoming entity-system messages to the server or client entity manager. The packet struct
 * captures a body's position, motion and piggyback state.
 */
using System;
using CasualtiesTogetherUtils;
using LiteEntitySystem;
using LiteEntitySystem.Internal;

namespace Together;

public class LiteEntitySystemLogger : LiteEntitySystem.ILogger
{
    public const string name = "LES";
    public const string prefix1 = $"{name}: ";
    
    public BepInEx.Logging.ManualLogSource Logger = BepInEx.Logging.Logger.CreateLogSource(name);

    /// <summary>
    /// Info messages are written only in verbose mode.
    /// </summary>
    public void Log(string log)
    {
        if (Together.log.verbose)
        {
            Logger.LogInfo(log);
            if (Together.log.con)
                Together.log.con.LogToConsole(prefix1 + log);
        }
    }

    /// <summary>
    /// Errors are always written, even when verbose mode is off.
    /// </summary>
    public void LogError(string log)
    {
        Logger.LogError(log);
        if (Together.log.con)
            Together.log.con.LogToConsole($"<color=red>{name} ERROR: "+log+"</color>");
    }

    public void LogWarning(string log)
    {
        if (Together.log.verbose)
        {
            Logger.LogWarning(log);
            if (Together.log.con)
                Together.log.con.LogToConsole($"<color=yellow>{name} WARN: "+log+"</color>");
        }
    }
}

public sealed class ScavEntityTypesMap : EntityTypesMap
{
    /// <summary>
    /// Returns this so calls can chain; id 0 is rejected, and MaxId tracks the largest id
    /// registered so far.
    /// </summary>
    public ScavEntityTypesMap Register<TEntity>(ushort id, EntityConstructor<TEntity> constructor)
        where TEntity : InternalEntity
    {
        if (id == 0)
            throw new ArgumentNullException("id");
        EntityClassInfo<TEntity>.ClassId = id;
        RegisteredTypes.Add(typeof (TEntity), new RegisteredTypeInfo(id, id.ToString(), t => (TEntity) constructor(t)));
        MaxId = Math.Max(MaxId, id);
        return this;
    }

    public static EntityTypesMap CreateTypesMap() {
        // Post-increment hands out 2, 3, 4, 5 and 6 in call order, so reordering the calls changes
        // every class id.
        ushort i = 2;
        return new ScavEntityTypesMap().Register(i++, t => new BasePlayer(t))
            .Register(i++, t => new BasePlayerController(t))
            .Register(i++, t => new SyncBody(t))
            .Register(i++, t => new SyncInfo(t))
            .Register(i++, t => new ServerWorldStateSingleton(t));
    }

    [ServerReceiver((byte)NetmsgId.LiteEntitySystem)]
    private static void ServerReceiver__LiteEntitySystem(knetid clientId, LiteNetLib.Utils.NetDataReader reader) {
        // The id is narrowed to a byte; with no matching player, the message is dropped.
        NetPlayer? player = Net.ServerEntityManager.GetPlayer((byte)(ushort)clientId);
        if (player is null)
            return;
        // Steps the reader back one byte, so the byte just before the current position is included
        // in what Deserialize receives.
        reader.SkipBytes(-1);
        byte[] b = reader.GetRemainingBytes();
        Net.ServerEntityManager.Deserialize(player, b);
    }

    [ClientReceiver((byte)NetmsgId.LiteEntitySystem, true)]
    private static void ClientReceiver__LiteEntitySystem(knetid _, LiteNetLib.Utils.NetDataReader reader) {
        reader.SkipBytes(-1);
        byte[] b = reader.GetRemainingBytes();
        Net.ClientEntityManager.Deserialize(b);
    }
}

public struct BodyTeleportPacket : INetSerializeByMemcpy
{
    public UnityEngine.Vector2 Position;
    public UnityEngine.Vector2 Velocity;
    public float RagdollTime;
    public bool IsRight;
    public bool IsPiggyback;
    public knetid Piggyback;
    /// <summary>
    /// Piggyback stays default unless the body is piggybacking.
    /// </summary>
    public BodyTeleportPacket(NetBody nb) {
        Piggyback = new();
        Position = nb.GetPosition();
        Velocity = nb.body.GetVelocity();
        RagdollTime = nb.body.shock;
        IsRight = nb.body.isRight;
        IsPiggyback = nb.IsPiggybacking();
        if (IsPiggyback) {
            Piggyback = nb.piggybacking_on!.netId;
        }
    }
}
