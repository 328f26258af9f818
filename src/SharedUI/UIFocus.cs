/*
 * Keyed claims on the cursor and on the game's input, so each panel asks under its own key and the
 * last one to let go hands them back. While any key wants the cursor it is shown and free; while
 * any key blocks game input, a Harmony postfix on Player.TakeInput tells the game to take none.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SharedUI
{
    public static class UIFocus
    {
        private static readonly HashSet<string> cursorClaims = new HashSet<string>();
        private static readonly HashSet<string> inputClaims = new HashSet<string>();

        public static bool BlocksGameInput => inputClaims.Count > 0;

        // Held, the cursor is shown and unlocked on every call (the game locks it again on its
        // own); it is hidden and locked once, when the last claim goes.
        public static void SetWantsCursor(string id, bool wants)
        {
            bool before = cursorClaims.Count > 0;
            if (wants) cursorClaims.Add(id ?? "");
            else cursorClaims.Remove(id ?? "");
            if (cursorClaims.Count > 0)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            else if (before)
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
        }

        public static void SetBlocksGameInput(string id, bool blocks)
        {
            if (blocks) inputClaims.Add(id ?? "");
            else inputClaims.Remove(id ?? "");
        }
    }

    // The game's own gate for player input: shut while any key blocks it.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    public static class UIFocusInputPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ref bool __result)
        {
            if (UIFocus.BlocksGameInput) __result = false;
        }
    }
}
