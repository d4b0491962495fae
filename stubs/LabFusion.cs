// Stand-in for the LabFusion multiplayer mod: module messages, players and a lobby in which each
// player is one process and messages travel as UDP datagrams over loopback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        void SerializeValue(ref byte value);
    }

    /// <summary>Writes a message's data, or reads it back on the receiving side.</summary>
    internal sealed class NetSerializer : INetSerializer
    {
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;

        public NetSerializer(BinaryReader reader) => _reader = reader;
        public NetSerializer(BinaryWriter writer) => _writer = writer;

        public void SerializeValue(ref byte value)
        {
            if (_reader != null) value = _reader.ReadByte();
            else _writer.Write(value);
        }
    }
}

namespace LabFusion.SDK.Modules
{
    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);

        internal void Handle(ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        internal static readonly Dictionary<string, ModuleMessageHandler> handlers = new Dictionary<string, ModuleMessageHandler>();

        /// <summary>Messages are routed by the handler's type name, which can be registered once.</summary>
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new()
        {
            if (handlers.ContainsKey(typeof(T).Name)) throw new InvalidOperationException(typeof(T).Name + " is already registered");
            handlers[typeof(T).Name] = new T();
        }
    }
}

namespace LabFusion.Player
{
    public class PlayerID
    {
        public byte SmallID { get; }
        public bool IsMe { get; }

        public PlayerID(byte smallId, bool isMe)
        {
            SmallID = smallId;
            IsMe = isMe;
        }
    }

    public static class PlayerIDManager
    {
        public static readonly List<PlayerID> PlayerIDs = new List<PlayerID>();
    }
}

namespace LabFusion.Entities
{
    public class RigRefs
    {
        public RigManager RigManager { get; }
        public bool IsValid => RigManager != null;
        public Transform Head => IsValid ? RigManager.physicsRig.torso.rbHead.transform : null;

        public RigRefs(RigManager rig) => RigManager = rig;
    }

    public class NetworkPlayer
    {
        public string Username { get; }
        public RigRefs RigRefs { get; }
        public bool HasRig => RigRefs.IsValid;

        public NetworkPlayer(string username, RigManager rig)
        {
            Username = username;
            RigRefs = new RigRefs(rig);
        }
    }

    public static class NetworkPlayerManager
    {
        internal static readonly Dictionary<byte, NetworkPlayer> players = new Dictionary<byte, NetworkPlayer>();

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => players.TryGetValue(smallId, out player);
    }
}

namespace LabFusion.Network
{
    public enum NetworkChannel { Reliable }

    public readonly struct MessageRoute
    {
        public readonly byte Target;

        public MessageRoute(byte target, NetworkChannel channel) => Target = target;
    }

