/*
 * Checks that loading the mod registers its carry message and answers Alice's Start with Ack, and
 * that a failed registration leaves the menu without a carry entry.
 */
using LabFusion.Network;
using LabFusion.SDK.Modules;
using Xunit;

namespace PorterJoueurs.Tests;

// Loading the mod and registering its message.
public class LoadingTests : Session
{
    [Fact]
    public void LoadedModRegistersItsMessageAndAnswersAnotherPlayer()
    {
        Join();
        Load();
        Assert.Contains("Message réseau enregistré.", Shown);
        Alice.Say(Start);
        Run(0.1f);
        Assert.Equal(new[] { Ack }, Alice.Heard());
    }

    [Fact]
    public void FailedRegistrationIsLoggedAndTheCarryFeatureStaysOff()
    {
        // Registering a handler named CarryMessage first makes the mod's own registration fail.
        ModuleMessageManager.RegisterHandler<CarryMessage>();
        Join();
        Load();
        Run(1f);
        Assert.Contains("Impossible d'enregistrer le message réseau", Shown);
        Assert.Null(Entry());
    }

    // Another handler that already holds the mod's message name.
    private class CarryMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received) { }
    }
}
