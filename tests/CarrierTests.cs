/*
 * Tests the carrier's side. The quick menu holds a single Porter or Poser entry, or none. Porter
 * sends Start to the nearest player, and only that player's Ack or Refuse counts. Collisions
 * between the two rigs are ignored only while carrying. Carl is parked 20 m away, so Alice is the
 * player in reach.
 */
using Il2CppSLZ.Bonelab;
using UnityEngine;
using Xunit;

namespace PorterJoueurs.Tests;

// The carrier's side, with the rules of the quick menu, the handshake and collisions.
public class CarrierTests : Session
{
    private readonly Peer Carl;

    public CarrierTests()
    {
        Join((3, "Carl"));
        Carl = Open(3);
        Carl.MoveTo(Far);
        Load();
        Run(0.1f);
    }

    private void CarryAlice()
    {
        Menu.Press("Porter");
        Alice.Say(Ack);
        Run(0.1f);
    }

    [Fact]
    public void MenuShowsOneEntryForTheSituation()
    {
        Assert.Equal("Porter", Entry());
        CarryAlice();
        Assert.Equal("Poser", Entry());
        Menu.Press("Poser");
        Alice.MoveTo(Far);
        Run(0.1f);
        Assert.Null(Entry());
    }

    [Fact]
    public void OpenMenuNeitherAddsNorRemovesPorter()
    {
        // While the menu is open, its entry stays as it was even when Alice leaves or comes into
        // reach. The change applies once the menu closes.
        Menu.isActive = true;
        Alice.MoveTo(Far);
        Run(0.1f);
        Assert.Equal("Porter", Entry());
        Menu.isActive = false;
        Run(0.1f);
        Menu.isActive = true;
        Alice.MoveTo(new Vector3(1f, 0.9f, 0f));
        Run(0.1f);
        Assert.Null(Entry());
        Menu.isActive = false;
        Run(0.1f);
        Assert.Equal("Porter", Entry());
    }

    [Fact]
    public void EntryLostByTheGameComesBackAndAFullMenuWarnsOnce()
    {
        // The dropped entry is back within 1.1 s.
        Menu.radialPageView.m_HomePage.items.RemoveAll(i => i.name == "Porter");
        Run(1.1f);
        Assert.Equal("Porter", Entry());

        // Eight more items fill the menu. Over 3 s Porter never appears, and the full-menu warning
        // is logged only once.
        UIRig.Create("1", "2", "3", "4", "5", "6", "7", "8");
        Run(3f);
        Assert.Null(Entry());
        Assert.Single(Shown.Split('\n'), l => l.Contains("Le menu rapide est plein"));
    }

    [Fact]
    public void PorterAsksTheNearestPlayerWhoseAckConfirms()
    {
        Menu.Press("Porter");
        Run(0.1f);
        Assert.Equal(new[] { Start }, Alice.Heard());
        Assert.DoesNotContain("Tu portes", Shown);
        Alice.Say(Ack);
        Run(0.1f);
        Assert.Contains("Tu portes Alice", Shown);
    }

    [Fact]
    public void OnlyTheAskedPlayersRefusalCountsAndItRestoresCollisions()
    {
        Menu.Press("Porter");
        Run(0.1f);
        // Carl was not asked, so his Ack and Refuse change nothing and the pending request keeps
        // Poser.
        Carl.Say(Ack);
        Carl.Say(Refuse);
        Run(0.1f);
        Assert.DoesNotContain("Carl", Shown);
        Assert.Equal("Poser", Entry());
        Alice.Say(Refuse);
        Run(0.1f);
        Assert.Contains("Alice ne peut pas être porté", Shown);
        // After a refusal, no collider pair between the two rigs stays ignored.
        Assert.Equal(0, IgnoredPairs(Me, RigOf(1)));
    }

    [Fact]
    public void MessageFromNoPlayerOfTheLobbyIsDropped()
    {
        // Id 9 is not in the lobby, so its Start gets no reply.
        var stranger = Open(9);
        stranger.Say(Start);
        Run(0.1f);
        Assert.Empty(stranger.Heard());
        Assert.Equal("Porter", Entry());
    }

    [Fact]
    public void NoAckWithinThreeSecondsCancels()
    {
        Menu.Press("Porter");
        // At 2.9 s there is no timeout notice yet, and by 3.1 s there is. A later Ack no longer
        // starts the carry.
        Run(2.9f);
        Assert.DoesNotContain("Pas de réponse", Shown);
        Run(0.2f);
        Assert.Contains("Pas de réponse", Shown);
        Alice.Say(Ack);
        Run(0.1f);
        Assert.DoesNotContain("Tu portes", Shown);
        Assert.Equal("Porter", Entry());
    }

    [Fact]
    public void PoserAndTheCarriedPlayersStopEndTheCarry()
    {
        CarryAlice();
        Menu.Press("Poser");
        Run(0.1f);
        Assert.Equal(new[] { Start, Stop }, Alice.Heard());
        CarryAlice();
        Alice.Say(Stop);
        Run(0.1f);
        Assert.Contains("Alice est descendu.", Shown);
        Assert.Equal("Porter", Entry());
    }

    [Fact]
    public void CollisionsAreIgnoredDuringTheCarryRefreshedAndRestored()
    {
        CarryAlice();
        // Each rig has seven colliders, giving 49 pairs. A collider added to Alice's rig is still
        // not ignored at 1.5 s but is by 2.1 s, giving 7 by 8 pairs.
        Assert.Equal(7 * 7, IgnoredPairs(Me, RigOf(1)));
        new GameObject("Late", RigOf(1).physicsRig.transform).AddComponent<Collider>();
        Run(1.5f);
        Assert.Equal(7 * 7, IgnoredPairs(Me, RigOf(1)));
        Run(0.6f);
        Assert.Equal(7 * 8, IgnoredPairs(Me, RigOf(1)));
        Menu.Press("Poser");
        Assert.Equal(0, IgnoredPairs(Me, RigOf(1)));
    }
}
