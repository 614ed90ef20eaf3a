/*
 * Runs one scripted session against the plugin through a Host that plays the game around it: each
 * Step prints a heading, then changes players, scenes, game phases, chat text or input, advances
 * time with Frames and prints the outcome. All helpers share the static host, which must be built
 * first, and the shown counter, which Show uses to print only lines added since the last print.
 */
using System;
using System.Linq;
using ChatPlus;
using UnityEngine;

// Loads the plugin as the loader does, then plays one short session that touches each of its jobs,
// printing the plugin's log and what it leaves on screen.
internal static class Program
{
    private static Host host;
    /// <summary>
    /// Show skips this many entries, so it relies on lines only being appended between prints.
    /// </summary>
    private static int shown;

    private static void Main()
    {
        Step("The loader loads the plugin; this machine hosts the treehouse lobby");
        host = new Host();
        Color blue = new Color(0.2f, 0.5f, 1f, 1f);

        Step("Bob joins the treehouse");
        host.Join(2, "Bob", blue);
        // One second passes the half-second delay the tests expect before the Hello for a join
        // line.
        host.Frames(1f);
        Show();

        Step("Cleo turns up in the lobby with no join line (the lobby watch)");
        host.AddPlayer(3, "Cleo", new Color(0.2f, 0.8f, 0.3f, 1f));
        host.Frames(1f);
        Show();

        Step("Cleo leaves the treehouse");
        host.Leave(3);
        host.Frames(1f);
        Show();

        Step("A match starts: placing, then playing");
        Host.EnterScene("Level");
        // Each phase change gets a quarter second of frames before Menu reads the context, as in
        // the tests.
        host.Lobby.CurrentGameController = new GameControl { Phase = GameControl.GamePhase.PLACE };
        host.Frames(0.25f);
        Menu();
        host.Lobby.CurrentGameController.Phase = GameControl.GamePhase.PLAY;
        host.Frames(0.25f);
        Menu();

        Step("Bob finishes, then this machine's player finishes");
        // Network number 1 is this machine's player, so the tests expect a WellDone for Bob and
        // none for this one.
        new Character { networkNumber = 2 }.RpcSendPlayerSuccessEvent();
        new Character { networkNumber = 1 }.RpcSendPlayerSuccessEvent();
        Show();

        Step("Bob dies with a life left, then on his last life (reported twice)");
        Character bob = new Character { networkNumber = 2, AssociatedGamePlayer = new GamePlayer { lives = 1 } };
        // One life left gives no SoClose; the last-life death reported twice in a row yields one,
        // as the tests expect only one within two seconds.
        bob.setupDeath();
        bob.AssociatedGamePlayer.lives = 0;
        bob.setupDeath();
        bob.setupDeath();
        Show();

        Step("The match ends; the menu is set to BuildMode, the game asks for the treehouse menu, then back to Automatic");
        host.Lobby.CurrentGameController = null;
        Host.EnterScene(Host.Treehouse);
        host.Frames(0.25f);
        Menu();
        // The tests expect a fixed choice to override the game's own SetEmoteContext call that
        // follows it.
        host.Set("2. Quick Chat", "Quick chat menu", QuickChatMenu.BuildMode);
        Menu();
        host.Emotes.SetEmoteContext(EmoteContext.GamesTreehouse);
        Menu();
        host.Set("2. Quick Chat", "Quick chat menu", QuickChatMenu.Automatic);
        Menu();

        Step("Bob says gg twice while the chat box is closed");
        ChatUnit first = host.Say(2, "gg");
        host.Say(2, "gg");
        host.Frames(0.25f);
        Show();

        Step("The chat box opens: the + buttons show");
        host.Chat.ChatMode = true;
        host.Frames(0.25f);
        Screen();

        Step("A click on the + of Bob's first gg, right and down to face 6, Space chooses it");
        host.Click(Host.Plus(first));
        Console.WriteLine("  picker open: " + host.PickerOpen + ", at " + Host.Middle(host.Picker));
        host.Press(KeyCode.RightArrow);
        host.Press(KeyCode.DownArrow);
        host.Press(KeyCode.Space);
        Console.WriteLine("  picker open: " + host.PickerOpen);
        Screen();

        Step("Bob's machine reacts to his own second gg; Dan, who is muted, reacts too and is dropped");
        // ReactAs takes reactor, speaker, line text and face index; with no occurrence given it
        // lands on the newer gg.
        host.ReactAs(2, 2, "gg", 4);
        host.AddPlayer(4, "Dan", Color.white).Muted = true;
        host.ReactAs(4, 2, "gg", 1);
        host.Frames(1f);
        Screen();

        Step("Keyboard: Tab, then Shift+Tab back to Bob's first gg, Space opens the picker, Tab to face 1, Space replaces the reaction");
        // A reactor's new choice under a line replaces the row they already have there.
        host.Press(KeyCode.Tab);
        host.Press(KeyCode.Tab, shift: true);
        host.Press(KeyCode.Space);
        host.Press(KeyCode.Tab);
        host.Press(KeyCode.Space);
        Screen();

        Step("With \"hi\" typed, a click opens the picker, a Space lands in the box, Backspace closes: the text is put back");
        host.Frames(0.5f);
        host.InputBox.text = "hi";
        host.Click(Host.Plus(first));
        Console.WriteLine("  picker open: " + host.PickerOpen);
        // Backspace then closes the picker, and after half a second the box holds the text from
        // before the click again.
        host.InputBox.text = "hi ";
        host.Frames(0.25f);
        host.Press(KeyCode.Backspace);
        host.Frames(0.5f);
        Console.WriteLine("  picker open: " + host.PickerOpen + ", input box: \"" + host.InputBox.text + "\"");

        Step("The picker is open on Bob's first gg when that line is destroyed");
        host.InputBox.text = string.Empty;
        host.Click(Host.Plus(first));
        Console.WriteLine("  picker open: " + host.PickerOpen);
        // After a quarter second the picker is closed; Screen skips the destroyed entry, which
        // compares equal to null.
        UnityEngine.Object.Destroy(first.gameObject);
        host.Frames(0.25f);
        Console.WriteLine("  picker open: " + host.PickerOpen);
        Screen();

        Step("This machine leaves, then joins a lobby that it does not host");
        // The tests expect one Hello for this machine's own join in a lobby it does not host, and
        // none as host.
        host.Lobby.IsHost = false;
        host.Reenter();
        host.Me.CallCmdSendJoinMessage();
        host.Frames(1f);
        Show();

        Step("The screen at the end");
        Screen();
    }

    private static void Step(string what) => Console.WriteLine("\n== " + what);

    private static void Menu() => Console.WriteLine("  quick chat menu: " + host.Emotes.Context);

    // The chat lines shown since the last call.
    private static void Show()
    {
        foreach (ChatUnit line in host.Chat.currentMessages.Skip(shown)) Console.WriteLine(Describe(line));
        shown = host.Chat.currentMessages.Count;
    }

    private static void Screen()
    {
        foreach (ChatUnit line in host.Chat.currentMessages.Where(u => u != null)) Console.WriteLine(Describe(line));
        shown = host.Chat.currentMessages.Count;
        Menu();
    }

    private static string Describe(ChatUnit line)
    {
        // A + is absent on lines that aren't a player's, else shown or hidden; > marks the
        // selected line, only where it has a +.
        string plus = Host.Plus(line) == null ? "" : Host.PlusShown(line) ? "  [+]" : "  (+ hidden)";
        return (Host.Plus(line) != null && Host.Selected(line) ? "  > " : "  | ") + line.chatText.text + plus + string.Concat(Host.Reactions(line).Select(r => "\n  |     " + r));
    }
}
