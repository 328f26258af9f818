/*
 * Shows a list popup beside an anchor rect and reports the chosen row's value to a callback. Open
 * stores the heading, rows, anchor and callback in static fields. Draw runs each GUI pass after
 * JobMenu.Draw: it sizes the window to the rows that fit, places it through Place, and hands the
 * drawing to DrawWindow through GUI.Window. A click or Cancel is queued through JobMenu.Later, so
 * Close and the callback run outside the window function, while PickRow makes the same choice at
 * once. All state is static, so only one picker exists at a time and a new Open replaces the
 * previous list and callback.
 */
#nullable disable
using System;
using System.Collections.Generic;
using SharedUI;
using UnityEngine;

namespace DvergrAllies.Jobs
{
    // A small list popup that opens BESIDE the control it belongs to. It only
    // ever shows as many rows as fit on screen, and scrolls for any more.
    //
    // Drawn after JobMenu.Draw, and only while JobMenu is open.
    public static class JobPicker
    {
        /// <summary>
        /// Window id for GUI.Window and GUI.BringWindowToFront; both calls must pass the same value
        /// or the wrong window is raised.
        /// </summary>
        private static readonly int WindowHash = "DvergrAllies_JobPicker".GetHashCode();
        /// <summary>
        /// Upper bound on rows shown before scrolling, even when the screen could fit more.
        /// </summary>
        private const int MaxVisibleRows = 9;

        private static bool open;
        private static string title = "";
        /// <summary>
        /// Replaced by Open with the caller's list itself, not a copy, so later changes the caller
        /// makes to that list show up in the next frame.
        /// </summary>
        private static List<(string Label, object Value)> rows = new List<(string, object)>();
        private static Action<object> onPick;
        private static Vector2 scroll;

        // The rect of the control the popup belongs to - Open records it, and the
        // owner can move it through FollowAnchor.
        private static Rect anchor;
        // How big the window was drawn this frame.
        private static Vector2 size;
        /// <summary>
        /// Both are set in Draw and read by DrawWindow in the same frame; margin is a fixed 40 that
        /// is not scaled, while rowH goes through GiltFrameTheme.S.
        /// </summary>
        private static float margin, rowH;
        private static int visibleRows;
        // Rows that did not fit - decides whether the scrollbar and the
        // "scroll for more" note show at all.
        private static bool overflow;

        public static bool IsOpen => open;
        /// <summary>
        /// Report empty values while closed, so callers need not check IsOpen first.
        /// </summary>
        public static string Title => open ? title : "";
        public static int RowCount => open ? rows.Count : 0;

        // The rect actually drawn LAST frame, after placement - 0,0 until the
        // first Draw.
        public static Rect LastRect { get; private set; }

        /// <summary>Open beside <paramref name="anchorRect"/>. Clicking a row
        /// reports its value.</summary>
        public static void Open(string heading, List<(string Label, object Value)> list,
            Rect anchorRect, Action<object> picked)
        {
            // A null heading or list becomes empty, so Draw and DrawWindow never meet null, and
            // the scroll position starts at the top for each new list.
            title = heading ?? "";
            rows = list ?? new List<(string, object)>();
            anchor = anchorRect;
            onPick = picked;
            scroll = Vector2.zero;
            open = true;
        }

        /// <summary>Follow the anchor while the owner repositions it.</summary>
        public static void FollowAnchor(Rect r) { if (open) anchor = r; }

        public static void Close()
        {
            open = false;
            onPick = null;
        }

        /// <summary>Pick a row by index, as a click would; false when there is
        /// no such row or the popup is closed.</summary>
        public static bool PickRow(int i)
        {
            if (!open || i < 0 || i >= rows.Count) return false;
            // The callback is taken before Close clears onPick and is invoked after Close, so a
            // callback that opens a new picker is not undone by this Close.
            var cb = onPick;
            object v = rows[i].Value;
            Close();
            cb?.Invoke(v);
            return true;
        }

        // Right of the anchor if it fits, else left of it, else at the anchor's
        // own x; then clamped so the whole window stays on screen.
        private static Rect Place(float w, float h)
        {
            float gap = GiltFrameTheme.S(10f);
            float x;
            // Example: anchor spanning x 1300 to 1500, gap 10, width 500, screen 1920 wide: the
            // right side needs 2010 and does not fit, the left gives 1300-10-500 = 790, so the
            // window starts at x 790.
            if (anchor.xMax + gap + w <= Screen.width) x = anchor.xMax + gap;
            else if (anchor.x - gap - w >= 0) x = anchor.x - gap - w;
            else x = anchor.x;
            // Max(0, …) keeps the clamp range valid when the window is wider than the screen,
            // which pins it to x 0.
            x = Mathf.Clamp(x, 0f, Mathf.Max(0f, Screen.width - w));
            // The top edge lines up with the anchor's top, then moves up only as far as needed to
            // keep the bottom on screen.
            float y = Mathf.Clamp(anchor.y, 0f, Mathf.Max(0f, Screen.height - h));
            return new Rect(x, y, w, h);
        }

