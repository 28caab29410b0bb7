/*
 * Network message holding a body's network id and a jump count. Serialize and Deserialize must
 * keep the same field order.
 */
using UnityEngine.Networking;

namespace SaitamaMod
{
    public class SaitamaJumpMessage : MessageBase
    {
        public NetworkInstanceId bodyId;
        public int jumps;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
            writer.Write(jumps);
        }

        public override void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
            jumps = reader.ReadInt32();
        }
    }
}
