/*
 * Carries jump counts from a client to the server, which turns them into jogging points on the
 * body that jumped. Init hooks every run start and, where a server is active, registers
 * OnJumpMessage for the message id. SendJump runs on clients only and sends the body's network id
 * with the jump count over the ready connection. The server resolves that id to a body, checks
 * that the sender owns it, and credits the body's limiter controller.
 */
using System;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    /// <summary>
    /// Очки за прыжок: клиент сообщает серверу, что персонаж прыгнул,
    /// а сервер начисляет очки.
    /// </summary>
    public static class SaitamaNet
    {
        /// <summary>
        /// Sending and handler registration both use this id, so the two sides must agree on it.
        /// </summary>
        public const short JumpMessageType = 23077;

        public static void Init()
        {
            // Registration repeats at each run start, only where a server is active, so clients
            // alone never handle this message.
            Run.onRunStartGlobal += run =>
            {
                if (NetworkServer.active)
                {
                    NetworkServer.RegisterHandler(JumpMessageType, OnJumpMessage);
                }
            };
        }

        /// <summary>Клиент: отправить серверу, что персонаж прыгнул.</summary>
        public static void SendJump(CharacterBody body, int jumps)
        {
            try
            {
                // На сервере сообщение не шлётся.
                if (NetworkServer.active || !body || jumps <= 0)
                {
                    return;
                }

                NetworkIdentity identity = body.GetComponent<NetworkIdentity>();
                NetworkConnection connection = ClientScene.readyConnection;
                if (!identity || connection == null)
                {
                    return;
                }

                connection.Send(JumpMessageType, new SaitamaJumpMessage
                {
                    bodyId = identity.netId,
                    jumps = jumps,
                });
            }
            catch (Exception e)
            {
                LimiterSystem.Log.LogWarning("Очки за прыжок: не удалось отправить на сервер: " + e.Message);
            }
        }

        private static void OnJumpMessage(NetworkMessage netMsg)
        {
            try
            {
                SaitamaJumpMessage message = netMsg.ReadMessage<SaitamaJumpMessage>();

                GameObject bodyObject = NetworkServer.FindLocalObject(message.bodyId);
                if (!bodyObject)
                {
                    return;
                }

                // Очки начисляются только за тело, которым управляет отправитель.
                NetworkIdentity identity = bodyObject.GetComponent<NetworkIdentity>();
                // A connection earns points only for a body it holds authority over; a message
                // naming another player's body is dropped without a log entry.
                if (!identity || netMsg.conn == null || identity.clientAuthorityOwner != netMsg.conn)
                {
                    return;
                }

                SaitamaLimiterController controller = bodyObject.GetComponent<SaitamaLimiterController>();
                if (!controller)
                {
                    return;
                }

                // Jumps per message are clamped to 0..3 before scaling. A message claiming 5 jumps
                // with PointsPerJump at 2 gives 3 × 2 = 6 points, and a negative count gives 0.
                controller.AddJoggingPoints(Mathf.Clamp(message.jumps, 0, 3) * LimiterSystem.PointsPerJump.Value);
            }
            catch (Exception e)
            {
                LimiterSystem.Log.LogWarning("Очки за прыжок: " + e.Message);
            }
        }
    }
}
