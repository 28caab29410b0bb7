using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SaitamaMod
{
    /// <summary>
    /// Реплики Сайтамы «Ok» и «checkmate». Сервер решает, когда их сказать, и рассылает
    /// сигнал всем клиентам тем же сообщением, что и очки за прыжок: вместо числа прыжков
    /// в нём SaitamaFlair.OkSignal или SaitamaThreat.CheckmateSignal.
    /// </summary>
    public static class SaitamaEh
    {
        public static void Init(ConfigFile config, GameObject bodyPrefab)
        {
            // Every peer, the host included, listens on its own connection to the server.
            Run.onRunStartGlobal += run =>
            {
                NetworkConnection connection = ClientScene.readyConnection;
                if (connection != null)
                {
                    connection.RegisterHandler(SaitamaNet.JumpMessageType, OnSignal);
                }
            };
        }

        public static void PlayOk(CharacterBody body)
        {
            Send(body, SaitamaFlair.OkSignal);
        }

        public static void PlayCheckmate(CharacterBody body)
        {
            Send(body, SaitamaThreat.CheckmateSignal);
        }

        private static void Send(CharacterBody body, int signal)
        {
            NetworkIdentity identity = body ? body.GetComponent<NetworkIdentity>() : null;
            if (!NetworkServer.active || !identity)
            {
                return;
            }

            NetworkServer.SendToAll(SaitamaNet.JumpMessageType, new SaitamaJumpMessage
            {
                bodyId = identity.netId,
                jumps = signal,
            });
        }

        private static void OnSignal(NetworkMessage netMsg)
        {
            try
            {
                SaitamaJumpMessage message = netMsg.ReadMessage<SaitamaJumpMessage>();
                GameObject bodyObject = ClientScene.FindLocalObject(message.bodyId);
                CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
                if (!body)
                {
                    return;
                }

                // Range 0 keeps the line at full volume for every player.
                if (message.jumps == SaitamaFlair.OkSignal)
                {
                    FxSystem.PlaySoundAt("ok", body.corePosition, 0f, body.hasEffectiveAuthority, SaitamaFlair.OkBoost.Value);
                }
                else if (message.jumps == SaitamaThreat.CheckmateSignal)
                {
                    FxSystem.PlaySoundAt("checkmate", body.corePosition, 0f, body.hasEffectiveAuthority);
                }
            }
            catch (System.Exception e)
            {
                LimiterSystem.Log.LogWarning("Реплика: " + e.Message);
            }
        }
    }
}
