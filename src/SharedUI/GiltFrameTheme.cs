/*
 * The gilt look of the shared interface: text styles built from the game's GUI skin with rich text
 * and one scale, a dark panel fill, a thin gold frame and a title across the top, and the rects a
 * window's body and footer line sit in.
 */
using UnityEngine;

namespace SharedUI
{
    public static class GiltFrameTheme
    {
        public static readonly Color Gold = new Color(0.91f, 0.76f, 0.35f, 1f);

        public static GUIStyle Header;
        public static GUIStyle SubTitle;
        public static GUIStyle Value;
        public static GUIStyle Note;
        public static GUIStyle Row;
        public static GUIStyle Button;
        public static GUIStyle Primary;
        public static GUIStyle Field;
        public static GUIStyle Footer;

        private static GUIStyle title, fill, line;
        private static Texture2D fillTex, lineTex;
        private static bool built;
        private static float scale = 1f;

        // Design pixels at scale 1: the margin inside the frame, the title band, the footer line.
        private const float Margin = 18f;
        private const float TitleBand = 48f;
        private const float FooterHeight = 22f;

        public static float S(float px) => px * scale;

        // Builds the styles once, on first use. Called from OnGUI, where GUI.skin may be read.
        public static void EnsureBuilt(Color palette, float scale)
        {
            if (built) return;
            GiltFrameTheme.scale = scale;

            // Parchment for plain text, a dimmer gold for notes.
            var text = new Color(0.92f, 0.87f, 0.74f, 1f);
            var dim = new Color(palette.r * 0.8f, palette.g * 0.8f, palette.b * 0.8f, palette.a);
            GUISkin skin = GUI.skin;

            title = Make(skin.label, 20, FontStyle.Bold, palette);
            title.alignment = TextAnchor.UpperCenter;
            Header = Make(skin.label, 16, FontStyle.Bold, palette);
            SubTitle = Make(skin.label, 15, FontStyle.Italic, palette);
            Value = Make(skin.label, 14, FontStyle.Normal, text);
            Note = Make(skin.label, 12, FontStyle.Italic, dim);
            Footer = Make(skin.label, 12, FontStyle.Normal, dim);
            Footer.alignment = TextAnchor.MiddleCenter;
            Row = Make(skin.button, 14, FontStyle.Normal, text);
            Row.alignment = TextAnchor.MiddleLeft;
            Button = Make(skin.button, 14, FontStyle.Normal, palette);
            Primary = Make(skin.button, 14, FontStyle.Bold, palette);
            Field = Make(skin.textField, 14, FontStyle.Normal, text);
            Field.wordWrap = false;

            fillTex = Pixel(new Color(0.08f, 0.07f, 0.05f, 0.94f));
            lineTex = Pixel(palette);
            fill = new GUIStyle();
            fill.normal.background = fillTex;
            line = new GUIStyle();
            line.normal.background = lineTex;
            built = true;
        }

        public static void DrawWindow(Rect win, string text)
        {
            DrawPanelFill(win);
            DrawFrame(win);
            GUI.Label(new Rect(win.x + S(Margin), win.y + S(10f), win.width - 2f * S(Margin), S(30f)), text, title);
        }

        public static void DrawPanelFill(Rect r)
        {
            GUI.Label(r, GUIContent.none, fill);
        }

        // Four thin gold strips along the edges.
        public static void DrawFrame(Rect r)
        {
            float t = Mathf.Max(1f, S(2f));
            GUI.Label(new Rect(r.x, r.y, r.width, t), GUIContent.none, line);
            GUI.Label(new Rect(r.x, r.yMax - t, r.width, t), GUIContent.none, line);
            GUI.Label(new Rect(r.x, r.y, t, r.height), GUIContent.none, line);
            GUI.Label(new Rect(r.xMax - t, r.y, t, r.height), GUIContent.none, line);
        }

        // Below the title, inside the margins, above the footer line.
        public static Rect Body(Rect win)
        {
            float m = S(Margin);
            float top = S(TitleBand);
            return new Rect(win.x + m, win.y + top, win.width - 2f * m,
                Mathf.Max(0f, win.height - top - S(FooterHeight) - S(10f) - m));
        }

        // One line at the bottom, inside the margins.
        public static Rect FooterLine(Rect win)
        {
            float m = S(Margin);
            return new Rect(win.x + m, win.yMax - S(10f) - S(FooterHeight), win.width - 2f * m, S(FooterHeight));
        }

        private static GUIStyle Make(GUIStyle from, int size, FontStyle fontStyle, Color color)
        {
            var s = new GUIStyle(from)
            {
                richText = true,
                wordWrap = true,
                fontSize = Mathf.RoundToInt(S(size)),
                fontStyle = fontStyle,
            };
            s.normal.textColor = color;
            return s;
        }

        private static Texture2D Pixel(Color c)
        {
            var tex = new Texture2D(1, 1);
            tex.SetPixel(0, 0, c);
            tex.Apply();
            return tex;
        }
    }
}
