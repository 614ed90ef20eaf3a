// Stand-in for the game that the plugin is loaded into, which can't be had here: only the types and members
// the plugin uses, doing what their callers imply. The methods the plugin patches keep NoInlining, so the
// patches run when the host calls them, and the parameter names that the patches bind by.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace I2.Loc
{
    // The game's system line texts.
    public static class ScriptLocalization
    {
        public static class Network
        {
            public static string SomeoneJoined_lobby => "A player joined the lobby";
            public static string Someone_left_lobby => "A player left the lobby";
        }
    }
}

public enum EmoteContext { GamesTreehouse, BuildMode, PlayMode }

public enum EmoteMeanings { OnlyComma, Okay, Hello, Goodbye, WellDone, SoClose }

public enum OnlineChatEmotes { Off, On }

// The quick chat (emote) menu: it shows the context it was last given.
public class EmoteSystem : MonoBehaviour
{
    public EmoteContext Context { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEmoteContext(EmoteContext context) { Context = context; }
}

public class ChatMessageDetails
{
    public bool isChatMessage;
    public string Message;
    public string UserName;
    public int NetworkNumber;
    public EmoteMeanings EmoteType;
}

public class ChatInputField : MonoBehaviour
{
    public InputField inputField;
}

public class ChatDisplay : MonoBehaviour
{
    private const float LineHeight = 30f;

    public List<ChatUnit> currentMessages = new List<ChatUnit>();
    public bool ChatMode;
    public RectTransform ChatHolder;
    public ChatInputField currentChatInputField;
    public CanvasGroup ChatCanvasGroup;

    // Shows a line: a new chat unit, one line below the one before it in the holder.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayNewMessage(ChatMessageDetails chatMessageDetails)
    {
        GameObject go = new GameObject("ChatUnit", typeof(RectTransform), typeof(ChatUnit));
        go.layer = ChatHolder.gameObject.layer;
        go.transform.SetParent(ChatHolder, false);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = Vector2.one;
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(0f, LineHeight);
        rt.anchoredPosition = new Vector2(0f, -LineHeight * currentMessages.Count);

        ChatUnit unit = go.GetComponent<ChatUnit>();
        currentMessages.Add(unit);
        unit.SetChatUnitMessage(chatMessageDetails);
    }

    // A chat line or emote said by the player with that network number.
    public void NewChatMessage(string text, EmoteMeanings emote, int networkNumber)
    {
        LobbyPlayer player = LobbyManager.instance.GetLobbyPlayer(networkNumber);
        DisplayNewMessage(new ChatMessageDetails
        {
            isChatMessage = true,
            Message = text,
            UserName = player != null ? player.playerName : null,
            NetworkNumber = networkNumber,
            EmoteType = emote
        });
    }
}

public class ChatUnit : MonoBehaviour
{
    public Text chatText;

    private void Awake()
    {
        GameObject text = new GameObject("Text", typeof(RectTransform), typeof(Text));
        text.transform.SetParent(transform, false);
        chatText = text.GetComponent<Text>();
    }

    // A player's line reads "name: text", or the emote's name when there is no text; a system line is its text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChatUnitMessage(ChatMessageDetails chatMessage)
    {
        string said = string.IsNullOrEmpty(chatMessage.Message) ? chatMessage.EmoteType.ToString() : chatMessage.Message;
        chatText.text = chatMessage.isChatMessage ? chatMessage.UserName + ": " + said : chatMessage.Message;
    }
}

public class GamePlayer
{
    public int lives;
}

// A player's character in a match. Its death and its finish are the game's to show; here they are only
// the calls that the plugin hooks.
public class Character
{
    public int networkNumber;
    public GamePlayer AssociatedGamePlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setupDeath() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcSendPlayerSuccessEvent() { }
}

public class LobbyPlayer
{
    public int networkNumber;
    public bool Initialized;
    public bool IsLocalPlayer;
    public object LocalPlayer;   // set on an extra player who plays on this machine
    public bool Muted;
    public string playerName;
    public Color PlayerColor;

    // Tells the host that this machine joined; the host's side is not played here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallCmdSendJoinMessage() { }
}

public class LobbyManager
{
    public static LobbyManager instance;

    public readonly List<LobbyPlayer> Players = new List<LobbyPlayer>();
    public bool IsHost;
    public GameControl CurrentGameController;        // null while no game runs
    public object CurrentLevelSelectController;      // set while the treehouse's level select is up

    public List<LobbyPlayer> GetLobbyPlayers() => Players;
    public LobbyPlayer GetLobbyPlayer(int n) => Players.Find(p => p.networkNumber == n);
    public bool IsLocalNetworkNumber(int n) => Players.Exists(p => p.networkNumber == n && (p.IsLocalPlayer || p.LocalPlayer != null));
}

public static class LobbyManagerManager
{
    public static string LastSceneLoaded;
}

public class GameControl
{
    public enum GamePhase { PLACE, PICK, PLAY, SCORE }
    public GamePhase Phase;
}

public static class GameState
{
    public static ChatDisplay ChatSystem;
}

public class GameSettings
{
    private static readonly GameSettings instance = new GameSettings();
    public static GameSettings GetInstance() => instance;

    public OnlineChatEmotes OnlineChatEmotes = OnlineChatEmotes.On;
    public int ChatMessageFontSize = 20;
}
