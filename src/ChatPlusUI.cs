/*
 * Adds a "+" button to each player chat message, a popup grid of faces for choosing a reaction,
 * and a row under the message showing each player's reaction. DecorateUnit attaches a ChatPlusUnit
 * and its button to a message row and registers it in Live. Tick drives everything else: it
 * follows chat mode changes, shows or hides buttons, keeps the input field's text unchanged while
 * the picker is open, and handles keyboard selection, picker navigation and mouse clicks. Choose
 * sends a MsgChatPlusReaction that names the target message by speaker, key and occurrence count.
 * ApplyReaction resolves that triple against the local message list, and AddReaction builds the
 * reaction row.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ChatPlus
{
    internal static class ChatPlusUI
    {
        /// <summary>
        /// Every unit that DecorateUnit has decorated. Tick walks this list backwards and removes
        /// destroyed entries, which Unity's overloaded == reports as null, so RemoveAt never skips
        /// an element.
        /// </summary>
        internal static readonly List<ChatPlusUnit> Live = new List<ChatPlusUnit>();

        /// <summary>
        /// The unit the picker is showing for. OpenPicker sets it and ClosePicker clears it, so
        /// Choose reads it into a local before closing.
        /// </summary>
        internal static ChatPlusUnit OpenFor;
        /// <summary>
        /// The one unit highlighted for keyboard use. SelectUnit unhighlights the previous one, so
        /// at most one button is highlighted at a time.
        /// </summary>
        internal static ChatPlusUnit Selected;

        /// <summary>
        /// Makes the next default selection in Tick pick the first decorated unit in the list
        /// instead of the last.
        /// </summary>
        internal static void NoteSelectionLost() => selectionLost = true;
        /// <summary>
        /// The chat mode seen on the previous Tick call, so the entry and exit handling runs only
        /// when the mode changes.
        /// </summary>
        private static bool wasChatMode;
        private static bool selectionLost;

        /// <summary>
        /// Mouse position from the last Tick while the picker is open. Hover follows the mouse only
        /// after it moves, so a still cursor never overrides the keyboard hover.
        /// </summary>
        private static Vector2 lastMouse;
        /// <summary>
        /// Counts the remaining Tick calls, set to 3 by ClosePicker, during which the input field
        /// is still forced back to savedText after the picker closes.
        /// </summary>
        private static int enforceFrames;

        private static GameObject pickerRoot;
        private static RectTransform pickerRect;
        /// <summary>
        /// -1 means no cell is highlighted. Keyboard navigation in Tick treats -1 as cell 0.
        /// </summary>
        private static int hoverIndex = -1;
        /// <summary>
        /// The input text captured when the picker opens. Whitespace-only text is stored as empty.
        /// </summary>
        private static string savedText = string.Empty;
        /// <summary>
        /// Parallel to cellImages, so index i in both lists is face i. Only BuildPicker fills them.
        /// </summary>
        private static readonly List<RectTransform> cellRects = new List<RectTransform>();
        private static readonly List<Image> cellImages = new List<Image>();

        /// <summary>
        /// Columns places the cells and drives Up and Down navigation. Rows is used only for the
        /// picker's height.
        /// </summary>
        private const int Columns = 5;
        private const int Rows = 2;
        private static readonly Color PlusNormal = new Color(1f, 1f, 1f, 0.2f);
        private static readonly Color PlusSelected = new Color(1f, 0.85f, 0.15f, 0.95f);

        /// <summary>
        /// Always puts RectTransform first so the object is a UI element. SetParent with false
        /// keeps local values, so layout settings are not distorted by the parent's transform.
        /// </summary>
        private static GameObject NewUI(string name, Transform parent, int layer, params Type[] components)
        {
            Type[] all = new Type[components.Length + 1];
            all[0] = typeof(RectTransform);
            Array.Copy(components, 0, all, 1, components.Length);

            GameObject go = new GameObject(name, all);
            go.layer = layer;
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// With the speaker number, this key identifies a message on every client. Only OnlyComma
        /// and Okay include the message text, so an enum value of 5 with text "hi" gives "5|hi" for
        /// those types and "5|" for the others.
        /// </summary>
        private static string MakeKey(ChatMessageDetails d)
        {
            bool builtIn = d.EmoteType == EmoteMeanings.OnlyComma || d.EmoteType == EmoteMeanings.Okay;
            return ((int)d.EmoteType) + "|" + (builtIn ? d.Message : string.Empty);
        }

        /// <summary>
        /// Screen Space Overlay canvases need a null camera for the hit test. Other render modes
        /// use the root canvas's camera and fall back to Camera.main.
        /// </summary>
        private static bool Contains(RectTransform rt, Vector2 screenPoint)
        {
            Camera cam = null;
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                canvas = canvas.rootCanvas;
                if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    cam = canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
                }
            }
            return RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint, cam);
        }

        /// <summary>
        /// Does nothing for null or undecorated units, so SelectUnit(null) is harmless.
        /// </summary>
        private static void SetHighlight(ChatPlusUnit u, bool on)
        {
            if (u == null || u.PlusImage == null)
                return;
            u.PlusImage.color = on ? PlusSelected : PlusNormal;
            u.Plus.localScale = on ? new Vector3(1.25f, 1.25f, 1f) : Vector3.one;
        }

        /// <summary>
        /// Passing null clears the selection after unhighlighting the old unit.
        /// </summary>
        private static void SelectUnit(ChatPlusUnit u)
        {
            if (Selected != null && Selected != u)
                SetHighlight(Selected, false);
            Selected = u;
            SetHighlight(u, true);
        }

        /// <summary>
        /// Returns decorated units in currentMessages order, skipping null rows and rows without a
        /// button. Tick's selection logic treats the last element as the default.
        /// </summary>
        private static List<ChatPlusUnit> Ordered(ChatDisplay chat)
        {
            List<ChatPlusUnit> result = new List<ChatPlusUnit>();
            List<ChatUnit> units = chat.currentMessages;
            for (int i = 0; i < units.Count; i++)
            {
                ChatUnit unit = units[i];
                if (unit == null)
                    continue;

                ChatPlusUnit cpu = unit.GetComponent<ChatPlusUnit>();
                if (cpu != null && cpu.Plus != null)
                    result.Add(cpu);
            }
            return result;
        }

        /// <summary>
        /// Decorates only chat messages that have a user name. Calling it again is a no-op, because
        /// a non-null Plus means the button already exists, and an existing component is reused.
        /// </summary>
        internal static void DecorateUnit(ChatUnit unit, ChatMessageDetails d)
        {
            if (unit == null)
                return;
            if (!d.isChatMessage || string.IsNullOrEmpty(d.UserName))
                return;

            ChatPlusUnit cpu = unit.GetComponent<ChatPlusUnit>();
            if (cpu == null)
                cpu = unit.gameObject.AddComponent<ChatPlusUnit>();
            if (cpu.Plus != null)
                return;

            cpu.Unit = unit;
            cpu.Speaker = d.NetworkNumber;
            cpu.Key = MakeKey(d);

            int font = GameSettings.GetInstance().ChatMessageFontSize;
            // Example: a font size of 12 gives round(19.2) = 19. A font size of 8 gives 13, which
            // the floor of 14 raises to 14. AddReaction uses the same formula for its icons.
            int buttonSize = Mathf.Max(14, Mathf.RoundToInt(font * 1.6f));
            int layer = unit.gameObject.layer;

            GameObject button = NewUI("ChatPlusButton", unit.transform, layer,
                typeof(Image), typeof(LayoutElement), typeof(CanvasGroup));
            Image buttonImage = button.GetComponent<Image>();
            buttonImage.color = PlusNormal;

            LayoutElement buttonLe = button.GetComponent<LayoutElement>();
            buttonLe.minWidth = buttonSize;
            buttonLe.preferredWidth = buttonSize;
            buttonLe.minHeight = buttonSize;
            buttonLe.preferredHeight = buttonSize;
            buttonLe.flexibleWidth = 0f;

            RectTransform buttonRt = button.GetComponent<RectTransform>();
            buttonRt.sizeDelta = new Vector2(buttonSize, buttonSize);

            CanvasGroup group = button.GetComponent<CanvasGroup>();
            // Uses the same rule as Tick, so a new button matches the others before the next Tick
            // call.
            group.alpha = PlusVisible(ChatIsOpen()) ? 1f : 0f;

            // The "+" glyph stretches to fill the button and is not a raycast target. Clicks are
            // tested against the button rect by Contains.
            GameObject plus = NewUI("Plus", button.transform, layer, typeof(Text));
            RectTransform plusRt = plus.GetComponent<RectTransform>();
            plusRt.anchorMin = Vector2.zero;
            plusRt.anchorMax = Vector2.one;
            plusRt.offsetMin = Vector2.zero;
            plusRt.offsetMax = Vector2.zero;

            Text plusText = plus.GetComponent<Text>();
            plusText.text = "+";
            plusText.font = unit.chatText != null ? unit.chatText.font : null;
            plusText.fontSize = font;
            plusText.alignment = TextAnchor.MiddleCenter;
            plusText.color = Color.white;
            plusText.raycastTarget = false;
            plusText.horizontalOverflow = HorizontalWrapMode.Overflow;
            plusText.verticalOverflow = VerticalWrapMode.Overflow;

            // Moves the button to the end of the message row's children, after the existing
            // content.
            button.transform.SetAsLastSibling();

            // Plus is assigned last because a non-null Plus marks the unit as decorated, both here
            // and in Ordered.
            cpu.Plus = buttonRt;
            cpu.PlusImage = buttonImage;
            cpu.PlusGroup = group;
            Live.Add(cpu);
        }

        private static bool PlusVisible(bool chatOpen)
        {
            return chatOpen || ChatPlusPlugin.PlusMode.Value == PlusButtonMode.Always;
        }

        private static bool ChatIsOpen()
        {
            ChatDisplay chat = GameState.ChatSystem;
            return chat != null && chat.ChatMode;
        }

        /// <summary>
        /// Picker size example: font 14 gives face = max(36, 28) = 36. Width is 12 + 5·36 + 4·4 =
        /// 208 and height is 12 + 2·36 + 4 = 88.
        /// </summary>
        private static void BuildPicker(Canvas rootCanvas, int layer)
        {
            int font = GameSettings.GetInstance().ChatMessageFontSize;
            int face = Mathf.Max(36, font * 2);
            const int pad = 6;
            const int gap = 4;

            pickerRoot = NewUI("ChatPlusPicker", rootCanvas.transform, layer, typeof(Image));
            Image backdrop = pickerRoot.GetComponent<Image>();
            backdrop.color = new Color(0.07f, 0.07f, 0.10f, 0.93f);
            pickerRect = pickerRoot.GetComponent<RectTransform>();
            pickerRect.anchorMin = new Vector2(0.5f, 0.5f);
            pickerRect.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot lets OpenPicker hang the picker by its top-left corner.
            pickerRect.pivot = new Vector2(0f, 1f);
            pickerRect.sizeDelta = new Vector2(pad * 2 + Columns * face + (Columns - 1) * gap,
                                               pad * 2 + Rows * face + gap);

            cellRects.Clear();
            cellImages.Clear();

            for (int i = 0; i < Faces.Count; i++)
            {
                GameObject cell = NewUI("Face" + i, pickerRoot.transform, layer, typeof(Image));
                Image img = cell.GetComponent<Image>();
                img.sprite = Faces.Get(i);
                img.preserveAspect = true;
                img.color = new Color(0.7f, 0.7f, 0.7f, 1f);

                RectTransform rt = cell.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(face, face);

                // Cells fill row by row. Cell 7 is column 2, row 1, so with face 36 it sits at (6
                // + 2·40, -(6 + 40)) = (86, -46) from the top-left.
                int col = i % Columns;
                int row = i / Columns;
                rt.anchoredPosition = new Vector2(pad + col * (face + gap), -(pad + row * (face + gap)));

                cellRects.Add(rt);
                cellImages.Add(img);
            }
        }

        /// <summary>
        /// Builds the picker once and reparents it to the current root canvas on every open.
        /// Keyboard opening highlights cell 0 and mouse opening highlights nothing.
        /// </summary>
        private static void OpenPicker(ChatPlusUnit unit, bool byKeyboard)
        {
            ChatDisplay chat = GameState.ChatSystem;
            Canvas canvas = chat.ChatHolder.GetComponentInParent<Canvas>();
            if (canvas == null)
                return;
            canvas = canvas.rootCanvas;

            if (pickerRoot == null)
                BuildPicker(canvas, chat.ChatHolder.gameObject.layer);

            pickerRoot.transform.SetParent(canvas.transform, false);
            pickerRoot.SetActive(true);
            pickerRoot.transform.SetAsLastSibling();
            OpenFor = unit;
            hoverIndex = byKeyboard ? 0 : -1;
            // Resets the mouse baseline so movement from before the open doesn't immediately move
            // the hover.
            lastMouse = Input.mousePosition;

            InputField field = InputBox();
            string current = field != null ? field.text : string.Empty;
            savedText = string.IsNullOrWhiteSpace(current) ? string.Empty : current;

            Vector3[] corners = new Vector3[4];
            // corners[0] is the button's bottom-left, so the picker's top-left pivot lands just
            // below the button.
            unit.Plus.GetWorldCorners(corners);
            pickerRect.position = corners[0];

            Vector3[] pickerCorners = new Vector3[4];
            Vector3[] canvasCorners = new Vector3[4];
            pickerRect.GetWorldCorners(pickerCorners);
            ((RectTransform)canvas.transform).GetWorldCorners(canvasCorners);

            // Pushes the picker back inside the canvas. Left and top checks run last, so they
            // win when the picker is bigger than the canvas.
            Vector3 shift = Vector3.zero;
            // GetWorldCorners order is bottom-left, top-left, top-right, bottom-right, so [2] is
            // used for the right edge, [0] for left and bottom, and [1] for top.
            if (pickerCorners[2].x > canvasCorners[2].x)
                shift.x = canvasCorners[2].x - pickerCorners[2].x;
            if (pickerCorners[0].x < canvasCorners[0].x)
                shift.x = canvasCorners[0].x - pickerCorners[0].x;
            if (pickerCorners[0].y < canvasCorners[0].y)
                shift.y = canvasCorners[0].y - pickerCorners[0].y;
            if (pickerCorners[1].y > canvasCorners[1].y)
                shift.y = canvasCorners[1].y - pickerCorners[1].y;
            pickerRect.position += shift;

            // Paints the initial hover state: cell 0 for keyboard, none for mouse.
            ApplyHover();
        }

        /// <summary>
        /// Safe to call when the picker was never built. enforceFrames is armed only if the picker
        /// was actually visible.
        /// </summary>
        internal static void ClosePicker()
        {
            bool wasOpen = pickerRoot != null && pickerRoot.activeSelf;
            if (pickerRoot != null)
                pickerRoot.SetActive(false);
            OpenFor = null;
            hoverIndex = -1;
            if (wasOpen)
                enforceFrames = 3;
        }

        private static InputField InputBox()
        {
            ChatDisplay chat = GameState.ChatSystem;
            if (chat == null || chat.currentChatInputField == null)
                return null;
            return chat.currentChatInputField.inputField;
        }

        /// <summary>
        /// Returns the first cell whose rect contains the point, or -1.
        /// </summary>
        private static int HitCell(Vector2 mp)
        {
            for (int i = 0; i < cellRects.Count; i++)
            {
                if (cellRects[i] != null && Contains(cellRects[i], mp))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The hovered cell is full brightness and scaled 1.2; all other cells are dimmed to 0.7.
        /// </summary>
        private static void ApplyHover()
        {
            for (int i = 0; i < cellImages.Count; i++)
            {
                bool on = i == hoverIndex;
                float shade = on ? 1f : 0.7f;
                cellImages[i].color = new Color(shade, shade, shade, 1f);
                cellRects[i].localScale = on ? new Vector3(1.2f, 1.2f, 1f) : Vector3.one;
            }
        }

        /// <summary>
        /// Steps run in this order: mode transitions, button visibility and pruning, and text
        /// enforcement, all of which also run outside chat mode. After that come default selection,
        /// picker keys, list Tab and Space, and finally the mouse click.
        /// </summary>
        internal static void Tick()
        {
            ChatDisplay chat = GameState.ChatSystem;
            if (chat == null || chat.ChatHolder == null)
                return;

            bool chatMode = chat.ChatMode;
            if (chatMode != wasChatMode)
            {
                wasChatMode = chatMode;
                // Entering chat selects the last decorated unit. Leaving chat closes the picker
                // and clears the selection.
                if (chatMode)
                {
                    List<ChatPlusUnit> open = Ordered(chat);
                    selectionLost = false;
                    SelectUnit(open.Count > 0 ? open[open.Count - 1] : null);
                }
                else
                {
                    ClosePicker();
                    SelectUnit(null);
                }
            }

            for (int i = Live.Count - 1; i >= 0; i--)
            {
                ChatPlusUnit u = Live[i];
                if (u == null)
                {
                    Live.RemoveAt(i);
                    continue;
                }
                if (u.PlusGroup != null)
                    u.PlusGroup.alpha = PlusVisible(chatMode) ? 1f : 0f;
            }

            InputField field = InputBox();
            bool pickerOpen = pickerRoot != null && pickerRoot.activeSelf;

            // While the picker is open, any change to the input text is undone and the caret goes
            // to the end. After closing, the count only drops, so with 3 the text is restored on
            // three more calls and then released.
            if (field != null && (pickerOpen || enforceFrames > 0))
            {
                if (field.text != savedText)
                {
                    field.text = savedText;
                    field.caretPosition = savedText.Length;
                }
                if (!pickerOpen)
                    enforceFrames--;
            }

            if (!chatMode)
                return;

            List<ChatPlusUnit> ordered = Ordered(chat);

            // Fills an empty selection with the last unit, or the first one if NoteSelectionLost
            // was called.
            if (Selected == null && ordered.Count > 0)
            {
                SelectUnit(selectionLost ? ordered[0] : ordered[ordered.Count - 1]);
                selectionLost = false;
            }

            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            Vector2 mp = Input.mousePosition;

            if (pickerOpen)
            {
                // Movement counts only beyond one pixel (squared distance above 1).
                bool moved = (mp - lastMouse).sqrMagnitude > 1f;
                lastMouse = mp;
                if (moved)
                {
                    int under = HitCell(mp);
                    if (under >= 0)
                        hoverIndex = under;
                }

                // Tab wraps around. Shift adds Count-1, which steps back one: with 10 faces, 0
                // goes to 9. Left and Right clamp at the ends. Down and Up move by Columns only if
                // that cell exists, so with 10 faces, Down from 7 stays at 7.
                int cur = hoverIndex < 0 ? 0 : hoverIndex;
                if (Input.GetKeyDown(KeyCode.Tab))
                    hoverIndex = (cur + (shift ? Faces.Count - 1 : 1)) % Faces.Count;
                else if (Input.GetKeyDown(KeyCode.RightArrow))
                    hoverIndex = Mathf.Min(cur + 1, Faces.Count - 1);
                else if (Input.GetKeyDown(KeyCode.LeftArrow))
                    hoverIndex = Mathf.Max(cur - 1, 0);
                else if (Input.GetKeyDown(KeyCode.DownArrow))
                    hoverIndex = cur + Columns < Faces.Count ? cur + Columns : cur;
                else if (Input.GetKeyDown(KeyCode.UpArrow))
                    hoverIndex = cur - Columns >= 0 ? cur - Columns : cur;
                else if (Input.GetKeyDown(KeyCode.Space))
                {
                    // Returning skips the mouse handling, because Choose has already closed the
                    // picker.
                    Choose(cur);
                    return;
                }
                else if (Input.GetKeyDown(KeyCode.Backspace))
                {
                    ClosePicker();
                    return;
                }
                ApplyHover();
            }
            else if (Input.GetKeyDown(KeyCode.Tab) && ordered.Count > 0)
            {
                int index = Selected != null ? ordered.IndexOf(Selected) : -1;
                int next;
                if (index < 0)
                    next = ordered.Count - 1;
                else if (shift)
                    next = (index - 1 + ordered.Count) % ordered.Count;
                else
                    next = (index + 1) % ordered.Count;
                SelectUnit(ordered[next]);
            }
            else if (Input.GetKeyDown(KeyCode.Space) && Selected != null &&
                     field != null && string.IsNullOrWhiteSpace(field.text))
            {
                OpenPicker(Selected, byKeyboard: true);
                return;
            }

            if (!Input.GetMouseButtonDown(0))
                return;

            // A click on a cell chooses that face. A click on the picker background only closes
            // it. A click outside closes it and falls through, so it can open the picker on
            // another button.
            if (pickerOpen)
            {
                int index = HitCell(mp);
                if (index >= 0)
                {
                    Choose(index);
                    return;
                }
                bool insidePicker = Contains(pickerRect, mp);
                ClosePicker();
                if (insidePicker)
                    return;
            }

            // Ignores clicks while the chat canvas is nearly transparent (alpha below 0.4).
            if (chat.ChatCanvasGroup != null && chat.ChatCanvasGroup.alpha < 0.4f)
                return;

            // Scans from the end of Live. The first active button under the cursor is selected and
            // gets the picker.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                ChatPlusUnit u = Live[i];
                if (u == null || u.Plus == null)
                    continue;
                if (!u.Plus.gameObject.activeInHierarchy)
                    continue;
                if (Contains(u.Plus, mp))
                {
                    SelectUnit(u);
                    OpenPicker(u, byKeyboard: false);
                    return;
                }
            }
        }

        /// <summary>
        /// Occurrence counts the units after the target in currentMessages that share its speaker
        /// and key, and ApplyReaction counts back from the end in the same way. Example: matches at
        /// positions 2, 5 and 8 with the target at 5 give occurrence 1. The receiver skips 8 and
        /// picks 5.
        /// </summary>
        private static void Choose(int emojiIndex)
        {
            ChatPlusUnit target = OpenFor;
            ClosePicker();

            if (target == null || target.Unit == null)
                return;

            // The reactor is identified by the local lobby player's network number.
            LobbyPlayer lp = AutoChat.LocalLobbyPlayer();
            ChatDisplay chat = GameState.ChatSystem;
            if (lp == null || chat == null)
                return;

            int occurrence = 0;
            List<ChatUnit> units = chat.currentMessages;
            for (int i = units.Count - 1; i >= 0; i--)
            {
                ChatUnit other = units[i];
                if (other == null)
                    continue;
                if (other == target.Unit)
                    break;

                ChatPlusUnit cpu = other.GetComponent<ChatPlusUnit>();
                if (cpu != null && cpu.Speaker == target.Speaker && cpu.Key == target.Key)
                    occurrence++;
            }

            ChatPlusNet.SendReaction(new MsgChatPlusReaction
            {
                ReactorNumber = lp.networkNumber,
                TargetSpeaker = target.Speaker,
                Occurrence = occurrence,
                EmojiIndex = emojiIndex,
                TargetKey = target.Key
            });
        }

        /// <summary>
        /// Drops out-of-range face indexes, reactions while online chat emotes are off, unknown or
        /// muted reactors, and messages with no match.
        /// </summary>
        internal static void ApplyReaction(MsgChatPlusReaction msg)
        {
            if (msg == null || msg.EmojiIndex < 0 || msg.EmojiIndex >= Faces.Count)
                return;

            if (GameSettings.GetInstance().OnlineChatEmotes == OnlineChatEmotes.Off)
                return;

            LobbyManager lm = LobbyManager.instance;
            ChatDisplay chat = GameState.ChatSystem;
            if (lm == null || chat == null)
                return;

            LobbyPlayer reactor = lm.GetLobbyPlayer(msg.ReactorNumber);
            if (reactor == null || reactor.Muted)
                return;

            ChatPlusUnit target = null;
            int occurrence = 0;
            List<ChatUnit> units = chat.currentMessages;
            // Walks from the end and counts matching units until the count equals msg.Occurrence,
            // mirroring Choose.
            for (int i = units.Count - 1; i >= 0; i--)
            {
                ChatUnit unit = units[i];
                if (unit == null)
                    continue;

                ChatPlusUnit cpu = unit.GetComponent<ChatPlusUnit>();
                if (cpu == null || cpu.Speaker != msg.TargetSpeaker || cpu.Key != msg.TargetKey)
                    continue;

                if (occurrence == msg.Occurrence)
                {
                    target = cpu;
                    break;
                }
                occurrence++;
            }

            if (target == null)
                return;

            AddReaction(target, msg.ReactorNumber, reactor.playerName, reactor.PlayerColor, msg.EmojiIndex);
        }

        /// <summary>
        /// Keeps at most one reaction row per reactor on a message: a later reaction replaces the
        /// earlier row.
        /// </summary>
        private static void AddReaction(ChatPlusUnit cpu, int reactorNumber, string reactorName, Color reactorColor, int emojiIndex)
        {
            GameObject existing;
            if (cpu.Reactions.TryGetValue(reactorNumber, out existing) && existing != null)
                UnityEngine.Object.Destroy(existing);

            ChatUnit unit = cpu.Unit;
            int font = GameSettings.GetInstance().ChatMessageFontSize;
            int icon = Mathf.Max(14, Mathf.RoundToInt(font * 1.6f));
            int layer = unit.gameObject.layer;

            // The row lays out the face icon and the reactor's name side by side and sizes itself
            // to their preferred size.
            GameObject row = NewUI("ChatPlusReaction", unit.transform, layer,
                typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter));

            HorizontalLayoutGroup group = row.GetComponent<HorizontalLayoutGroup>();
            group.spacing = 3f;
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;

            ContentSizeFitter fitter = row.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject face = NewUI("Face", row.transform, layer, typeof(Image), typeof(LayoutElement));
            Image img = face.GetComponent<Image>();
            img.sprite = Faces.Get(emojiIndex);
            img.preserveAspect = true;
            img.raycastTarget = false;

            LayoutElement le = face.GetComponent<LayoutElement>();
            le.minWidth = icon;
            le.preferredWidth = icon;
            le.minHeight = icon;
            le.preferredHeight = icon;

            GameObject nameObj = NewUI("Name", row.transform, layer, typeof(Text));
            Text nameText = nameObj.GetComponent<Text>();
            nameText.text = reactorName;
            nameText.font = unit.chatText != null ? unit.chatText.font : null;
            nameText.fontSize = font;
            nameText.color = reactorColor;
            nameText.alignment = TextAnchor.MiddleLeft;
            nameText.raycastTarget = false;
            nameText.horizontalOverflow = HorizontalWrapMode.Overflow;
            nameText.verticalOverflow = VerticalWrapMode.Overflow;

            row.transform.SetAsLastSibling();
            // Recording the row here lets a later reaction from the same reactor find and destroy
            // it.
            cpu.Reactions[reactorNumber] = row;

            RectTransform unitRt = unit.GetComponent<RectTransform>();
            // Marks the message row and its parent for a layout rebuild, so the extra row changes
            // the message's height in the chat list.
            LayoutRebuilder.MarkLayoutForRebuild(unitRt);
            if (unitRt.parent is RectTransform)
                LayoutRebuilder.MarkLayoutForRebuild((RectTransform)unitRt.parent);
        }
    }
}
