using System.Collections.Generic;
using System.Linq;
using ChatPlus;
using HarmonyLib;
using I2.Loc;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// The loader's and the game's part, no more: builds the scene the plugin expects, loads the plugin as the
// loader does, and plays the game's calls and the player's input frame by frame.
public sealed class Host
{
    public const string Treehouse = "TreeHouseLobby";
    public const float Frame = 0.125f;
    // The plugin's reaction message id, as another player's machine sends it.
    public const short ReactionMsgType = 3100;

    public readonly RectTransform Canvas;
    public readonly ChatDisplay Chat;
    public readonly InputField InputBox;
    public readonly EmoteSystem Emotes;
    public readonly LobbyManager Lobby = new LobbyManager();
    public readonly LobbyPlayer Me;
    public readonly ChatPlusPlugin Plugin;

    // This machine's player is number 1, in the treehouse lobby; the frames run past the lobby's settle.
    public Host()
    {
        // A second load in one process (the tests) first clears the last one's objects and patches.
        foreach (Transform t in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null))
            Object.Destroy(t.gameObject);
        new Harmony(ChatPlusPlugin.PluginGuid).UnpatchAll(ChatPlusPlugin.PluginGuid);

        EnterScene(Treehouse);
        GameSettings.GetInstance().OnlineChatEmotes = OnlineChatEmotes.On;

        // A 1280 x 720 screen; the chat box sits at its bottom left, its lines going down from its top.
        Canvas = (RectTransform)new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
        Canvas.sizeDelta = new Vector2(1280f, 720f);
        Canvas.anchoredPosition = new Vector2(640f, 360f);
        RectTransform box = Child(Canvas, "Chat", typeof(ChatDisplay), typeof(CanvasGroup));
        box.anchorMin = box.anchorMax = box.pivot = Vector2.zero;
        box.anchoredPosition = new Vector2(20f, 20f);
        box.sizeDelta = new Vector2(500f, 400f);
        Chat = box.GetComponent<ChatDisplay>();
        Chat.ChatCanvasGroup = box.GetComponent<CanvasGroup>();
        Chat.ChatHolder = Child(box, "ChatHolder");
        Chat.ChatHolder.anchorMin = Vector2.zero;
        Chat.ChatHolder.anchorMax = Vector2.one;
        Chat.ChatHolder.sizeDelta = Vector2.zero;
        RectTransform field = Child(box, "ChatInput", typeof(ChatInputField), typeof(InputField));
        Chat.currentChatInputField = field.GetComponent<ChatInputField>();
        Chat.currentChatInputField.inputField = InputBox = field.GetComponent<InputField>();
        GameState.ChatSystem = Chat;

        Emotes = new GameObject("EmoteSystem", typeof(EmoteSystem)).GetComponent<EmoteSystem>();
        LobbyManager.instance = Lobby;
        Lobby.IsHost = true;
        Me = AddPlayer(1, "Me", new Color(0.9f, 0.2f, 0.2f, 1f));
        Me.IsLocalPlayer = true;
        new GameObject("NetworkManager", typeof(NetworkManager)).GetComponent<NetworkManager>().StartHost();

        Plugin = new GameObject("BepInEx_Manager").AddComponent<ChatPlusPlugin>();
        Frames(3.5f);
    }

    private static RectTransform Child(Transform parent, string name, params System.Type[] components)
    {
        GameObject go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    public static void EnterScene(string name)
    {
        SceneManager.LoadScene(name);
        LobbyManagerManager.LastSceneLoaded = name;
    }

    public void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += Frame) PlayerLoop.RunFrame(Frame);
    }

    public LobbyPlayer AddPlayer(int n, string name, Color color)
    {
        LobbyPlayer p = new LobbyPlayer { networkNumber = n, playerName = name, PlayerColor = color, Initialized = true };
        Lobby.Players.Add(p);
        return p;
    }

    // Another player joins or leaves: the lobby changes and the game shows its system line.
    public LobbyPlayer Join(int n, string name, Color color)
    {
        LobbyPlayer p = AddPlayer(n, name, color);
        Chat.DisplayNewMessage(new ChatMessageDetails { Message = ScriptLocalization.Network.SomeoneJoined_lobby, NetworkNumber = n });
        return p;
    }

    public void Leave(int n)
    {
        Lobby.Players.RemoveAll(p => p.networkNumber == n);
        Chat.DisplayNewMessage(new ChatMessageDetails { Message = ScriptLocalization.Network.Someone_left_lobby, NetworkNumber = n });
    }

    // This machine leaves the lobby, then enters it again.
    public void Reenter()
    {
        Me.Initialized = false;
        Frames(0.25f);
        Me.Initialized = true;
    }

    public ChatUnit Say(int n, string text)
    {
        Chat.NewChatMessage(text, EmoteMeanings.OnlyComma, n);
        return Chat.currentMessages.Last();
    }

    // A settings change, made as a configuration manager makes it.
    public void Set(string section, string key, object value) => Plugin.Config[section, key].BoxedValue = value;

    public void Press(KeyCode key, bool shift = false)
    {
        Input.HoldKey(KeyCode.LeftShift, shift);
        Input.PressKey(key);
        PlayerLoop.RunFrame(Frame);
        Input.HoldKey(KeyCode.LeftShift, false);
    }

    public void Click(Vector2 at)
    {
        Input.mousePosition = at;
        Input.ClickMouseButton(0);
        PlayerLoop.RunFrame(Frame);
    }

    public void Click(Transform rect) => Click(Middle(rect));

    public static Vector2 Middle(Transform rect)
    {
        Vector3[] c = new Vector3[4];
        ((RectTransform)rect).GetWorldCorners(c);
        return new Vector2((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
    }

    public IEnumerable<string> Lines => Chat.currentMessages.Where(u => u != null).Select(u => u.chatText.text);

    public static Transform Plus(ChatUnit line) => line.transform.Find("ChatPlusButton");

    public static bool PlusShown(ChatUnit line) => Plus(line).GetComponent<CanvasGroup>().alpha > 0f;

    // The selected line's + is drawn larger.
    public static bool Selected(ChatUnit line) => Plus(line).localScale.x > 1f;

    public Transform Picker => Canvas.Find("ChatPlusPicker");

    public bool PickerOpen => Picker != null && Picker.gameObject.activeSelf;

    // A line's reaction rows, as "face name in colour".
    public static IEnumerable<string> Reactions(ChatUnit line) =>
        line.transform.Cast<Transform>().Where(t => t.name == "ChatPlusReaction")
            .Select(r => r.Find("Face").GetComponent<Image>().sprite.name + " " + r.Find("Name").GetComponent<Text>().text
                + " in " + r.Find("Name").GetComponent<Text>().color);

    // Another player's machine: its own client on this host's server, sending the reaction its plugin sends
    // for a plain line.
    public void ReactAs(int reactor, int speaker, string line, int face, int occurrence = 0)
    {
        NetworkClient other = new NetworkClient();
        other.Connect();
        other.Send(ReactionMsgType, new MsgChatPlusReaction
        {
            ReactorNumber = reactor,
            TargetSpeaker = speaker,
            Occurrence = occurrence,
            EmojiIndex = face,
            TargetKey = (int)EmoteMeanings.OnlyComma + "|" + line
        });
    }
}
