// Stand-in for PurrNet's player ids and RPC descriptions (not PurrNet's code): PlayerID,
// RPCInfo, RPCSignature, the RPC attributes and RPCPacket, whose data.packer the host's
// ValidateIncomingRPC (and the plug-in's relay filter) can read with Packer<T>.
using System;
using PurrNet.Packing;

namespace PurrNet
{
    /// <summary>A player's number in the current network session (the host is usually 1).</summary>
    [Serializable]
    public struct PlayerID : IEquatable<PlayerID>
    {
        public ushort id;

        public PlayerID(ushort id)
        {
            this.id = id;
        }

        public bool Equals(PlayerID other) => id == other.id;
        public override bool Equals(object obj) => obj is PlayerID p && Equals(p);
        public override int GetHashCode() => id;
        public override string ToString() => "PlayerID:" + id;

        public static bool operator ==(PlayerID a, PlayerID b) => a.id == b.id;
        public static bool operator !=(PlayerID a, PlayerID b) => a.id != b.id;
    }

    /// <summary>Who sent the RPC being run (filled in by the network; default when called directly).</summary>
    public struct RPCInfo
    {
        public PlayerID sender;
        public bool asServer;
    }

    public enum RPCType
    {
        ServerRPC,
        ObserversRPC,
        TargetRPC,
    }

    /// <summary>How an RPC travels and who may send it.</summary>
    public struct RPCSignature
    {
        public RPCType type;
        public string rpcName;
        public int rpcIndex;
        /// <summary>ServerRPC: only the object's owner (the host for unowned objects) may call it.</summary>
        public bool requireOwnership;
        /// <summary>Observers/Target RPC: only the host may call it.</summary>
        public bool requireServer;
        /// <summary>The caller runs it at once and is skipped when it comes back.</summary>
        public bool runLocally;
        /// <summary>Observers RPC: not run on the object's owner.</summary>
        public bool excludeOwner;
        /// <summary>Target RPC: the one player it is for.</summary>
        public PlayerID target;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public abstract class RpcAttribute : Attribute
    {
        public bool runLocally;
    }

    /// <summary>Runs on the host only.</summary>
    public sealed class ServerRpcAttribute : RpcAttribute
    {
        public bool requireOwnership;

        public ServerRpcAttribute(bool requireOwnership = true, bool runLocally = false)
        {
            this.requireOwnership = requireOwnership;
            this.runLocally = runLocally;
        }
    }

    /// <summary>Runs on every player of the session (checked by the host first).</summary>
    public sealed class ObserversRpcAttribute : RpcAttribute
    {
        public bool requireServer;
        public bool excludeOwner;

        public ObserversRpcAttribute(bool requireServer = true, bool runLocally = false, bool excludeOwner = false)
        {
            this.requireServer = requireServer;
            this.runLocally = runLocally;
            this.excludeOwner = excludeOwner;
        }
    }

    /// <summary>Runs on one player (checked by the host first).</summary>
    public sealed class TargetRpcAttribute : RpcAttribute
    {
        public bool requireServer;

        public TargetRpcAttribute(bool requireServer = true, bool runLocally = false)
        {
            this.requireServer = requireServer;
            this.runLocally = runLocally;
        }
    }

    /// <summary>The packed arguments of an RPC.</summary>
    public struct RPCData
    {
        public BitPacker packer;
    }

    /// <summary>One RPC on the wire: which object, which method, and the packed arguments.</summary>
    public struct RPCPacket
    {
        /// <summary>The object's network key (NetworkIdentity.networkKey), the same on every player.</summary>
        public string networkKey;
        public string rpcName;
        public int rpcIndex;
        public PlayerID senderId;
        public RPCData data;
    }
}
