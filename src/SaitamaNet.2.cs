using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace SaitamaMod
{
    // Очки за прыжок на сервере: клиент отправляет число прыжков, сервер начисляет очки
    public static class SaitamaNet
    {
        /// <summary>
        /// Message id shared by client and server; it must not collide with any other message type
        /// registered on the same connections.
        /// </summary>
        public const short JumpMessageType = 23077;

        public static void Init()
        {
            // The handler is registered on every run start, and only on the host, because clients
            // never receive this message.
            Run.onRunStartGlobal += (Run run) =>
            {
                if (NetworkServer.active)
                    NetworkServer.RegisterHandler(JumpMessageType, OnJumpMessage);
            };
        }

        // Вызывается у владельца (клиента) после прыжка, сервер уже посчитал его сам
        public static void SendJump(CharacterBody body, int jumps)
        {
            try
            {
                // The host counts its own jumps locally, so only remote clients send; zero or
                // negative counts send nothing.
                if (NetworkServer.active || !body || jumps <= 0) return;
                NetworkIdentity id = body.GetComponent<NetworkIdentity>();
                NetworkConnection conn = ClientScene.readyConnection;
                if (!id || conn == null) return;

                SaitamaJumpMessage msg = new SaitamaJumpMessage();
                msg.bodyId = id.netId;
                msg.jumps = jumps;
                conn.Send(JumpMessageType, msg);
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Очки за прыжок: не удалось отправить на сервер: " + e.Message);
            }
        }

        private static void OnJumpMessage(NetworkMessage netMsg)
        {
            try
            {
                SaitamaJumpMessage msg = netMsg.ReadMessage<SaitamaJumpMessage>();
                GameObject bodyObj = NetworkServer.FindLocalObject(msg.bodyId);
                if (!bodyObj) return;
                NetworkIdentity ownerId = bodyObj.GetComponent<NetworkIdentity>();
                // Only the connection that has authority over this body may credit it, so one
                // client cannot add points to another player's body.
                if (!ownerId || ownerId.clientAuthorityOwner == null || ownerId.clientAuthorityOwner != netMsg.conn) return;
                SaitamaLimiterController ctrl = bodyObj.GetComponent<SaitamaLimiterController>();
                if (!ctrl) return;

                // Each message grants at most 3 jumps and never a negative number; with 2 points
                // per jump, a claimed 10 jumps adds 6 points.
                int jumps = Mathf.Clamp(msg.jumps, 0, 3);
                ctrl.AddJoggingPoints(jumps * LimiterSystem.PointsPerJump.Value);
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Очки за прыжок: " + e.Message);
            }
        }
    }
}
