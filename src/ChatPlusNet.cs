/*
 * Defines the reaction message and relays it through the host. A client sends it with
 * SendReaction, the host's handler reads it and sends it back out to every client, and each
 * client's handler passes it to ChatPlusUI.ApplyReaction. Poll has to run repeatedly, once a frame
 * from the plugin's Update, so the handlers get registered whenever a server starts or a new
 * client object appears.
 */
using System;
using HarmonyLib;
using UnityEngine.Networking;

namespace ChatPlus
{
    // ------------------------------------------------------------------
    // Carries a reaction to a chat line from one machine, through the
    // host, to every machine and into their chat UI.
    // ------------------------------------------------------------------
    public class MsgChatPlusReaction : MessageBase
    {
        public int ReactorNumber;

        public int TargetSpeaker;     // network number that sent the message
        public int Occurrence;        // 0 for the newest copy of that message, 1 for the one before etc.
        public int EmojiIndex;
        public string TargetKey;

        public MsgChatPlusReaction() { }

        /// <summary>
        /// Fields are written in the same order Deserialize reads them, and that order must stay
        /// matched. A null TargetKey goes out as an empty string, so receivers never read null.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(ReactorNumber);
            writer.Write(TargetSpeaker);
            writer.Write(Occurrence);
            writer.Write(EmojiIndex);
            writer.Write(TargetKey ?? string.Empty);
        }

        public override void Deserialize(NetworkReader reader)
        {
            ReactorNumber = reader.ReadInt32();
            TargetSpeaker = reader.ReadInt32();
            Occurrence = reader.ReadInt32();
            EmojiIndex = reader.ReadInt32();
            TargetKey = reader.ReadString();
        }
    }

    internal static class ChatPlusNet
    {
        /// <summary>
        /// The server and client handlers are both registered under this id, and both use it when
        /// sending.
        /// </summary>
        internal const short ReactionMsgType = 3100;

        private static NetworkClient registeredClient = null;
        private static bool serverRegistered = false;

        /// <summary>
        /// Resetting serverRegistered and registeredClient when the server or client goes away
        /// means a later session registers its handlers again.
        /// </summary>
        internal static void Poll()
        {
            if (NetworkServer.active)
            {
                if (!serverRegistered)
                {
                    NetworkServer.RegisterHandler(ReactionMsgType, OnServerMessage);
                    serverRegistered = true;
                }
            }
            else serverRegistered = false;

            NetworkManager nm = NetworkManager.singleton;
            NetworkClient client = (nm != null) ? nm.client : null;
            if (client != null && client.connection != null)
            {
                // The check is by reference, so after a reconnect the new client object gets its
                // own handler even if the old one had one.
                if (!ReferenceEquals(client, registeredClient))
                {
                    client.RegisterHandler(ReactionMsgType, OnClientMessage);
                    registeredClient = client;
                }
            }
            else registeredClient = null;
        }

        private static void OnServerMessage(NetworkMessage netMsg)
        {
            MsgChatPlusReaction msg = netMsg.ReadMessage<MsgChatPlusReaction>();
            NetworkServer.SendToAll(ReactionMsgType, msg);   // include the sender
        }

        private static void OnClientMessage(NetworkMessage netMsg)
        {
            MsgChatPlusReaction msg = netMsg.ReadMessage<MsgChatPlusReaction>();
            // A failure while showing the reaction is logged here rather than thrown out of the
            // network handler.
            try { ChatPlusUI.ApplyReaction(msg); }
            catch (Exception e) { ChatPlusPlugin.Log.LogError("Chat+ could not show reaction: " + e); }
        }

        internal static void SendReaction(MsgChatPlusReaction msg)
        {
            NetworkManager nm = NetworkManager.singleton;
            // With no connected client the reaction is dropped without any message.
            if (nm == null || nm.client == null || nm.client.connection == null) return;
            nm.client.Send(ReactionMsgType, msg);
        }
    }
}
