/*
 * Picks Japanese or English for the mod's on-screen strings and gives each mark its display name.
 * Japanese prefers the game's active locale and falls back to the system language. Name takes the
 * flag as an argument, so a caller works it out once per draw.
 */
using UnityEngine;

namespace Lorrato.RoomMarks;

internal static class Text
{
    /// <summary>
    /// The game's active locale decides; without one, the system language does.
    /// </summary>
    internal static bool Japanese
    {
        get
        {
            LocaleAsset locale = LocalizationManager.instance != null ? LocalizationManager.instance.ActiveLocale : null;
            if (locale != null)
                return locale.NativeName.Contains("日本") || locale.name.ToLowerInvariant().Contains("ja");
            return Application.systemLanguage == SystemLanguage.Japanese;
        }
    }

    /// <summary>
    /// The default arm covers None and any other value.
    /// </summary>
    internal static string Name(Mark mark, bool ja) => mark switch
    {
        Mark.Checked => ja ? "チェック済み" : "Checked",
        Mark.Valuables => ja ? "貴重品あり" : "Valuables left",
        Mark.Danger => ja ? "危険" : "Danger",
        Mark.Later => ja ? "あとで戻る" : "Come back later",
        _ => ja ? "マークなし" : "No mark",
    };
}
