/*
 * Checks reactions: the + buttons on player chat lines, the face picker they open and its mouse
 * and keyboard control, the rows drawn under a line, and the network message carrying one. Most
 * tests start from OpenChat and read rows back with Host.Reactions as face, reactor name and
 * reactor colour.
 */
using System.Linq;
using ChatPlus;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class ReactionTests
{
    private static readonly Color Blue = new Color(0.2f, 0.5f, 1f, 1f);
    private static readonly Color Green = new Color(0.2f, 0.8f, 0.3f, 1f);

    // Bob (2) and Cleo (3) in the lobby, Bob's "gg" on screen, the chat box open.
    private static Host OpenChat(out ChatUnit line)
    {
        Host host = new Host();
        host.AddPlayer(2, "Bob", Blue);
        host.AddPlayer(3, "Cleo", Green);
        line = host.Say(2, "gg");
        host.Chat.ChatMode = true;
        // A quarter second of frames lets the + buttons catch up with the chat box opening.
        host.Frames(0.25f);
        return host;
    }

    private static bool Hovered(Host host, int face) => host.Picker.Find("Face" + face).localScale.x > 1f;

    [Fact]
    public void PlusButtons_OnPlayerLinesOnly_ShownWhileTheChatIsOpenOrAlways()
    {
        Host host = new Host();
        host.AddPlayer(2, "Bob", Blue);
        // Leave for a player never added puts a non-player line first, and that line gets no +
        // button.
        host.Leave(3);
        ChatUnit line = host.Say(2, "gg");
        host.Frames(0.25f);
        Assert.Null(Host.Plus(host.Chat.currentMessages[0]));
        Assert.False(Host.PlusShown(line));

        host.Chat.ChatMode = true;
        host.Frames(0.25f);
        Assert.True(Host.PlusShown(line));
        host.Chat.ChatMode = false;
        host.Set("3. Misc", "Plus buttons", PlusButtonMode.Always);
        host.Frames(0.25f);
        Assert.True(Host.PlusShown(line));
    }

    [Fact]
    public void ClickPlusAndFace_TheReactionComesBackUnderTheLine()
    {
        Host host = OpenChat(out ChatUnit line);
        host.Click(Host.Plus(line));
        Assert.True(host.PickerOpen);
        host.Click(host.Picker.Find("Face3"));

        Assert.False(host.PickerOpen);
        // The row carries this machine's player's name and colour, and the picker closes once a
        // face is clicked.
        Assert.Equal(new[] { "Face3 Me in " + host.Me.PlayerColor }, Host.Reactions(line));
    }

    [Fact]
    public void Picker_OpensUnderThePlus_KeptInsideTheCanvas()
    {
        Host host = OpenChat(out ChatUnit line);
        // With ten more lines the newest is near the bottom, so the picker opened under its +
        // keeps the +'s left edge but is raised to sit at y 0.
        for (int i = 0; i < 10; i++) line = host.Say(2, "line " + i);
        host.Click(Host.Plus(line));

        Vector3[] plus = new Vector3[4], picker = new Vector3[4];
        ((RectTransform)Host.Plus(line)).GetWorldCorners(plus);
        ((RectTransform)host.Picker).GetWorldCorners(picker);
        Assert.Equal(plus[0].x, picker[0].x);
        Assert.Equal(0f, picker[0].y);
    }

    [Fact]
    public void Keyboard_MovesOverLinesAndFacesWithWrap_MouseHoverTakesOver()
    {
        Host host = OpenChat(out ChatUnit first);
        ChatUnit second = host.Say(2, "gl");
        host.Press(KeyCode.Tab);
        host.Press(KeyCode.Tab);
        Assert.True(Host.Selected(first));
        host.Press(KeyCode.Tab, shift: true);
        Assert.True(Host.Selected(second));

        host.Press(KeyCode.Space);
        host.Press(KeyCode.Tab, shift: true);
        host.Press(KeyCode.DownArrow);
        host.Press(KeyCode.UpArrow);
        host.Press(KeyCode.LeftArrow);
        // Space opens the picker on the second line; the arrows and Shift+Tab move among the faces
        // and leave face 3 hovered.
        Assert.True(Hovered(host, 3));

        Input.mousePosition = Host.Middle(host.Picker.Find("Face7"));
        // One frame with the mouse over Face7 moves the hover there, so the next Space picks Face7
        // for the second line.
        host.Frames(Host.Frame);
        host.Press(KeyCode.Space);
        Assert.Equal(new[] { "Face7 Me in " + host.Me.PlayerColor }, Host.Reactions(second));
        Assert.Empty(Host.Reactions(first));
    }

    [Fact]
    public void BackspaceOrAClickOff_Closes_AndTheTextIsPutBack()
    {
        Host host = OpenChat(out ChatUnit line);
        host.InputBox.text = "hi";
        host.Click(Host.Plus(line));
        host.Click(new Vector2(1200f, 700f));
        Assert.False(host.PickerOpen);

        host.Click(Host.Plus(line));
        // After Backspace and half a second the picker is closed, the "hi" from before the click
        // is back and no reaction was added.
        host.InputBox.text = "h";
        host.Press(KeyCode.Backspace);
        host.Frames(0.5f);
        Assert.False(host.PickerOpen);
        Assert.Equal("hi", host.InputBox.text);
        Assert.Empty(Host.Reactions(line));
    }

    [Fact]
    public void DestroyedLine_LeavesNoSelectionOrOpenPickerBehind()
    {
        Host host = OpenChat(out ChatUnit older);
        ChatUnit line = host.Say(2, "gl");
        host.Click(Host.Plus(line));
        Object.Destroy(line.gameObject);
        host.Frames(0.25f);
        Assert.False(host.PickerOpen);
        // The selection falls back to the older line, so one Space opens its picker and the next
        // picks a face.
        Assert.True(Host.Selected(older));

        host.Press(KeyCode.Space);
        host.Press(KeyCode.Space);
        Assert.Single(Host.Reactions(older));
    }

    [Fact]
    public void RepeatedLines_ToldApartByOccurrence_AReactorsNewRowReplacesTheOld()
    {
        Host host = OpenChat(out ChatUnit older);
        ChatUnit newer = host.Say(2, "gg");
        // Occurrence counts back from the newest matching line: 1 is the older gg, 0 the newer.
        // Cleo's face 5 replaces her face 1 under the older line, and this machine's row follows
        // it.
        host.ReactAs(3, 2, "gg", 1, occurrence: 1);
        host.ReactAs(3, 2, "gg", 2, occurrence: 0);
        host.ReactAs(3, 2, "gg", 5, occurrence: 1);
        host.Click(Host.Plus(older));
        host.Click(host.Picker.Find("Face0"));

        Assert.Equal(new[] { "Face5 Cleo in " + Green, "Face0 Me in " + host.Me.PlayerColor }, Host.Reactions(older));
        Assert.Equal(new[] { "Face2 Cleo in " + Green }, Host.Reactions(newer));
    }

    [Fact]
    public void Reactions_FromAMutedPlayer_WithEmotesOff_OrFaceOutOfRange_AreDropped()
    {
        Host host = OpenChat(out ChatUnit line);
        host.Lobby.GetLobbyPlayer(3).Muted = true;
        host.ReactAs(3, 2, "gg", 1);
        // Face indices 10 and -1 are dropped, and with chat emotes off even a valid face from an
        // unmuted player is dropped.
        host.ReactAs(2, 2, "gg", 10);
        host.ReactAs(2, 2, "gg", -1);
        GameSettings.GetInstance().OnlineChatEmotes = OnlineChatEmotes.Off;
        host.ReactAs(2, 2, "gg", 1);
        Assert.Empty(Host.Reactions(line));
    }

    [Fact]
    public void ReactionMessage_ReadsBackFromItsBytesAsWritten()
    {
        NetworkWriter writer = new NetworkWriter();
        new MsgChatPlusReaction { ReactorNumber = 3, TargetSpeaker = 2, Occurrence = 1, EmojiIndex = 7 }.Serialize(writer);
        MsgChatPlusReaction back = new MsgChatPlusReaction();
        // Every field, including the unset TargetKey, reads back as written.
        back.Deserialize(new NetworkReader(writer.ToArray()));

        Assert.Equal((3, 2, 1, 7, ""), (back.ReactorNumber, back.TargetSpeaker, back.Occurrence, back.EmojiIndex, back.TargetKey));
    }
}
