/*
 * Draws the bottom-centred HUD panel on each OnGUI call. Everything is sized from one unit taken
 * from the screen height, and the GUIStyles are rebuilt only when that unit changes. Draw fills a
 * translucent plate with a bright top edge, then lays out three rows: the hovered room's name with
 * its mark and author, one cell per mark with the held one highlighted, and the key hints with the
 * checked-room tally on the right. Labels carry rich-text colour tags and are drawn through
 * Shadowed, so each label is rendered twice. All solid fills tint one cached 1×1 white texture
 * through GUI.color.
 */
using System.Text.RegularExpressions;
using UnityEngine;

namespace Lorrato.RoomMarks;

/// <summary>
/// The HUD, drawn in OnGUI: a dark plate with a green edge and shadowed text laid on top of it.
/// </summary>
internal static class Hud
{
    /// <summary>
    /// Created on first use and flagged HideAndDontSave, so it is not saved with the scene and
    /// survives unused-asset unloads.
    /// </summary>
    private static Texture2D _pixel;
    private static GUIStyle _title;
    private static GUIStyle _label;
    private static GUIStyle _small;
    /// <summary>
    /// The rounded unit × 10 that the cached styles were built for. At a height of 1080 the unit is
    /// 20.77, which is stored as 208.
    /// </summary>
    private static int _styledFor;

    private static Texture2D Pixel
    {
        get
        {
            // Unity's overloaded null check applies here, so a destroyed texture is created again.
            if (_pixel != null) return _pixel;
            _pixel = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            _pixel.SetPixel(0, 0, Color.white);
            _pixel.Apply();
            return _pixel;
        }
    }

