/*
 * Tests carrying an NPC with no lobby. Porter picks up the spawned AIBrain, and its pelvis body
 * then follows the Behind point of the player until Poser, or a joined lobby, drops it.
 */
using BoneLib;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;
using Xunit;

namespace PorterJoueurs.Tests;

// Carrying an NPC alone, and how its pelvis is found.
public class SoloTests : Session
{
    private static readonly Vector3 NpcFeet = new Vector3(2f, 0f, 1.5f);

    private static Vector3 BodyOf(AIBrain npc, string name) => npc.GetComponentsInChildren<Rigidbody>(true).First(r => r.name == name).position;

    private void PickUp()
    {
        // 1.1 s pass before the press, long enough for Porter to be in the menu.
        Run(1.1f);
        Menu.Press("Porter");
        Run(1f);
    }

    [Fact]
    public void NpcFollowsBehindThePlayerUntilPutDown()
    {
        var npc = AIBrain.Spawn(NpcFeet);
        Load();
        PickUp();
        Assert.Contains("Tu portes un PNJ", Shown);
        Assert.Equal("Poser", Entry());
        Player.PhysicsRig.walk = Vector3.forward;
        Run(2f);
        Near(Behind(Pelvis, 0f), BodyOf(npc, "Pelvis"));
        Player.PhysicsRig.walk = Vector3.zero;
        Run(0.5f);
        Menu.Press("Poser");
        Player.PhysicsRig.walk = Vector3.forward;
        Run(1f);
        // Once put down, the NPC stays in place while the player walks for a second, ending about
        // 1 m from the Behind point.
        Assert.InRange(Vector3.Distance(Behind(Pelvis, 0f), BodyOf(npc, "Pelvis")), 0.9f, 1.1f);
    }

    [Fact]
    public void ServerAppearingDropsTheNpc()
    {
        AIBrain.Spawn(NpcFeet);
        Load();
        PickUp();
        Join();
        Run(0.1f);
        Assert.Equal("Porter", Entry());
    }

    [Fact]
    public void NpcPelvisIsTheBodyNamedPelvisOrHipElseTheHeaviest()
    {
        // Hip is taken over the heavier Legs because its name matches.
        var hip = AIBrain.Spawn(NpcFeet, ("Chest", 8f), ("Hip", 3f), ("Legs", 14f));
        Load();
        PickUp();
        Near(Behind(Pelvis, 0f), BodyOf(hip, "Hip"));
        Menu.Press("Poser");
        UnityEngine.Object.Destroy(hip.gameObject);
        // Without Pelvis or Hip, the heaviest body wins: Legs at 14 over Chest at 8 and Head at 4.
        var heavy = AIBrain.Spawn(NpcFeet, ("Chest", 8f), ("Legs", 14f), ("Head", 4f));
        PickUp();
        Near(Behind(Pelvis, 0f), BodyOf(heavy, "Legs"));
    }
}
