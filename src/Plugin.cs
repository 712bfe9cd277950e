using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Lorrato.RoomMarks;

/// <summary>
/// The loader's entry: binds the settings, hooks the network and creates the overlay's object.
/// </summary>
[BepInPlugin(Guid, "Room Marks", "1.0.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "lorrato.roommarks";

    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<Key> MarkKey = null!;
    internal static ConfigEntry<Key> ClearKey = null!;
    internal static ConfigEntry<float> CursorStep = null!;
    internal static ConfigEntry<bool> ShowHint = null!;
    internal static ConfigEntry<bool> Sounds = null!;

    private void Awake()
    {
        Log = Logger;
        MarkKey = Config.Bind("Keys", "MarkKey", Key.M, "Steps the hovered room's mark; with Shift, steps back. None leaves it unbound.");
        ClearKey = Config.Bind("Keys", "ClearKey", Key.Backspace, "Clears the hovered room's mark. None leaves it unbound.");
        CursorStep = Config.Bind("Cursor", "CursorStep", 1f, "Metres the cursor moves per mouse wheel step.");
        ShowHint = Config.Bind("Display", "ShowHint", true, "Shows the HUD while the map is open.");
        Sounds = Config.Bind("Display", "Sounds", true, "Plays the ticks and the mark sounds, and flickers the LED for other players' marks.");

        MarkNet.Hook();

        // The overlay lives on its own object, so it outlasts the scenes that the levels load.
        var host = new GameObject("Room Marks");
        DontDestroyOnLoad(host);
        host.AddComponent<MarkOverlay>();
        Log.LogInfo("Room Marks loaded");
    }
}