    private static void Styles(float unit)
    {
        int size = Mathf.RoundToInt(unit * 10);
        // The null check covers the first call, when _styledFor is still 0. A unit change smaller
        // than 0.05 leaves the key the same and keeps the old styles.
        if (_title != null && _styledFor == size) return;
        _styledFor = size;

        // GUI.skin can only be read inside OnGUI, so this must only run from Draw.
        _title = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.RoundToInt(unit * 1.25f),
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            richText = true,
            clipping = TextClipping.Clip,
        };
        _label = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.RoundToInt(unit),
            alignment = TextAnchor.MiddleCenter,
            richText = true,
        };
        _small = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.RoundToInt(unit * 0.85f),
            alignment = TextAnchor.MiddleLeft,
            richText = true,
        };
    }

    internal static void Draw(MarkOverlay overlay)
    {
        bool ja = Text.Japanese;
        // The unit is never below 12 px. At a height of 480, 480 / 52 = 9.2, which is raised to
        // 12.
        float unit = Mathf.Max(12f, Screen.height / 52f);
        Styles(unit);

        // On a 1920×1080 screen the width is min(1878.5, 789) = 789, and the one-unit margin only
        // takes over on narrow screens.
        float width = Mathf.Min(Screen.width - unit * 2f, unit * 38f);
        float height = unit * 7.4f;
        // The panel's bottom edge sits at 86% of the height. At 1080 the height is 153.7, the
        // bottom is at 928.8 and the top is at 775.
        var panel = new Rect((Screen.width - width) / 2f, Screen.height * 0.86f - height, width, height);

        Fill(panel, new Color(0.02f, 0.05f, 0.03f, 0.72f));
        Fill(new Rect(panel.x, panel.y, panel.width, 2f), new Color(0.30f, 1f, 0.45f, 0.8f));

        float pad = unit * 0.7f;
        float x = panel.x + pad;
        float y = panel.y + pad * 0.6f;
        float w = panel.width - pad * 2f;

        MarkOverlay.Room room = overlay.Hovered;
        // With no room, entry stays default. Every later use of entry is also guarded by room !=
        // null.
        Entry entry = room == null ? default : Marks.GetEntry(room.Key);

        // The name, and who set the mark if anyone did.
        string text = room == null ? Paint(ja ? "部屋の外" : "No room under the cursor", "#9aa") : room.Name;
        if (room != null && entry.Mark != Mark.None)
        {
            // When the author name is empty, the "by" part is left out.
            var (who, color) = MarkNet.Author(entry.Author);
            string tint = "#" + ColorUtility.ToHtmlStringRGB(Icons.Tint(entry.Mark));
            text += "   " + Paint(Text.Name(entry.Mark, ja), tint);
            // Escape swaps the angle brackets so that a player name cannot open or close rich-text
            // tags.
            if (who.Length > 0) text += "  " + Paint((ja ? "by " : "by ") + Escape(who), "#" + ColorUtility.ToHtmlStringRGB(color));
        }
        Shadowed(new Rect(x, y, w, unit * 1.7f), text, _title);
        y += unit * 1.9f;

        // The four marks, the one set called out.
        float cell = w / 4f;
        float icon = unit * 1.6f;
        // Starts at 1, so Mark value 0 gets no cell. Cell i sits at slot i - 1, and each cell is a
        // quarter of the row.
        for (int i = 1; i < Marks.Count; i++)
        {
            Mark mark = (Mark)i;
            bool held = room != null && entry.Mark == mark;
            var cellRect = new Rect(x + cell * (i - 1), y, cell, unit * 2.2f);

            // The held mark gets a 25%-alpha tint inset 2 px on each side, plus a solid 2 px
            // underline in the full tint.
            if (held)
            {
                Color t = Icons.Tint(mark);
                Fill(new Rect(cellRect.x + 2f, cellRect.y, cellRect.width - 4f, cellRect.height), new Color(t.r, t.g, t.b, 0.25f));
                Fill(new Rect(cellRect.x + 2f, cellRect.yMax - 2f, cellRect.width - 4f, 2f), t);
            }

            Texture2D iconTexture = Icons.For(mark).texture;
            // DrawTexture multiplies by GUI.color, so the colour is saved and restored. When a
            // room is hovered, icons of marks not held are dimmed to 55% alpha.
            Color was = GUI.color;
            GUI.color = held || room == null ? Color.white : new Color(1f, 1f, 1f, 0.55f);
            GUI.DrawTexture(new Rect(cellRect.x + unit * 0.4f, cellRect.y + (cellRect.height - icon) / 2f, icon, icon), iconTexture);
            GUI.color = was;
            Shadowed(
                new Rect(cellRect.x + unit * 0.4f + icon + unit * 0.3f, cellRect.y, cellRect.width - icon - unit * 0.9f, cellRect.height),
                held ? "<b>" + Text.Name(mark, ja) + "</b>" : Paint(Text.Name(mark, ja), "#c8d0c8"), _small);
        }
        y += unit * 2.5f;

        // The key hints and the checked tally.
        string shift = ja ? "Shift+" : "Shift+";
        // Key names are read from the config on every draw, so rebinding shows at once. The cursor
        // distance is shown with no decimals.
        string hints = ja
            ? $"<b>[{Plugin.MarkKey.Value}]</b> 次へ   <b>[{shift}{Plugin.MarkKey.Value}]</b> 前へ   <b>[{Plugin.ClearKey.Value}]</b> 消す   <b>[ホイール]</b> カーソル {overlay.CursorDistance:0}m"
            : $"<b>[{Plugin.MarkKey.Value}]</b> next   <b>[{shift}{Plugin.MarkKey.Value}]</b> back   <b>[{Plugin.ClearKey.Value}]</b> clear   <b>[Wheel]</b> cursor {overlay.CursorDistance:0} m";
        Shadowed(new Rect(x, y, w, unit * 1.6f), hints, _small);

        string tally = (ja ? "チェック済み " : "Checked ") + $"{overlay.CheckedRooms}/{overlay.RoomCount}";
        // A right-aligned copy of _small is made so the tally shares the hints' row and ends at
        // the panel's right edge.
        var right = new GUIStyle(_small) { alignment = TextAnchor.MiddleRight };
        Shadowed(new Rect(x, y, w, unit * 1.6f), Paint(tally, "#7dff9a"), right);
    }

    private static string Paint(string text, string hex) => "<color=" + hex + ">" + text + "</color>";
    /// <summary>
    /// Uses look-alike single angle quotes, so the text reads the same but is no longer markup.
    /// </summary>
    private static string Escape(string text) => text.Replace("<", "‹").Replace(">", "›");

    private static void Fill(Rect rect, Color color)
    {
        Color was = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, Pixel);
        GUI.color = was;
    }

    /// <summary>Black under, text over: readable against walls, grass and sky alike.</summary>
    private static void Shadowed(Rect rect, string text, GUIStyle style)
    {
        // The shadow is drawn first, 1.5 px down and right in 85% black, so the real label lands
        // on top of it. StripColor keeps tags such as <b>, so the shadow has the same shape as the
        // label.
        Color was = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.85f);
        GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), StripColor(text), style);
        GUI.color = was;
        GUI.Label(rect, text, style);
    }

    /// <summary>The shadow cannot take a colour tag, so a coloured label's shadow drops it.</summary>
    private static string StripColor(string text) => Regex.Replace(text, @"</?color[^>]*>", "");
}
