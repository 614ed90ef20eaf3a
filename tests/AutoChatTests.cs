/*
 * Checks the chat emotes the plugin sends by itself: each test builds a fresh Host, plays joins,
 * leaves, finishes or deaths, advances time with Frames, and counts what this machine said with
 * Said. Said counts only lines exactly equal to "Me: " plus the emote name, so each count is for
 * one emote.
 */
using System;
using System.IO;
using System.Linq;
using ChatPlus;
using UnityEngine;
using Xunit;

// The plugin keeps its state in statics and the engine is one per process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AutoChatTests
{
    private static readonly Color Blue = new Color(0.2f, 0.5f, 1f, 1f);

    private static int Said(Host host, string emote) => host.Lines.Count(l => l == "Me: " + emote);

    [Fact]
    public void Load_PatchesAndChecksAllSixHooks_WithDefaultSettings()
    {
        // The plugin's load log goes to the console, so it is captured in a StringWriter and the
        // console is restored in finally even if loading throws.
        StringWriter log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        Host host;
        try { host = new Host(); }
        finally { Console.SetOut(console); }

        Assert.Contains("Chat+ status: all 6 hooks OK", log.ToString());
        // BoxedValue reads each setting through the config indexer, so these check the defaults
        // bound at load.
        Assert.Equal(QuickChatMenu.Automatic, host.Plugin.Config["2. Quick Chat", "Quick chat menu"].BoxedValue);
        Assert.Equal(PlusButtonMode.WhenChatOpen, host.Plugin.Config["3. Misc", "Plus buttons"].BoxedValue);
        Assert.Equal(true, host.Plugin.Config["1. Auto Chat", "So close when someone dies on last life"].BoxedValue);
    }

    [Fact]
    public void Hello_HalfASecondAfterTheJoinLine_OncePerPlayer()
    {
        Host host = new Host();
        host.Join(2, "Bob", Blue);
        // Nothing after a quarter second, exactly one after 2.25 seconds: the greeting is delayed,
        // then not repeated.
        host.Frames(0.25f);
        Assert.Equal(0, Said(host, "Hello"));
        host.Frames(2f);
        Assert.Equal(1, Said(host, "Hello"));
    }

    [Fact]
    public void LobbyWatch_GreetsOnlyWhoAppearsAfterTheSettle()
    {
        Host host = new Host();
        // Cleo, added a quarter second after re-entering, counts as already present and is never
        // greeted; Dan, added after more than four seconds, is.
        host.Reenter();
        host.Frames(0.25f);
        host.AddPlayer(3, "Cleo", Blue);
        host.Frames(4f);
        Assert.Equal(0, Said(host, "Hello"));

        host.AddPlayer(4, "Dan", Blue);
        host.Frames(1f);
        Assert.Equal(1, Said(host, "Hello"));
    }

    [Fact]
    public void HelloAndGoodbye_OnlyInTheTreehouse_AndOnlyWhenOn()
    {
        Host host = new Host();
        // Outside the treehouse neither join nor leave is answered; back in the treehouse with
        // Hello off, Cleo's join gets nothing but her leave still gets a Goodbye.
        Host.EnterScene("Level");
        host.Join(2, "Bob", Blue);
        host.Leave(2);
        host.Frames(1f);
        Host.EnterScene(Host.Treehouse);
        host.Set("1. Auto Chat", "Hello when someone joins treehouse", false);
        host.Join(3, "Cleo", Blue);
        host.Frames(1f);
        Assert.Equal(0, Said(host, "Hello") + Said(host, "Goodbye"));

        host.Leave(3);
        host.Frames(1f);
        Assert.Equal(1, Said(host, "Goodbye"));
    }

    [Fact]
    public void SelfJoin_OneHelloInALobbyThisMachineDoesNotHost_NoneAsHost()
    {
        Host host = new Host();
        // The Host starts as the lobby's host, so this machine's own join gets no Hello.
        host.Me.CallCmdSendJoinMessage();
        host.Frames(1f);
        Assert.Equal(0, Said(host, "Hello"));

        host.Lobby.IsHost = false;
        host.Reenter();
        host.Me.CallCmdSendJoinMessage();
        host.Frames(1f);
        Assert.Equal(1, Said(host, "Hello"));
    }

    [Fact]
    public void WellDone_ForAnotherPlayer_NeverForOwn()
    {
        Host host = new Host();
        host.AddPlayer(2, "Bob", Blue);
        new Character { networkNumber = 1 }.RpcSendPlayerSuccessEvent();
        Assert.Equal(0, Said(host, "WellDone"));
        new Character { networkNumber = 2 }.RpcSendPlayerSuccessEvent();
        Assert.Equal(1, Said(host, "WellDone"));
    }

    [Fact]
    public void SoClose_OnTheLastLifeOnly_OnceWithinTwoSeconds()
    {
        Host host = new Host();
        Character bob = new Character { networkNumber = 2, AssociatedGamePlayer = new GamePlayer { lives = 1 } };
        bob.setupDeath();
        Assert.Equal(0, Said(host, "SoClose"));
        bob.AssociatedGamePlayer.lives = 0;
        bob.setupDeath();
        // The third report comes one second after the second, inside the two seconds in which a
        // SoClose is not repeated.
        host.Frames(1f);
        bob.setupDeath();
        Assert.Equal(1, Said(host, "SoClose"));
    }

    [Fact]
    public void AutoChat_SaysNothingWithChatEmotesOff()
    {
        Host host = new Host();
        // With chat emotes off in the game's settings, a finish and a join both go unanswered.
        GameSettings.GetInstance().OnlineChatEmotes = OnlineChatEmotes.Off;
        new Character { networkNumber = 2 }.RpcSendPlayerSuccessEvent();
        host.Join(3, "Cleo", Blue);
        host.Frames(1f);
        Assert.Equal(0, Said(host, "WellDone") + Said(host, "Hello"));
    }
}