    public class ReceivedMessage
    {
        // Null when the message comes from no player of the lobby.
        public byte? Sender { get; internal set; }
        internal BinaryReader Data;

        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetSerializer(Data));
            return data;
        }
    }

    public static class MessageRelay
    {
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            if (Lobby.Endpoint == null) throw new InvalidOperationException("no lobby");
            var bytes = new MemoryStream();
            data.Serialize(new NetSerializer(new BinaryWriter(bytes)));
            Lobby.Endpoint.SendModule(route.Target, typeof(TMessage).Name, bytes.ToArray());
        }
    }

    public static class NetworkInfo
    {
        public static bool HasServer { get; internal set; }
    }

    /// <summary>
    /// One player's end of the lobby: a UDP socket on 127.0.0.1 at BasePort + SmallID. A datagram
    /// is [kind][sender's SmallID][body]; a pose body is the pelvis x, y, z and the yaw, a module
    /// body the handler's name then the message's data.
    /// </summary>
    public sealed class LobbyEndpoint : IDisposable
    {
        public const byte Pose = 1, Module = 2, Leave = 3;
        // PORTER_LOBBY_PORT sets the base port.
        public static int BasePort => int.TryParse(Environment.GetEnvironmentVariable("PORTER_LOBBY_PORT"), out var p) ? p : 47800;

        private readonly UdpClient _udp;
        private readonly byte _id;

        public LobbyEndpoint(byte smallId)
        {
            _id = smallId;
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, BasePort + smallId));
        }

        public void SendPose(byte to, Vector3 pelvis, float yaw) => Send(to, Pose, w => { w.Write(pelvis.x); w.Write(pelvis.y); w.Write(pelvis.z); w.Write(yaw); });
        public void SendModule(byte to, string handler, byte[] data) => Send(to, Module, w => { w.Write(handler); w.Write(data); });
        public void SendLeave(byte to) => Send(to, Leave, w => { });

        private void Send(byte to, byte kind, Action<BinaryWriter> body)
        {
            var bytes = new MemoryStream();
            var w = new BinaryWriter(bytes);
            w.Write(kind);
            w.Write(_id);
            body(w);
            _udp.Send(bytes.GetBuffer(), (int)bytes.Length, new IPEndPoint(IPAddress.Loopback, BasePort + to));
        }

        /// <summary>The next datagram received (kind, sender, reader over the body), or null.</summary>
        public (byte kind, byte from, BinaryReader body)? Receive()
        {
            if (_udp.Available == 0) return null;
            IPEndPoint from = null;
            var d = _udp.Receive(ref from);
            return (d[0], d[1], new BinaryReader(new MemoryStream(d, 2, d.Length - 2)));
        }

        public void Dispose() => _udp.Dispose();
    }

    /// <summary>This process's lobby: the local player's endpoint and the other players with their rigs.</summary>
    public static class Lobby
    {
        internal static LobbyEndpoint Endpoint;

        /// <summary>Where player n starts, the same in every process.</summary>
        public static Vector3 SpawnOf(byte smallId) => new Vector3(smallId, 0f, 0f);

        public static void Join(byte smallId, string name, params (byte id, string name)[] others)
        {
            Endpoint = new LobbyEndpoint(smallId);
            PlayerIDManager.PlayerIDs.Add(new PlayerID(smallId, true));
            foreach (var (id, username) in others)
            {
                PlayerIDManager.PlayerIDs.Add(new PlayerID(id, false));
                NetworkPlayerManager.players[id] = new NetworkPlayer(username, RigManager.Spawn(SpawnOf(id), 0f, username));
            }
            NetworkInfo.HasServer = true;
        }

        /// <summary>Tells the others and clears HasServer.</summary>
        public static void Leave()
        {
            if (Endpoint == null) return;
            foreach (var id in NetworkPlayerManager.players.Keys) Endpoint.SendLeave(id);
            Endpoint.Dispose();
            Endpoint = null;
            NetworkInfo.HasServer = false;
        }

        private static void Drop(byte id)
        {
            UnityEngine.Object.Destroy(NetworkPlayerManager.players[id].RigRefs.RigManager.gameObject);
            NetworkPlayerManager.players.Remove(id);
            PlayerIDManager.PlayerIDs.RemoveAll(p => p.SmallID == id);
        }

        /// <summary>Hands on what was received: poses move rigs, messages go to their handler, leaving drops the player.</summary>
        internal static void Receive()
        {
            for (var d = Endpoint?.Receive(); d != null; d = Endpoint?.Receive())
            {
                var (kind, from, body) = d.Value;
                bool known = NetworkPlayerManager.TryGetPlayer(from, out var player);
                if (kind == LobbyEndpoint.Module && ModuleMessageManager.handlers.TryGetValue(body.ReadString(), out var handler))
                    handler.Handle(new ReceivedMessage { Sender = known ? from : (byte?)null, Data = body });
                else if (kind == LobbyEndpoint.Pose && known && player.HasRig)
                    player.RigRefs.RigManager.Place(new Vector3(body.ReadSingle(), body.ReadSingle(), body.ReadSingle()), body.ReadSingle());
                else if (kind == LobbyEndpoint.Leave && known)
                    Drop(from);
            }
        }

        /// <summary>Sends the local pelvis position and yaw to the others.</summary>
        internal static void SendPose()
        {
            var rig = BoneLib.Player.RigManager;
            if (Endpoint == null || rig == null) return;
            foreach (var id in NetworkPlayerManager.players.Keys)
                Endpoint.SendPose(id, rig.physicsRig.torso.rbPelvis.position, rig.transform.eulerAngles.y);
        }
    }
}
