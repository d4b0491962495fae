using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;
using Xunit;

// The mod keeps static state and the stand-in hosts too: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PorterJoueurs.Tests;

/// <summary>
/// One game as the program joins it: the local player Bob (2) with the quick menu, the mod loaded
/// by the stand-in loader; the other players are played through endpoints of the lobby.
/// </summary>
public abstract class Session : IDisposable
{
    protected const byte Start = 1, Stop = 2, Ack = 3, Refuse = 4;
    protected static readonly Vector3 Far = new Vector3(1f, 0.9f, 20f);
    private readonly StringWriter _out = new StringWriter();
    private readonly List<Peer> _peers = new List<Peer>();
    protected readonly RigManager Me;
    protected Peer Alice;

    protected Session()
    {
        Console.SetOut(_out);
        MelonHost.Reset();
        Me = Player.RigManager = RigManager.Spawn(Lobby.SpawnOf(2), 0f, "Bob");
        UIRig.Create("Objets", "Avatar");
    }

    protected void Join(params (byte, string)[] more)
    {
        Lobby.Join(2, "Bob", more.Prepend(((byte)1, "Alice")).ToArray());
        Alice = Open(1);
    }

    protected static void Load() => MelonHost.Load(Path.Combine(AppContext.BaseDirectory, "PorterJoueurs.dll"));

    protected Peer Open(byte id)
    {
        var peer = new Peer(id);
        _peers.Add(peer);
        return peer;
    }

    /// <summary>Runs the game; each frame may first do something.</summary>
    protected void Run(float seconds, Action<int> each = null)
    {
        for (int i = 0; i < Math.Round(seconds * 50); i++)
        {
            each?.Invoke(i);
            MelonHost.Frame();
            foreach (var peer in _peers) peer.Listen();
        }
    }

    protected string Shown => _out.ToString();
    protected static PopUpMenuView Menu => UIRig.Instance.popUpMenu;
    protected static string Entry() => Menu.radialPageView.m_HomePage.items.Select(i => i.name).SingleOrDefault(n => n is "Porter" or "Poser" or "Descendre");
    protected Vector3 Pelvis => Me.physicsRig.torso.rbPelvis.position;
    protected static RigManager RigOf(byte id) => NetworkPlayerManager.TryGetPlayer(id, out var p) ? p.RigRefs.RigManager : null;

    /// <summary>Where the carried pelvis belongs behind a carrier's pelvis facing yaw.</summary>
    protected static Vector3 Behind(Vector3 pelvis, float yaw) => pelvis + Vector3.up * 0.15f - new Vector3(MathF.Sin(yaw * MathF.PI / 180f), 0f, MathF.Cos(yaw * MathF.PI / 180f)) * 0.28f;

    protected static void Near(Vector3 want, Vector3 got, float within = 0.05f)
        => Assert.True(Vector3.Distance(want, got) < within, $"expected {want}, got {got}");

    /// <summary>How many collider pairs between the two rigs have their collisions ignored.</summary>
    protected static int IgnoredPairs(RigManager a, RigManager b)
        => a.physicsRig.GetComponentsInChildren<Collider>(true).Sum(ca => b.physicsRig.GetComponentsInChildren<Collider>(true).Count(cb => UnityEngine.Physics.GetIgnoreCollision(ca, cb)));

    public void Dispose()
    {
        Lobby.Leave();
        foreach (var peer in _peers) peer.Dispose();
    }

    /// <summary>Another player, through a second endpoint of the lobby.</summary>
    protected sealed class Peer : IDisposable
    {
        private readonly LobbyEndpoint _endpoint;
        private readonly List<byte> _heard = new List<byte>();

        public Peer(byte id) => _endpoint = new LobbyEndpoint(id);

        public void Say(byte action) => _endpoint.SendModule(2, "CarryMessage", new[] { action });
        public void MoveTo(Vector3 pelvis, float yaw = 0f) => _endpoint.SendPose(2, pelvis, yaw);

        public void Listen()
        {
            for (var d = _endpoint.Receive(); d != null; d = _endpoint.Receive())
                if (d.Value.kind == LobbyEndpoint.Module && d.Value.body.ReadString() == "CarryMessage") _heard.Add(d.Value.body.ReadByte());
        }

        /// <summary>The mod's carry messages to this player since last asked.</summary>
        public byte[] Heard()
        {
            Listen();
            var heard = _heard.ToArray();
            _heard.Clear();
            return heard;
        }

        public void Dispose() => _endpoint.Dispose();
    }
}
