/*
 * Holds one action byte for network messages; its size is always exactly one byte.
 */
using LabFusion.Network.Serialization;

namespace PorterJoueurs {
    public class CarryData : INetSerializable {
        public byte Action;

        public int? GetSize() => sizeof(byte);

        public void Serialize(INetSerializer serializer) =>
            serializer.SerializeValue(ref Action);
    }
}
