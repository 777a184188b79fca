/*
 * Connects LiteEntitySystem's peer interface to the game's Net layer over either LiteNetLib or
 * Steamworks. The server peer addresses a single player through plrId for every send and flush,
 * while the client peer always sends to the server. Both cap unreliable packets at 1000 bytes.
 */
using LiteEntitySystem.Transport;
using LiteNetLib;
using System;

namespace Together;

public class LESGallanixNetServerPeer : AbstractNetPeer {
	/// <summary>
	/// Holds 255 until ServerCreatePlayer sets the assigned player id, so sends made before that go
	/// to id 255.
	/// </summary>
	internal knetid plrId = 255;
	public LESGallanixNetServerPeer() {
	}

	/// <summary>
	/// Pushes queued data out at once: LiteNetLib through a manager update, Steamworks by flushing
	/// the Nagle buffer for this player only. Any other transport does nothing.
	/// </summary>
	public override void TriggerSend() {
		if (Net.Transport is TransportLiteNetLib lnl) {
			lnl.NetManager.TriggerUpdate();
		} else if (Net.Transport is TransportSteamworks steam) {
			steam.FlushNagle(plrId);
		}
	}

	public override void SendReliableOrdered(ReadOnlySpan<byte> data) => Net.Server_SendTo(DeliveryMethod.ReliableOrdered, data, plrId);
	public override void SendUnreliable(ReadOnlySpan<byte> data) => Net.Server_SendTo(DeliveryMethod.Unreliable, data, plrId);

	public override int GetMaxUnreliablePacketSize() {
		return 1000;
	}
	public override string ToString() {
		return base.GetType().Name + " - " + DebugHelp.GetPlayerFullDebugString(plrId);
	}
}

public class LESGallanixNetClientPeer : AbstractNetPeer {
	public LESGallanixNetClientPeer() {
	}

	/// <summary>
	/// Same as the server peer, except that the Steamworks flush is not limited to one player.
	/// </summary>
	public override void TriggerSend() {
		if (Net.Transport is TransportLiteNetLib lnl) {
			lnl.NetManager.TriggerUpdate();
			return;
		} else if (Net.Transport is TransportSteamworks steam) {
			steam.FlushNagle();
		}
	}

	public override void SendReliableOrdered(ReadOnlySpan<byte> data) => Net.Client_Send(DeliveryMethod.ReliableOrdered, data);
	public override void SendUnreliable(ReadOnlySpan<byte> data) => Net.Client_Send(DeliveryMethod.Unreliable, data);

	public override int GetMaxUnreliablePacketSize() {
		return 1000;
	}
	public override string ToString() {
		return $"{GetType().Name}";
	}
}