        /// <summary>Called after JobMenu.Draw.</summary>
        public static void Draw()
        {
            if (!open) return;
            // Only while its panel is up - otherwise a stale one could linger.
            if (!JobMenu.IsOpen) { Close(); return; }

            margin = 40f;
            rowH = GiltFrameTheme.S(28f);
            // The title's height measured at the 420 wrap width it is drawn with.
            float headerH = GiltFrameTheme.Header.CalcHeight(new GUIContent(title),
                GiltFrameTheme.S(420f)) + GiltFrameTheme.S(6f);
            float noteH = GiltFrameTheme.S(22f);
            // The Cancel row's height measured from the Button style it is drawn with.
            float buttonH = GiltFrameTheme.Button.CalcHeight(new GUIContent("X"), 100f) +
                            GiltFrameTheme.S(8f);
            // Everything except the rows: the title, the Cancel button, and the margin at both top
            // and bottom.
            float chrome = headerH + buttonH + margin * 2f;

            // As many rows as fit on screen, leaving room for the note.
            int available = Mathf.Max(1,
                Mathf.FloorToInt((Screen.height - 20f - chrome - noteH) / rowH));
            // Example: screen 1080 high, chrome 200, noteH 22, rowH 28 gives floor(838 / 28) = 29
            // available, so 9 rows show (the cap). With 4 rows, 4 show. With 0 rows, one row's
            // height is still kept for the nothing-found note.
            visibleRows = Mathf.Min(MaxVisibleRows, available, Mathf.Max(1, rows.Count));

            // Rows that did not fit get a scrollbar + a one-line note. Rows that
            // DO fit need neither: an always-on empty scrollbar just looks broken.
            overflow = rows.Count > visibleRows;

            // The scaled 420 content width plus both margins, capped at the screen width.
            float w = Mathf.Min(GiltFrameTheme.S(420f) + margin * 2f, Screen.width);
            // The note's height is added only on overflow, matching DrawWindow, which draws the
            // note only then.
            float h = chrome + visibleRows * rowH + (overflow ? noteH : 0f);

            size = new Vector2(w, h);
            Rect placed = Place(w, h);
            LastRect = placed;

            // GUIStyle.none gives the window no background of its own; DrawWindow paints the panel
            // and frame itself.
            GUI.Window(WindowHash, placed, _ => DrawWindow(), GUIContent.none, GUIStyle.none);
            // Raised every frame so the popup stays above the JobMenu window drawn just before it.
            GUI.BringWindowToFront(WindowHash);
        }

        private static void DrawWindow()
        {
            // Coordinates inside GUI.Window are window-local, so the panel starts at 0,0 and uses
            // the size Draw worked out.
            var b = new Rect(0, 0, size.x, size.y);
            GiltFrameTheme.DrawPanelFill(b);
            GiltFrameTheme.DrawFrame(b);

            GUILayout.BeginArea(new Rect(margin, margin, b.width - 2f * margin, b.height - 2f * margin));
            GUILayout.Label(title, GiltFrameTheme.Header);
            // The vertical scrollbar is forced on only on overflow, and the view height is fixed
            // at visibleRows rows.
            scroll = GUILayout.BeginScrollView(scroll, false, overflow,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUI.skin.scrollView,
                GUILayout.Height(visibleRows * rowH));
            // A list can have zero rows; show a note instead of an empty box.
            if (rows.Count == 0)
                GUILayout.Label(DvergrText.L("$dva_menu_nothing_found"), GiltFrameTheme.Note);
            // A click is only recorded inside the loop and acted on after the layout area is
            // closed, so every Begin call still gets its End.
            object value = null;
            var picked = false;
            foreach (var r in rows)
            {
                if (GUILayout.Button(r.Label, GiltFrameTheme.Row, GUILayout.Height(rowH)))
                { value = r.Value; picked = true; }
            }
            GUILayout.EndScrollView();
            // One line, not a dimmed row of its own: a row suggests another choice.
            if (overflow)
                GUILayout.Label(DvergrText.L("$dva_menu_scroll_more", rows.Count.ToString()), GiltFrameTheme.Note);
            bool cancel = GUILayout.Button(DvergrText.L("$dva_menu_cancel"), GiltFrameTheme.Button);
            GUILayout.EndArea();

            // A row click wins over Cancel if both register in the same pass.
            if (picked)
            {
                // The callback and value are captured now, so the deferred action still reports
                // this pick even if onPick has been cleared before it runs.
                var cb = onPick; var v = value;
                // Close later, not from inside this window's own OnGUI.
                JobMenu.Later(() => { Close(); cb?.Invoke(v); });
            }
            else if (cancel)
                JobMenu.Later(Close);
        }
    }
}
