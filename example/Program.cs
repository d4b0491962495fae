// One player's game with the mod loaded, the host's part done by the stand-ins of stubs/.
// Arguments: <id>=<name> for this player, then one for each other player of the lobby; alone it
// plays solo. Commands on standard input, one a line: see README.md.
using System.Diagnostics;
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using LabFusion.Entities;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;

// Parsing and printing use the invariant culture, so "walk 0.5 1" reads the same and positions
// print with a dot on any machine locale.
System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
// Each argument is split at '=', so "2=Bob" becomes (2, "Bob"); the first pair is the local
// player.
var players = args.Select(a => a.Split('=')).Select(p => (id: byte.Parse(p[0]), name: p[1])).ToArray();
var (me, myName) = players[0];
// The local rig is set as Player.RigManager before the mod loads, so that MelonHost.Frame can walk
// it and Lobby.SendPose can send its pose.
var rig = Player.RigManager = RigManager.Spawn(Lobby.SpawnOf(me), 0f, myName);
string[] gameEntries = { "Objets", "Avatar", "Réglages" };
var menu = UIRig.Create(gameEntries).popUpMenu;
// The NPC stands 1.5 m along z from player 1's spawn; SpawnOf gives the same point in every
// process.
var npc = AIBrain.Spawn(Lobby.SpawnOf(1) + new Vector3(0f, 0f, 1.5f));
// When playing solo there is no lobby: Lobby.Endpoint stays null, so Frame's receive and send
// steps do nothing and Lobby.Leave returns at once.
if (players.Length > 1) Lobby.Join(me, myName, players[1..]);
// The mod loads after the rig, menu, NPC and lobby exist, and the level-loaded hook is raised only
// afterwards, so handlers it subscribes while initialising receive it.
MelonHost.Load(Path.Combine(AppContext.BaseDirectory, "PorterJoueurs.dll"));
Hooking.RaiseLevelLoaded("Exemple");

void Where(string who, RigManager r) => Console.WriteLine($"{who}: {r.physicsRig.torso.rbPelvis.position} {r.transform.eulerAngles.y:0}°");

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    var arg = words.Length > 1 ? words[1] : "";
    switch (words.FirstOrDefault())
    {
        case "wait":
            var clock = Stopwatch.StartNew();
            // There are 50 frames of 0.02 s per second of wait, so "wait 2" runs 100 frames.
            for (int frame = 1; frame <= float.Parse(arg) * 50; frame++)
            {
                MelonHost.Frame(0.02f);
                // Each frame sleeps until its due time counted from the start, not for a fixed 20
                // ms: frame 3 is due at 60 ms, so after 45 ms it sleeps 15, and a late frame
                // sleeps 0.
                Thread.Sleep(Math.Max(0, frame * 20 - (int)clock.ElapsedMilliseconds));
            }
            break;
        case "press":
            if (!menu.Press(arg)) Console.WriteLine($"No \"{arg}\" in the quick menu.");
            break;
        case "open":
            menu.isActive = true;
            menu.radialPageView.Render(menu.radialPageView.m_HomePage);
            break;
        case "close":
            menu.isActive = false;
            break;
        case "walk":
            // The velocity stays until the next walk command, so "walk 0 0" stops the player.
            var v = arg.Split(' ').Select(float.Parse).ToArray();
            rig.physicsRig.walk = new Vector3(v[0], 0f, v[1]);
            break;
        case "turn":
            // The rig turns about the head's position, so the head stays where it is.
            rig.controllerRig.transform.RotateAround(Player.Head.position, Vector3.up, float.Parse(arg));
            break;
        case "where":
            Where(myName, rig);
            foreach (var p in players[1..])
                if (NetworkPlayerManager.TryGetPlayer(p.id, out var other) && other.HasRig) Where(p.name, other.RigRefs.RigManager);
            Console.WriteLine($"NPC: {npc.GetComponentsInChildren<Rigidbody>(true)[0].position}");
            break;
        case "die":
            Hooking.RaisePlayerDeath(rig);
            break;
        case "reload":
            Hooking.RaiseLevelUnloaded();
            // UIRig.Instance is replaced before the level-loaded hook, so handlers of that hook
            // see the new menu.
            menu = UIRig.Create(gameEntries).popUpMenu; // the new level has its own menu
            Hooking.RaiseLevelLoaded("Exemple");
            break;
        default:
            Console.WriteLine("Commands: wait <s>, press <entry>, open, close, walk <x> <z>, turn <degrees>, where, die, reload, quit");
            break;
    }
}
// Ending input or "quit" sends each remaining player a leave datagram.
Lobby.Leave();
