/*
 * Checks how the quick chat menu setting picks the emote menu: Automatic follows the game phase,
 * while a fixed choice overrides it.
 */
using ChatPlus;
using Xunit;

public class QuickChatTests
{
    [Fact]
    public void Automatic_FollowsTheGamePhase()
    {
        Host host = new Host();
        Assert.Equal(EmoteContext.GamesTreehouse, host.Emotes.Context);
        GameControl game = host.Lobby.CurrentGameController = new GameControl { Phase = GameControl.GamePhase.PLACE };
        // PLACE gives BuildMode, PICK and SCORE give PlayMode, and no game controller gives
        // GamesTreehouse; each change is read after a quarter second of frames.
        host.Frames(0.25f);
        Assert.Equal(EmoteContext.BuildMode, host.Emotes.Context);
        game.Phase = GameControl.GamePhase.PICK;
        host.Frames(0.25f);
        Assert.Equal(EmoteContext.PlayMode, host.Emotes.Context);
        game.Phase = GameControl.GamePhase.SCORE;
        host.Frames(0.25f);
        Assert.Equal(EmoteContext.PlayMode, host.Emotes.Context);
        host.Lobby.CurrentGameController = null;
        host.Frames(0.25f);
        Assert.Equal(EmoteContext.GamesTreehouse, host.Emotes.Context);
    }

    [Fact]
    public void FixedChoice_AppliesAtOnce_AndOverridesTheGame()
    {
        Host host = new Host();
        host.Set("2. Quick Chat", "Quick chat menu", QuickChatMenu.PlayMode);
        Assert.Equal(EmoteContext.PlayMode, host.Emotes.Context);
        host.Emotes.SetEmoteContext(EmoteContext.BuildMode);
        host.Lobby.CurrentGameController = new GameControl { Phase = GameControl.GamePhase.PLACE };
        host.Frames(0.25f);
        // The fixed PlayMode holds against both the game's SetEmoteContext call and the PLACE
        // phase.
        Assert.Equal(EmoteContext.PlayMode, host.Emotes.Context);

        host.Set("2. Quick Chat", "Quick chat menu", QuickChatMenu.Automatic);
        // Automatic takes effect at once, with no frames, and picks BuildMode from the
        // still-running PLACE phase.
        Assert.Equal(EmoteContext.BuildMode, host.Emotes.Context);
    }
}
