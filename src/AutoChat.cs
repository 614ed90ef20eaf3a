using System;
using System.Collections;
using System.Collections.Generic;
using I2.Loc;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace ChatPlus
{
    // ------------------------------------------------------------------
    // 1. Automatic emotes: Hello when someone joins the treehouse,
    //    Goodbye when someone leaves it, Well done when someone
    //    finishes, So close when someone dies on their last life.
    //    Hello and Goodbye are only said in the treehouse.
    // ------------------------------------------------------------------
    internal static class AutoChat
    {
        private const string TreehouseScene = "TreeHouseLobby";

        // Last time a So close was said for each player.
        private static readonly Dictionary<int, float> lastDeathSaid = new Dictionary<int, float>();

        // True while the local player is in a lobby. Hello fires on
        // the transition in, and nothing fires on the way out.
        private static bool inLobby = false;

        // No events fire on the transition into the lobby, so the
        // connection that was already there has to settle first.
        // Between entering the lobby and this time, others already
        // seen are not greeted.
        private static float settleUntil = 0f;

        /// <summary>
        /// Network numbers of other players seen on the last poll; a number absent from it is a new
        /// arrival.
        /// </summary>
        private static HashSet<int> known = new HashSet<int>();

        internal static bool InTreehouse()
        {
            // Hello and Goodbye make no sense once the match has begun.
            if (SceneManager.GetActiveScene().name == TreehouseScene ||
                LobbyManagerManager.LastSceneLoaded == TreehouseScene) return true;
            LobbyManager lobby = LobbyManager.instance;
            return lobby != null && lobby.CurrentLevelSelectController != null;
        }

        internal static bool IsLocal(int networkNumber)
        {
            return LobbyManager.instance != null && LobbyManager.instance.IsLocalNetworkNumber(networkNumber);
        }

        // The lobby player belonging to this machine, or null when in no lobby.
        internal static LobbyPlayer LocalLobbyPlayer()
        {
            if (LobbyManager.instance == null) return null;
            foreach (LobbyPlayer lp in LobbyManager.instance.GetLobbyPlayers())
            {
                if (lp != null && lp.Initialized && lp.IsLocalPlayer) return lp;
            }
            return null;
        }

        // Watches who is in the lobby, so Hello works even where the
        // join line is not reported.
        internal static void Poll()
        {
            LobbyManager lobby = LobbyManager.instance;
            LobbyPlayer local = (lobby != null) ? LocalLobbyPlayer() : null;
            if (local == null)
            {
                inLobby = false;
                known.Clear();
                return;
            }

            if (!inLobby)
            {
                inLobby = true;
                // Players already present when this machine arrives are taken in as known during
                // these three seconds and are never greeted by the lobby watch.
                settleUntil = Time.unscaledTime + 3f;
                known.Clear();
                OnSelfJoined();
            }

            HashSet<int> current = new HashSet<int>();
            foreach (LobbyPlayer lp in lobby.GetLobbyPlayers())
            {
                // Skips this machine's own players, including extra local ones that have a
                // LocalPlayer set.
                if (lp != null && lp.Initialized && lp.LocalPlayer == null && !lp.IsLocalPlayer)
                {
                    current.Add(lp.networkNumber);
                }
            }

            if (Time.unscaledTime >= settleUntil)
            {
                foreach (int n in current)
                {
                    if (!known.Contains(n) && ChatPlusPlugin.AutoHello.Value && InTreehouse())
                    {
                        ChatPlusPlugin.Log.LogInfo("Chat+: player " + n + " joined (lobby watch), saying hello");
                        Say(EmoteMeanings.Hello, 0.5f, true, n);
                    }
                }
            }
            // Replacing known every poll, even during settling, is what marks the players present
            // at arrival as already seen.
            known = current;
        }

        // Says hello when this machine joins a lobby it does not host.
        internal static void OnSelfJoined()
        {
            LobbyManager lobby = LobbyManager.instance;
            // The host is not greeted for joining its own lobby.
            if (lobby == null || lobby.IsHost || !ChatPlusPlugin.AutoHello.Value) return;
            ChatPlusPlugin.Log.LogInfo("Chat+: you joined a lobby, saying hello");
            Say(EmoteMeanings.Hello, 0.5f, false, -1);
        }

        internal static void OnChatLine(ChatMessageDetails d)
        {
            // Auto chat only reacts to the game's own system lines.
            if (d.isChatMessage || string.IsNullOrEmpty(d.Message)) return;

            // System lines are matched by their localized text, so this only matches when the line
            // uses the same localization as this client.
            bool joined = d.Message == ScriptLocalization.Network.SomeoneJoined_lobby;
            bool left = d.Message == ScriptLocalization.Network.Someone_left_lobby;
            if (joined || left)
            {
                if (!InTreehouse()) { ChatPlusPlugin.Log.LogInfo("Chat+: join/leave seen but not in the treehouse, ignoring"); return; }
            }

            if (ChatPlusPlugin.AutoHello.Value && joined)
            {
                ChatPlusPlugin.Log.LogInfo("Chat+: someone joined, saying hello");
                Say(EmoteMeanings.Hello, 0.5f, true, d.NetworkNumber);
            }
            else if (ChatPlusPlugin.AutoGoodbye.Value && left)
            {
                ChatPlusPlugin.Log.LogInfo("Chat+: someone left, saying goodbye");
                Say(EmoteMeanings.Goodbye, 0.5f, true, d.NetworkNumber);
            }
        }

        internal static void OnCharacterFinished(Character c)
        {
            // Reactions are only for other players; the local player is never congratulated.
            if (c == null || !ChatPlusPlugin.AutoWellDone.Value || IsLocal(c.networkNumber)) return;
            ChatPlusPlugin.Log.LogInfo("Chat+: someone finished, saying well done");
            Say(EmoteMeanings.WellDone, 0f, false, c.networkNumber);
        }

        internal static void OnCharacterDied(Character c)
        {
            if (c == null || !ChatPlusPlugin.AutoSoClose.Value || IsLocal(c.networkNumber)) return;

            GamePlayer gp = c.AssociatedGamePlayer;
            // lives > 0 means the player still has a life left, so this only fires on the last
            // one.
            if (gp == null || gp.lives > 0) return;

            // setupDeath can be called more than once for the same
            // death, so keep one 'So close!' for each player.

            float prev;
            // A repeat within two seconds for the same player is dropped; after two seconds a new
            // So close is allowed.
            if (lastDeathSaid.TryGetValue(c.networkNumber, out prev) && Time.unscaledTime - prev < 2f) return;
            lastDeathSaid[c.networkNumber] = Time.unscaledTime;

            ChatPlusPlugin.Log.LogInfo("Chat+: someone died on their last life, saying so close");
            Say(EmoteMeanings.SoClose, 0f, false, c.networkNumber);
        }

        // Says an emote at once or after a real-time delay.
        // `subject` is the player it is about and is used to
        // keep the same emote from being said twice for them.
        private static void Say(EmoteMeanings emote, float delay, bool treehouseOnly, int subject)
        {
            ChatPlusPlugin p = ChatPlusPlugin.Instance;
            if (p == null) return;
            if (delay <= 0f)
            {
                TrySend(emote, treehouseOnly, subject);
                return;
            }
            p.StartCoroutine(SayLater(emote, delay, treehouseOnly, subject));
        }

        private static IEnumerator SayLater(EmoteMeanings emote, float delay, bool treehouseOnly, int subject)
        {
            yield return new WaitForSecondsRealtime(delay);
            TrySend(emote, treehouseOnly, subject);
        }

        private static readonly Dictionary<string, float> recentlySaid = new Dictionary<string, float>();

        private static void TrySend(EmoteMeanings emote, bool treehouseOnly, int subject)
        {
            try
            {
                // Stops the same emote for the same person going off
                // twice within three seconds (joins can be reported more
                // than once), while still allowing a player to be joined
                // or left a little later.
                string key = emote + ":" + subject;
                float prevSaid;
                // The timestamp is only stored once the emote is really sent, so a send skipped
                // for a missing client can still happen on a later try.
                if (recentlySaid.TryGetValue(key, out prevSaid) && Time.unscaledTime - prevSaid < 3f) return;

                if (LobbyManager.instance == null) { ChatPlusPlugin.Log.LogInfo("Chat+: auto chat skipped (no lobby manager)"); return; }
                // The treehouse is checked again at send time because the player may have left
                // during the 0.5 s delay.
                if (treehouseOnly && !InTreehouse()) { ChatPlusPlugin.Log.LogInfo("Chat+: auto chat skipped (left the treehouse)"); return; }

                ChatDisplay chat = GameState.ChatSystem;
                if (chat == null || GameSettings.GetInstance().OnlineChatEmotes == OnlineChatEmotes.Off)
                {
                    ChatPlusPlugin.Log.LogInfo("Chat+: auto chat skipped (chat is off)"); return;
                }

                NetworkManager nm = NetworkManager.singleton;
                if (nm == null || nm.client == null) { ChatPlusPlugin.Log.LogInfo("Chat+: auto chat skipped (no network client)"); return; }

                LobbyPlayer local = LocalLobbyPlayer();
                if (local == null) { ChatPlusPlugin.Log.LogInfo("Chat+: auto chat skipped (local player not found)"); return; }

                recentlySaid[key] = Time.unscaledTime;
                // Goes through the game's own chat path as a message from the local player, so
                // others see an ordinary emote.
                chat.NewChatMessage(string.Empty, emote, local.networkNumber);
            }
            catch (Exception e)
            {
                ChatPlusPlugin.Log.LogError("Chat+ auto chat failed: " + e);
            }
        }
    }
}
