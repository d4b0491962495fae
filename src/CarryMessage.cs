/*
 * Decodes an incoming module message into its action byte and passes it, with the sender, to
 * Main.OnMessage.
 */
using LabFusion.Network;
using LabFusion.SDK.Modules;

namespace PorterJoueurs {
    public class CarryMessage : ModuleMessageHandler {
        protected override void OnHandleMessage(ReceivedMessage received) {
            var data = received.ReadData<CarryData>();

            // Messages without a sender are dropped unhandled.
            if (!received.Sender.HasValue)
                return;

            Main.OnMessage(received.Sender.Value, data.Action);
        }
    }
}
