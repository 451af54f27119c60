// Stand-in for UNET (UnityEngine.Networking): the server flag, network identities and a byte writer and reader; no real network.
using System.IO;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // The stand-in game runs as the host; a test sets it false to play a client.
        public static bool active = true;
    }

    public struct NetworkInstanceId
    {
        public readonly uint Value;
        public NetworkInstanceId(uint value) => Value = value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && n.Value == Value;
        public override int GetHashCode() => (int)Value;
    }

    public class NetworkIdentity : MonoBehaviour
    {
        private static uint lastId;
        public NetworkInstanceId netId;
        private void Awake() => netId = new NetworkInstanceId(++lastId);
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() => writer = new BinaryWriter(stream);
        public void Write(NetworkInstanceId id) => writer.Write(id.Value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;
        public NetworkReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
    }
}
