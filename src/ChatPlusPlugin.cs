using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ChatPlus
{
    // ------------------------------------------------------------------
    // Chat+ 1.1.2 for Ultimate Chicken Horse.
    //
    // 1. Auto Chat: says Hello when someone joins the treehouse,
    //    Goodbye when someone leaves it, Well done when someone
    //    finishes and So close when someone dies on their last life.
    // 2. Quick Chat: chooses which quick chat (emote) menu is active:
    //    Automatic, Treehouse, build mode or play mode.
    // 3. Plus buttons: a + on chat lines to add a reaction, which is
    //    sent to every player through a small network message.
    // ------------------------------------------------------------------
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ChatPlusPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.chatplus.uch";
        public const string PluginName = "Chat+";
        public const string PluginVersion = "1.1.2";

        internal static ChatPlusPlugin Instance;
        internal static ManualLogSource Log;

        // Settings
        internal static ConfigEntry<bool> AutoHello;
        internal static ConfigEntry<bool> AutoGoodbye;
        internal static ConfigEntry<bool> AutoWellDone;
        internal static ConfigEntry<bool> AutoSoClose;
        internal static ConfigEntry<QuickChatMenu> QuickChat;
        internal static ConfigEntry<PlusButtonMode> PlusMode;

        // Each hook is checked after patching and its status is
        // logged, so a failed hook shows up in LogOutput.log.
        internal static bool HooksAllOk;
        internal static string HookStatus = "no hooks applied";

        // Log each Update error type at most five times, so a
        // broken hook can not spam the log file every frame
        private int errUi = 0, errNet = 0, errAuto = 0, errMenu = 0;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            AutoHello = Config.Bind("1. Auto Chat", "Hello when someone joins treehouse", true,
                "Automatically say \"Hello!\" 0.5s after another player joins the treehouse.");
            AutoGoodbye = Config.Bind("1. Auto Chat", "Goodbye when someone leaves treehouse", true,
                "Automatically say \"Goodbye\" 0.5s after another player leaves the treehouse.");
            AutoWellDone = Config.Bind("1. Auto Chat", "Well done when someone finishes", true,
                "Automatically say \"Well done!\" when another player finishes.");
            AutoSoClose = Config.Bind("1. Auto Chat", "So close when someone dies on last life", true,
                "Automatically say \"So close!\" when another player dies on their last life.");
            QuickChat = Config.Bind("2. Quick Chat", "Quick chat menu", QuickChatMenu.Automatic,
                "Which quick chat (emote) menu is active: Automatic (switches by itself: treehouse, build mode, play mode), Treehouse, BuildMode or PlayMode.");
            // Re-applies on change so a settings edit takes effect on the menus already shown, not
            // only on the next SetEmoteContext call.
            QuickChat.SettingChanged += (a, b) => ApplyQuickChatNow();
            PlusMode = Config.Bind("3. Misc", "Plus buttons", PlusButtonMode.WhenChatOpen,
                "WhenChatOpen: the + buttons only show while the chat box is open. Always: the + buttons are always visible.");

            ApplyHooks();
            Log.LogInfo("Chat+ " + PluginVersion + " loaded.");
        }

        // The game gives no signal when the game phase changes, so
        // the Automatic menu is checked every frame.
        private static EmoteContext lastAutomatic = EmoteContext.GamesTreehouse;
        private static EmoteContext lastApplied = EmoteContext.GamesTreehouse;
        private static bool appliedOnce = false;

        // Patches each hook class and checks that it attached. A
        // missing game method is reported after a game update.
        private void ApplyHooks()
        {
            // The Harmony id is the plugin GUID, and the attach check below matches patch owners
            // against this same string.
            Harmony harmony = new Harmony(PluginGuid);

            // These four arrays are parallel: entry i of each describes the same hook, so they
            // must keep the same length and order.
            string[] hookName = { "QuickChat", "ChatLines", "Death", "Finish", "PlusButton", "SelfJoin" };
            Type[] patchType = {
                typeof(Patch_SetEmoteContext),
                typeof(Patch_DisplayNewMessage),
                typeof(Patch_SetupDeath),
                typeof(Patch_PlayerSuccess),
                typeof(Patch_SetChatUnitMessage),
                typeof(Patch_SelfJoin)
            };
            Type[] gameType = {
                typeof(EmoteSystem),
                typeof(ChatDisplay),
                typeof(Character),
                typeof(Character),
                typeof(ChatUnit),
                typeof(LobbyPlayer)
            };
            string[] gameMethod = {
                "SetEmoteContext",
                "DisplayNewMessage",
                "setupDeath",
                "RpcSendPlayerSuccessEvent",
                "SetChatUnitMessage",
                "CallCmdSendJoinMessage"
            };

            int ok = 0;
            List<string> failed = new List<string>();
            // One hook failing does not stop the rest; each is patched and checked on its own.
            for (int i = 0; i < patchType.Length; i++)
            {
                bool attached = false;
                try
                {
                    harmony.CreateClassProcessor(patchType[i]).Patch();

                    // Patch() can log a failure itself and not
                    // throw, so check that the method really
                    // carries the patch afterwards
                    System.Reflection.MethodBase target =
                        AccessTools.Method(gameType[i], gameMethod[i]);
                    if (target == null)
                    {
                        Log.LogError("Chat+ hook " + hookName[i] + ": game method " +
                                     gameType[i].Name + "." + gameMethod[i] + " was not found");
                    }
                    else
                    {
                        Patches info = Harmony.GetPatchInfo(target);
                        // Only patches owned by this plugin count, so another mod patching the
                        // same method does not make a failed hook look attached.
                        attached = info != null && (
                            info.Prefixes.Any(x => x.owner == PluginGuid) ||
                            info.Postfixes.Any(x => x.owner == PluginGuid));
                        if (!attached)
                        {
                            Log.LogError("Chat+ hook " + hookName[i] + ": patch did not attach to " +
                                         gameType[i].Name + "." + gameMethod[i]);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Chat+ hook " + hookName[i] + " failed: " + e);
                }
                if (attached) { ok++; Log.LogInfo("Chat+ hook OK: " + hookName[i]); }
                else failed.Add(hookName[i]);
            }
            // With six hooks and one failing, the status reads "5/6 hooks OK, FAILED: Death".
            HooksAllOk = failed.Count == 0;
            HookStatus = HooksAllOk
                ? "all " + patchType.Length + " hooks OK"
                : (ok + "/" + patchType.Length + " hooks OK, FAILED: " + string.Join(", ", failed.ToArray()));
            Log.LogInfo("Chat+ status: " + HookStatus);
        }

        private void Update()
        {
            // Each frame step gets its own try/catch, so a
            // problem in one part does not break the others.
            try { ChatPlusNet.Poll(); } catch (Exception e) { if (errNet++ < 5) Log.LogError("Chat+ network update error: " + e); }
            try { ChatPlusUI.Tick(); } catch (Exception e) { if (errUi++ < 5) Log.LogError("Chat+ UI update error: " + e); }
            try { AutoChat.Poll(); } catch (Exception e) { if (errAuto++ < 5) Log.LogError("Chat+ auto chat update error: " + e); }
            try { TickAutomaticMenu(); } catch (Exception e) { if (errMenu++ < 5) Log.LogError("Chat+ quick chat update error: " + e); }
        }

        // Works out the quick chat menu that should be active from
        // the current game state: placing is build mode, picking and
        // playing are play mode, other phases keep the last one.
        // With no game running it is the treehouse menu, and with
        // no lobby it keeps whatever it was last.
        private static EmoteContext AutomaticContext()
        {
            LobbyManager lobby = LobbyManager.instance;
            // With no lobby manager the last answer is kept rather than guessing a phase.
            if (lobby == null) return lastAutomatic;

            GameControl game = lobby.CurrentGameController;
            if (game == null) { lastAutomatic = EmoteContext.GamesTreehouse; return lastAutomatic; }

            // Phases other than PLACE, PICK and PLAY fall through and leave lastAutomatic
            // unchanged.
            switch (game.Phase)
            {
                case GameControl.GamePhase.PLACE:
                    lastAutomatic = EmoteContext.BuildMode;
                    break;
                case GameControl.GamePhase.PICK:
                case GameControl.GamePhase.PLAY:
                    lastAutomatic = EmoteContext.PlayMode;
                    break;
            }
            return lastAutomatic;
        }

        // Catches the Automatic menu changing on its own, which
        // the game does not announce: when a game starts or ends.
        // Cheap when nothing changed since the last call.
        private static void TickAutomaticMenu()
        {
            if (QuickChat.Value != QuickChatMenu.Automatic) return;
            EmoteContext want = AutomaticContext();
            // appliedOnce forces one apply on the first frame, since lastApplied starts as the
            // treehouse menu and would otherwise hide a first wanted value that happens to equal
            // it.
            if (!appliedOnce || want != lastApplied) ApplyQuickChatNow();
        }

        // The quick chat menu currently chosen by the settings.
        internal static EmoteContext MappedContext()
        {
            switch (QuickChat.Value)
            {
                case QuickChatMenu.Automatic:  return AutomaticContext();
                case QuickChatMenu.BuildMode:  return EmoteContext.BuildMode;
                case QuickChatMenu.PlayMode:   return EmoteContext.PlayMode;
                default:                       return EmoteContext.GamesTreehouse;
            }
        }

        // Show on the local emote menus straight away, instead of
        // waiting for the next time one of them is shown.
        private static void ApplyQuickChatNow()
        {
            try
            {
                EmoteContext ctx = MappedContext();
                // lastApplied is set before the loop, so a throw part way through does not cause a
                // retry every frame.
                lastApplied = ctx;
                appliedOnce = true;
                EmoteSystem[] all = UnityEngine.Object.FindObjectsOfType<EmoteSystem>();
                // SetEmoteContext goes through the prefix below, which replaces the argument with
                // MappedContext again.
                for (int i = 0; i < all.Length; i++) all[i].SetEmoteContext(ctx);
            }
            catch (Exception e) { Log.LogError("Chat+ could not apply quick chat menu: " + e); }
        }
    }

    // Replaces whatever emote context the game asks for with the
    // one chosen in the settings.
    [HarmonyPatch(typeof(EmoteSystem), "SetEmoteContext")]
    internal static class Patch_SetEmoteContext
    {
        private static void Prefix(ref EmoteContext __0)
        {
            // Every call, including the game's own, is overwritten, so the game can never choose a
            // menu the setting disagrees with.
            try { __0 = ChatPlusPlugin.MappedContext(); }
            catch (Exception e) { ChatPlusPlugin.Log.LogError("Chat+ SetEmoteContext patch: " + e); }
        }
    }
    [HarmonyPatch(typeof(LobbyPlayer), "CallCmdSendJoinMessage")]
    internal static class Patch_SelfJoin
    {
        private static void Postfix()
        {
            // Runs after the join command is sent; Poll also calls OnSelfJoined on entering a
            // lobby, and the three-second repeat guard in TrySend keeps the pair to one Hello.
            try { AutoChat.OnSelfJoined(); }
            catch (Exception e) { ChatPlusPlugin.Log.LogError("Chat+ self join patch: " + e); }
        }
    }

    [HarmonyPatch(typeof(ChatDisplay), "DisplayNewMessage")]
    internal static class Patch_DisplayNewMessage
    {
        private static void Postfix(ChatMessageDetails chatMessageDetails)
        {
            try { AutoChat.OnChatLine(chatMessageDetails); }
            catch (Exception e) { ChatPlusPlugin.Log.LogError("Chat+ DisplayNewMessage patch: " + e); }
        }
    }

    [HarmonyPatch(typeof(Character), "setupDeath")]
    internal static class Patch_SetupDeath
    {
        private static void Postfix(Character __instance)
        {
            try { AutoChat.OnCharacterDied(__instance); }
            catch (Exception e) { ChatPlusPlugin.Log.LogError("Chat+ setupDeath patch: " + e); }
        }
    }

    [HarmonyPatch(typeof(Character), "RpcSendPlayerSuccessEvent")]
    internal static class Patch_PlayerSuccess
    {
        private static void Postfix(Character __instance)
        {
            try { AutoChat.OnCharacterFinished(__instance); }
            catch (Exception e) { ChatPlusPlugin.Log.LogError("Chat+ success patch: " + e); }
        }
    }

    [HarmonyPatch(typeof(ChatUnit), "SetChatUnitMessage")]
    internal static class Patch_SetChatUnitMessage
    {
        private static void Postfix(ChatUnit __instance, ChatMessageDetails chatMessage)
        {
            try { ChatPlusUI.DecorateUnit(__instance, chatMessage); }
            catch (Exception e) { ChatPlusPlugin.Log.LogError("Chat+ SetChatUnitMessage patch: " + e); }
        }
    }
}
