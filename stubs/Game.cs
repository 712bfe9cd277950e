// Stand-in for the game's own classes, which can't be had here: the members the plug-in calls, with
// state that the host sets. The sound and the LED keep what they were asked to play, for the host.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each type with a static instance field fills it from Awake, so the field stays null until the
/// host adds that component, and the instance added last replaces any earlier one; SemiFunc's
/// queries only return the static fields the host sets.
/// </summary>
public sealed class Map : MonoBehaviour
{
    public static Map? Instance;
    public Transform OverLayerParent = null!;
    public float Scale = 0.1f;
    public bool Active;

    private void Awake() => Instance = this;

    /// <summary>The level has one floor, so every map layer sits at the map's origin.</summary>
    public Vector3 GetLayerPosition(int layer) => Vector3.zero;
}

public sealed class MapLayer : MonoBehaviour
{
    public int layer;
}

public sealed class Module : MonoBehaviour { }

public sealed class RoomVolume : MonoBehaviour
{
    public Module? Module;
    public bool Truck;
    public bool Extraction;
}

public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator? Instance;
    public bool Generated;

    private void Awake() => Instance = this;
}

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController? instance;

    private void Awake() => instance = this;
}

public sealed class PhysGrabber
{
    public bool grabbed;
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar? instance;
    public PhysGrabber physGrabber = new();

    private void Awake() => instance = this;
}

public static class SemiFunc
{
    public static bool Menu, Shop, Arena, Lobby, TextInput;
    public static float ScrollY;

    public static bool MenuLevel() => Menu;
    public static bool RunIsShop() => Shop;
    public static bool RunIsArena() => Arena;
    public static bool RunIsLobby() => Lobby;
    public static bool NoTextInputsActive() => !TextInput;
    public static float InputScrollY() => ScrollY;
}

public sealed class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Tick, Deny }

    public static MenuManager? instance;
    public readonly List<(MenuClickEffectType Type, float Pitch, float Volume)> Played = new();

    private void Awake() => instance = this;

    public void MenuEffectClick(MenuClickEffectType type, object? page, float pitch, float volume, bool soundOnly, bool forceSound)
        => Played.Add((type, pitch, volume));
}

public sealed class MapToolController : MonoBehaviour
{
    public static MapToolController? instance;
    public readonly List<(Color Color, float Time)> Flickers = new();

    private void Awake() => instance = this;

    public void LedFlicker(Color color, float time) => Flickers.Add((color, time));
}

public sealed class LocaleAsset : Object
{
    public string NativeName = "";
}

public sealed class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager? instance;
    public LocaleAsset? ActiveLocale;

    private void Awake() => instance = this;
}
