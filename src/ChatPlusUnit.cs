/*
 * Per-line state for a chat unit: its speaker, key, + button parts and reaction objects. When the
 * unit is destroyed, it takes itself out of ChatPlusUI's live set and clears any selection or open
 * picker still pointing at it.
 */
using System.Collections.Generic;
using HarmonyLib;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace ChatPlus
{
    // Per-unit state for the + button and the reactions, kept on the
    // game's chat unit.
    internal sealed class ChatPlusUnit : MonoBehaviour
    {
        internal ChatUnit Unit;
        internal int Speaker;
        internal string Key;
        internal RectTransform Plus;
        internal Image PlusImage;
        internal CanvasGroup PlusGroup;
        internal readonly Dictionary<int, GameObject> Reactions = new Dictionary<int, GameObject>();

        private void OnDestroy()
        {
            ChatPlusUI.Live.Remove(this);
            if (ChatPlusUI.Selected == this)
            {
                ChatPlusUI.Selected = null;
                ChatPlusUI.NoteSelectionLost();
            }
            if (ChatPlusUI.OpenFor == this) ChatPlusUI.ClosePicker();
        }
    }
}
