/*
 * Tests the carried player's side. Each test starts already carried: the constructor joins Alice
 * and Carl, loads the mod, has Alice send Start and runs one second. While carried, the local rig
 * drops ball locomotion, shows Descendre, and sits 0.15 m above and 0.28 m behind Alice's pelvis,
 * turned to her yaw.
 */
using BoneLib;
using Il2CppSLZ.Bonelab;
using LabFusion.Network;
using UnityEngine;
using Xunit;

namespace PorterJoueurs.Tests;

// The carried player's side, with the rules of following, turning and ending.
public class CarriedTests : Session
{
    private static readonly Vector3 AlicePelvis = new Vector3(1f, 0.9f, 0f);

    public CarriedTests()
    {
        Join((3, "Carl"));
        Load();
        Alice.Say(Start);
        Run(1f);
    }

    [Fact]
    public void CarriedBodyFollowsBehindAndTurnsWithTheCarrier()
    {
        // The constructor's Start was answered with exactly one Ack.
        Assert.Equal(new[] { Ack }, Alice.Heard());
        Assert.Contains("Alice te porte", Shown);
        Assert.False(Player.PhysicsRig.ballLocoEnabled);
        Assert.Equal("Descendre", Entry());
        // 100 frames move Alice 0.02 m each, ending at 1.98 m, so the carried pelvis must track a
        // walk of 1 m/s.
        Run(2f, i => Alice.MoveTo(AlicePelvis + Vector3.forward * (i * 0.02f)));
        Near(Behind(AlicePelvis + Vector3.forward * 1.98f, 0f), Pelvis);
        // At yaw 90 the expected point lies 0.28 m toward negative x, and the rig's own yaw must
        // match within 3 degrees.
        Alice.MoveTo(AlicePelvis, 90f);
        Run(2f);
        Near(Behind(AlicePelvis, 90f), Pelvis);
        Assert.InRange(Me.transform.eulerAngles.y, 87f, 93f);
    }

    [Theory]
    [InlineData(0f, "passage au mode 1")]
    [InlineData(-120f, "sens inversé")]
    public void TurningFallsBackWhenSmoothRotateFails(float turnSpeed, string log)
    {
        // A zero turn speed should switch to mode 1 and a negative one should reverse the
        // direction. Either way the yaw still reaches 90.
        Me.controllerRig.turnSpeed = turnSpeed;
        Alice.MoveTo(AlicePelvis, 90f);
        Run(3f);
        Assert.Contains(log, Shown);
        Assert.InRange(Me.transform.eulerAngles.y, 87f, 93f);
    }

    [Fact]
    public void FarCarrierIsReachedByTeleportAtMostTwiceASecond()
    {
        var jump = AlicePelvis + Vector3.forward * 5f;
        Alice.MoveTo(jump);
        Run(0.02f);
        Near(Behind(jump, 0f), Pelvis, 0.001f);
        Alice.MoveTo(jump + Vector3.forward * 5f);
        // Fifteen frames after the first teleport the rig has not moved, and fifteen more frames
        // later it has, so the wait between teleports lies between 0.3 and 0.6 s.
        Run(0.3f);
        Near(Behind(jump, 0f), Pelvis, 0.001f);
        Run(0.3f);
        Near(Behind(jump + Vector3.forward * 5f, 0f), Pelvis, 0.001f);
    }

    [Fact]
    public void CarrierJumpFasterThan20MetresASecondDoesNotFling()
    {
        // 1.5 m in one 0.02 s frame is 75 m/s, yet the pelvis speed must stay near 8 m/s.
        Alice.MoveTo(AlicePelvis + Vector3.forward * 1.5f);
        Run(0.02f);
        Assert.True(Me.physicsRig.torso.rbPelvis.velocity.magnitude <= 8.01f);
    }

    [Fact]
    public void StartIsRefusedInACarryOrWithoutTheSendersRig()
    {
        // Carl's Start comes while Alice already carries Bob, so it is refused.
        var carl = Open(3);
        carl.Say(Start);
        Run(0.1f);
        Assert.Equal(new[] { Refuse }, carl.Heard());
        Alice.Say(Stop);
        Run(0.1f);
        // With Alice's rig gone, her new Start is refused as well. Her Ack from the constructor is
        // still unread.
        UnityEngine.Object.Destroy(RigOf(1).gameObject);
        Alice.Say(Start);
        Run(0.1f);
        Assert.Equal(new[] { Ack, Refuse }, Alice.Heard());
    }

    [Fact]
    public void DescendreAndDeathTellTheCarrierAndGiveBallLocomotionBack()
    {
        Menu.Press("Descendre");
        Assert.Equal(new[] { Ack, Stop }, Alice.Heard());
        Assert.True(Player.PhysicsRig.ballLocoEnabled);
        Alice.Say(Start);
        Run(0.1f);
        // This Heard only sees the Ack to the new Start and the Stop sent on death.
        Hooking.RaisePlayerDeath(Me);
        Assert.Equal(new[] { Ack, Stop }, Alice.Heard());
        Assert.True(Player.PhysicsRig.ballLocoEnabled);
    }

    [Fact]
    public void UnloadVanishedRigAndLostServerEndWithoutMessage()
    {
        Hooking.RaiseLevelUnloaded();
        UIRig.Create("Objets", "Avatar");
        Run(0.1f);
        Assert.NotEqual("Descendre", Entry());
        Alice.Say(Start);
        Run(0.1f);
        UnityEngine.Object.Destroy(RigOf(1).gameObject);
        Run(0.1f);
        Assert.NotEqual("Descendre", Entry());
        var carl = Open(3);
        carl.Say(Start);
        Run(0.1f);
        Lobby.Leave();
        Run(0.1f);
        // None of the three endings sent Stop, so only the two Acks were heard.
        Assert.Equal(new[] { Ack, Ack }, Alice.Heard());
        Assert.Equal(new[] { Ack }, carl.Heard());
        Assert.True(Player.PhysicsRig.ballLocoEnabled);
        Assert.DoesNotContain("ERROR", Shown);
    }
}
