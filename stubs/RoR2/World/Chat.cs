// Stand-in for the game's (RoR2) chat: local messages and messages the server broadcasts to every
// player (over the loopback here), kept in the chat log as the receiving player reads them, tokens
// resolved in that player's language. Not the game's code.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class Chat
    {
        private static readonly List<string> log = new List<string>();

        /// <summary>The chat as shown to the local player, oldest first.</summary>
        public static ReadOnlyCollection<string> readOnlyLog { get; } = log.AsReadOnly();

        /// <summary>Shows a line in the local chat only.</summary>
        public static void AddMessage(string message)
        {
            log.Add(message ?? "");
        }

        /// <summary>Sends a message from the server to every player; each shows it in its language.</summary>
        public static void SendBroadcastChat(ChatMessageBase message)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'Chat.SendBroadcastChat' called on client");
                return;
            }
            AddMessage(message.ConstructChatString());
        }

        internal static void Clear() => log.Clear();

        public abstract partial class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public partial class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;

            public override string ConstructChatString() => Language.currentLanguage.GetString(baseToken);
        }
    }
}
