// Stand-in for PurrNet's NetworkIdentity / NetworkBehaviour (not PurrNet's code): a behaviour with
// a network key that is the same on every player, an optional owner, and RPCs: SendRpc packs the
// arguments, the host checks them in ValidateIncomingRPC, and every player then runs the
// method's body "<Name>_Original_<index>".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PurrNet.Packing;
using UnityEngine;

namespace PurrNet
{
    public class NetworkIdentity : MonoBehaviour
    {
        private static readonly List<NetworkIdentity> All = new List<NetworkIdentity>();
        private static readonly Dictionary<string, MethodInfo> BodyCache = new Dictionary<string, MethodInfo>();

        private string _key;
        private PlayerID? _owner;

        public NetworkIdentity()
        {
            lock (All) All.Add(this);
        }

        /// <summary>
        /// The key that finds this object on every player: by default the type, the path of
        /// GameObject names and the owner. Set it when several such objects share a path.
        /// </summary>
        public string networkKey
        {
            get
            {
                if (!string.IsNullOrEmpty(_key)) return _key;
                string path = string.Empty;
                try
                {
                    for (Transform t = transform; t != null; t = t.parent) path = "/" + t.name + path;
                }
                catch { }
                return GetType().FullName + "@" + path + (_owner.HasValue ? "#" + _owner.Value.id : string.Empty);
            }
            set { _key = value; }
        }

        public PlayerID? owner => _owner;
        public bool hasOwner => _owner.HasValue;
        public PlayerID? localPlayer => StandInNet.LocalPlayer;
        public bool isServer => StandInNet.IsHost;
        public bool isClient => StandInNet.InSession;
        public bool isHost => StandInNet.IsHost;

        /// <summary>The owner's object; an unowned object belongs to the host (or to us alone offline).</summary>
        public bool isOwner
        {
            get
            {
                if (_owner.HasValue) return StandInNet.LocalPlayer.HasValue && _owner.Value == StandInNet.LocalPlayer.Value;
                return StandInNet.IsHost || !StandInNet.InSession;
            }
        }

        /// <summary>Sets the owner locally (every player does the same when spawning a player's object).</summary>
        public void GiveOwnership(PlayerID player)
        {
            _owner = player;
        }

        /// <summary>
        /// Sends the RPC named method (its [ServerRpc]/[ObserversRpc]/[TargetRpc] attribute gives
        /// the kind and options; none = observers, any sender). args are the arguments of
        /// "method_Original_index" without its trailing RPCInfo.
        /// </summary>
        protected void SendRpc(string method, int index, params object[] args)
        {
            StandInNet.SendRpc(this, Signature(method, index, default(PlayerID)), args ?? new object[0]);
        }

        /// <summary>Sends a target RPC to one player.</summary>
        protected void SendTargetRpc(PlayerID target, string method, int index, params object[] args)
        {
            RPCSignature sig = Signature(method, index, target);
            sig.type = RPCType.TargetRPC;
            StandInNet.SendRpc(this, sig, args ?? new object[0]);
        }

        /// <summary>
        /// The check an incoming RPC passes before it is run: on the host (asServer) the sender
        /// must be allowed to call it; players trust what the host relays.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected internal bool ValidateIncomingRPC<T>(RPCInfo info, RPCSignature signature, T data, bool asServer)
        {
            if (!asServer) return true;
            PlayerID host = StandInNet.HostPlayer ?? info.sender;
            switch (signature.type)
            {
                case RPCType.ServerRPC:
                    if (!signature.requireOwnership) return true;
                    return _owner.HasValue ? info.sender == _owner.Value : info.sender == host;
                default:
                    return !signature.requireServer || info.sender == host;
            }
        }

        /// <summary>The method body that an RPC runs.</summary>
        internal MethodInfo Body(string method, int index)
        {
            string name = method + "_Original_" + index;
            string cacheKey = GetType().FullName + ":" + name;
            lock (BodyCache)
            {
                MethodInfo m;
                if (BodyCache.TryGetValue(cacheKey, out m)) return m;
                for (Type t = GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (m == null) throw new MissingMethodException(GetType().Name, name);
                BodyCache[cacheKey] = m;
                return m;
            }
        }

        private RPCSignature Signature(string method, int index, PlayerID target)
        {
            var sig = new RPCSignature { type = RPCType.ObserversRPC, rpcName = method, rpcIndex = index, target = target };
            RpcAttribute attr = null;
            for (Type t = GetType(); t != null && attr == null; t = t.BaseType)
            {
                attr = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == method)
                    .Select(x => x.GetCustomAttribute<RpcAttribute>())
                    .FirstOrDefault(x => x != null);
            }
            switch (attr)
            {
                case ServerRpcAttribute s:
                    sig.type = RPCType.ServerRPC;
                    sig.requireOwnership = s.requireOwnership;
                    break;
                case ObserversRpcAttribute o:
                    sig.requireServer = o.requireServer;
                    sig.excludeOwner = o.excludeOwner;
                    break;
                case TargetRpcAttribute tr:
                    sig.type = RPCType.TargetRPC;
                    sig.requireServer = tr.requireServer;
                    break;
            }
            if (attr != null) sig.runLocally = attr.runLocally;
            return sig;
        }

        /// <summary>The live object with this key, or null.</summary>
        internal static NetworkIdentity Find(string key)
        {
            lock (All)
            {
                All.RemoveAll(x => x == null);
                // Live objects in the scene first, then inactive ones (templates).
                NetworkIdentity found = All.FirstOrDefault(x => x.networkKey == key && x.gameObject.activeInHierarchy)
                    ?? All.FirstOrDefault(x => x.networkKey == key);
                if (found != null) return found;
                // Objects made without a constructor call (copies) are found through the scene.
                foreach (NetworkIdentity ni in UnityEngine.Object.FindObjectsOfType(typeof(NetworkIdentity), true))
                {
                    if (!All.Contains(ni)) All.Add(ni);
                    if (found == null && ni.networkKey == key) found = ni;
                }
                return found;
            }
        }
    }

    public class NetworkBehaviour : NetworkIdentity
    {
    }
}
