/*
 * Draws room marks and a hover outline on the in-game map, plus a cursor that shows only while the
 * map is open. Update runs Tick each frame: off-level it tears everything down and leaves the
 * current Marks level. On a level it rebuilds the overlay root under the map's over-layer, rescans
 * room volumes every two seconds and enters the level's mark set once. It redraws mark sprites
 * only when Marks.Version moves and the hover outline only when the hovered room changes.
 * Marks.Changed drives the sounds and LED flickers for local and remote edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Lorrato.RoomMarks;

/// <summary>
/// Room marks and the hovered room's outline, drawn in a layer above the vanilla map,
/// and the cursor that is only shown while the map is open.
/// </summary>
internal sealed class MarkOverlay : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so whichever overlay woke last is the one exposed.
    /// </summary>
    internal static MarkOverlay? Instance { get; private set; }

    /// <summary>
    /// Metres ahead of the player along the flat heading; scrolling keeps it within 0 to 60, and
    /// Reset puts it back to 6.
    /// </summary>
    internal float CursorDistance { get; set; } = 6f;
    /// <summary>
    /// Null whenever the map is closed, because Tick only looks it up while the map is open.
    /// </summary>
    internal Room? Hovered { get; private set; }
    internal bool MapOpen { get; private set; }

    internal Mark HoveredMark => Hovered == null ? Mark.None : Marks.Get(Hovered.Key);
    internal int RoomCount => _rooms.Count;
    internal Transform? Root => _root;

    private readonly Dictionary<Module, Room> _rooms = new();
    /// <summary>
    /// Lets DrawMarks map a Marks entry back to its room; two modules rounding to one grid key
    /// leave only the later room here.
    /// </summary>
    private readonly Dictionary<Vector3Int, Room> _byKey = new();
    private readonly List<SpriteRenderer> _icons = new();
    private readonly List<GameObject> _markParts = new();
    private readonly List<SpriteRenderer> _hoverParts = new();
    /// <summary>
    /// Volumes already read, so the two-second rescans add only new volumes' areas.
    /// </summary>
    private readonly HashSet<RoomVolume> _scanned = new();
    /// <summary>
    /// A value of -1 forces the next Tick to redraw.
    /// </summary>
    private int _drawnVersion = -1;
    /// <summary>
    /// Overlaps beyond these 16 slots are dropped by OverlapBoxNonAlloc, so RoomAt only weighs the
    /// first 16.
    /// </summary>
    private readonly Collider[] _hits = new Collider[16];

    private Transform? _root;
    private SpriteRenderer? _cursor;
    private SpriteRenderer? _line;
    private Map? _map;
    private Room? _drawnHover;
    /// <summary>
    /// Zero makes the first Tick on a level scan at once.
    /// </summary>
    private float _nextScan;
    private bool _entered;

    internal IEnumerable<Room> Rooms => _rooms.Values;

    private void Awake()
    {
        Instance = this;
        Marks.Changed += OnChanged;
    }

    private void OnDestroy() => Marks.Changed -= OnChanged;

    private void Update()
    {
        try
        {
            Tick();
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError(exception);
            // A failing Tick would throw every frame, so the component turns itself off after
            // logging once.
            enabled = false;
        }
    }

    /// <summary>The LED flickers played for marks that arrived from other players.</summary>
    internal int Flickers { get; private set; }

    private void Tick()
    {
        var map = Map.Instance;
        // True only in a generated run level that is not the menu, shop, arena or lobby.
        var level = map != null
            && PlayerController.instance != null
            && !SemiFunc.MenuLevel()
            && !SemiFunc.RunIsShop() && !SemiFunc.RunIsArena() && !SemiFunc.RunIsLobby()
            && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;

        if (!level)
        {
            // Marks.Leave returns at once when no level is current, so calling it every frame
            // off-level is cheap. A map destroyed with its level compares equal to null, and so
            // does the root under it, so they are checked as plain references.
            if (_map is not null || _root is not null) Reset();
            Marks.Leave();
            return;
        }

        // Reset clears _map, so the new map is stored only after it.
        if (map != _map)
        {
            Reset();
            _map = map;
        }

        // Rebuilt lazily after Reset; the cursor and line sort above icons (3), hover (2) and
        // fills (1).
        if (_root == null)
        {
            _root = new GameObject("Room Marks").transform;
            _root.SetParent(map!.OverLayerParent, false);
            _root.gameObject.layer = map.OverLayerParent.gameObject.layer;
            _cursor = Sprite("Cursor", Icons.Ring, Color.white, 0.2f);
            _line = Sprite("Cursor line", Icons.Dash, new Color(1f, 1f, 1f, 0.6f), 1f);
            // Tiled mode makes the size set in Tick lengthen the dash pattern instead of
            // stretching it.
            _line.drawMode = SpriteDrawMode.Tiled;
            _line.sortingOrder = 4;
            _cursor.sortingOrder = 5;
        }

        // Rescanning uses unscaled time, so it keeps running while the game is paused.
        if (Time.unscaledTime >= _nextScan)
        {
            Scan();
            _nextScan = Time.unscaledTime + 2f;
        }

        // Runs after the first Scan on each level; Enter drops other levels' marks, and the same
        // token is sent to peers so they can match the level.
        if (!_entered)
        {
            _entered = true;
            var token = Marks.LevelToken(FindObjectsByType<Module>(FindObjectsSortMode.None));
            Marks.Enter(token);
            MarkNet.RequestSync(token);
        }

        MapOpen = map.Active;
        Hovered = MapOpen ? RoomAt(CursorWorld()) : null;

        if (MapOpen)
        {
            HandleInput();
        }

        // Checked every frame, but the rebuild only happens when Marks.Version has moved since the
        // last draw or when a scan has reset _drawnVersion.
        if (_drawnVersion != Marks.Version)
        {
            DrawMarks();
        }

        // Compared by reference, so hovering the same room keeps its outline parts.
        if (!ReferenceEquals(_drawnHover, Hovered))
        {
            DrawHover();
        }

        // Icons lie flat in the map's plane and turn with the player's heading.
        var heading = PlayerController.instance!.transform.eulerAngles.y;
        var upright = Quaternion.Euler(90f, heading, 0f);
        foreach (var icon in _icons)
        {
            if (icon != null) icon.transform.rotation = upright;
        }

        // Sin in -1..1 maps to 0..1, giving an alpha between 0.12 and 0.22, one cycle about every
        // 1.05 seconds.
        var pulse = 0.12f + 0.1f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f));
        foreach (var part in _hoverParts)
        {
            if (part != null) part.color = new Color(1f, 1f, 1f, pulse);
        }

        if (_cursor != null && _line != null)
        {
            _cursor.gameObject.SetActive(MapOpen);
            // Cursor reach in overlay units, less a gap at the player's end; with a scale of 0.1
            // and the default 6 it is 0.48, and the line hides at 0.05 or less.
            var reach = CursorDistance * map.Scale - 0.12f;
            _line.gameObject.SetActive(MapOpen && reach > 0.05f);

            if (MapOpen)
            {
                var world = CursorWorld();
                const float cursorHeight = 0.18f;
                Place(_cursor.transform, world, cursorHeight, upright);
                _cursor.color = Hovered != null ? Color.white : new Color(1f, 1f, 1f, 0.45f);

                if (reach > 0.05f)
                {
                    const float lineHeight = 0.17f;
                    var origin = PlayerController.instance.transform.position + Vector3.up;
                    var path = (world - origin).normalized;
                    // The origin and the cursor are both one metre up, so the path is level; the
                    // line's centre sits just short of halfway out.
                    Place(_line.transform, origin + path * (CursorDistance * 0.5f - 0.6f), lineHeight, upright);
                    _line.size = new Vector2(0.025f, reach);
                }
            }
        }
    }

    private void HandleInput()
    {
        // Skips all input while a text field takes typing.
        if (!SemiFunc.NoTextInputsActive())
        {
            return;
        }

        var grabber = PlayerAvatar.instance != null ? PlayerAvatar.instance.physGrabber : null;
        // Scrolling moves the cursor only when the physics grabber holds nothing.
        if (grabber == null || !grabber.grabbed)
        {
            var scroll = SemiFunc.InputScrollY();
            if (Mathf.Abs(scroll) > 0.01f)
            {
                // Each frame with scroll moves one step whatever the magnitude; from 6 with a step
                // of 1 it goes to 7, and at 60 the clamp keeps it, so no tick plays.
                var target = Mathf.Clamp(CursorDistance + Mathf.Sign(scroll) * Plugin.CursorStep.Value, 0f, 60f);
                if (target != CursorDistance && Plugin.Sounds.Value)
                {
                    // A tick for each step the cursor moves.
                    Click(MenuManager.MenuClickEffectType.Tick, 1.4f, 0.35f);
                }
                CursorDistance = target;
            }
        }

        var keyboard = Keyboard.current;
        if (keyboard == null || Hovered == null)
        {
            return;
        }

        // Shift with the mark key steps backwards; the clear key is read only when the mark key
        // was not pressed.
        if (Pressed(keyboard, Plugin.MarkKey.Value))
        {
            var back = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            Step(back ? -1 : 1);
        }
        else if (Pressed(keyboard, Plugin.ClearKey.Value))
        {
            ClearHovered();
        }
    }

    /// <summary>
    /// Key.None in the config turns a binding off.
    /// </summary>
    private static bool Pressed(Keyboard keyboard, Key key)
        => key != Key.None && keyboard[key].wasPressedThisFrame;

    internal void Step(int direction)
    {
        if (Hovered == null) return;
        // Adding Count keeps the sum non-negative: None (0) stepping back gives (0 - 1 + 5) % 5 =
        // 4, Later, and Later forward gives (4 + 1 + 5) % 5 = 0, None.
        var next = ((byte)Marks.Get(Hovered.Key) + direction + Marks.Count) % Marks.Count;
        Marks.Set(Hovered.Key, (Mark)next);
    }

    internal void CycleHovered() => Step(1);

    internal void ClearHovered()
    {
        if (Hovered != null) Marks.Set(Hovered.Key, Mark.None);
    }

    /// <summary>
    /// A mark reaches the map two ways — set locally, or arrived from another
    /// player: pick the tone and flicker the LED by which.
    /// </summary>
    private void OnChanged(Vector3Int key, Entry entry, bool remote)
    {
        // With sounds off, remote marks also skip the LED flicker and the Flickers count.
        if (!Plugin.Sounds.Value) return;

        if (!remote)
        {
            // Clearing a mark plays the deny click and setting one plays the action click.
            Click(entry.Mark == Mark.None ? MenuManager.MenuClickEffectType.Deny : MenuManager.MenuClickEffectType.Action,
                -1, 0.6f);
            return;
        }

        // The flicker plays whether or not the map is open; the click only while it is.
        if (entry.Mark != Mark.None && MapToolController.instance != null)
        {
            MapToolController.instance.LedFlicker(Icons.Tint(entry.Mark), 0.6f);
            Flickers++;
        }
        if (MapOpen)
        {
            Click(MenuManager.MenuClickEffectType.Tick, 0.8f, 0.5f);
        }
    }

    /// <summary>
    /// Any exception from the menu click is logged at debug level and swallowed.
    /// </summary>
    private static void Click(MenuManager.MenuClickEffectType type, float pitch, float volume)
    {
        try
        {
            if (MenuManager.instance != null)
            {
                MenuManager.instance.MenuEffectClick(type, null, pitch, volume, true, false);
            }
        }
        catch (Exception exception)
        {
            // Cosmetic only.
            Plugin.Log.LogDebug(exception);
        }
    }

    internal Vector3 CursorWorld()
    {
        var player = PlayerController.instance!.transform;
        // The heading is flattened, so pitching the view does not lift or shorten the cursor's
        // reach.
        var forward = Vector3.ProjectOnPlane(player.forward, Vector3.up).normalized;
        return player.position + Vector3.up + forward * CursorDistance;
    }

    /// <summary>The smallest room whose volume overlaps a small box around the point.</summary>
    private Room? RoomAt(Vector3 point)
    {
        // A 0.4 by 2.4 by 0.4 box on the RoomVolume layer; trigger colliders count.
        var count = Physics.OverlapBoxNonAlloc(point, new Vector3(0.2f, 1.2f, 0.2f), _hits,
            Quaternion.identity, LayerMask.GetMask("RoomVolume"), QueryTriggerInteraction.Collide);

        Room? best = null;
        for (var index = 0; index < count; index++)
        {
            var volume = _hits[index].GetComponentInParent<RoomVolume>();
            // Volumes of untracked rooms, such as the truck, extraction or ones not yet scanned,
            // are ignored.
            if (volume?.Module == null || !_rooms.TryGetValue(volume.Module, out var room))
            {
                continue;
            }

            // The smallest total area wins, so a room inside a larger one is picked over it.
            if (best == null || room.Span < best.Span)
            {
                best = room;
            }
        }
        return best;
    }

    private void Scan()
    {
        foreach (var volume in FindObjectsByType<RoomVolume>(FindObjectsSortMode.None))
        {
            // Truck and extraction volumes never become rooms.
            if (volume == null || volume.Module == null || volume.Truck || volume.Extraction)
            {
                continue;
            }

            if (!_rooms.TryGetValue(volume.Module, out var room))
            {
                room = new Room { Module = volume.Module, Key = Marks.Key(volume.Module), Name = RoomName(volume.Module) };
                _rooms[volume.Module] = room;
                _byKey[room.Key] = room;
            }

            // Each volume is read once; a module's other volumes still add their areas.
            if (!_scanned.Add(volume))
            {
                continue;
            }

            foreach (var box in volume.GetComponentsInChildren<BoxCollider>())
            {
                var scale = box.transform.lossyScale;
                var size = Vector3.Scale(box.size, scale);
                // The world centre and scaled footprint are stored with height zeroed and absolute
                // sizes, since a negative scale flips signs; only the box's yaw is kept.
                room.Areas.Add((box.transform.TransformPoint(box.center), new Vector3(Mathf.Abs(size.x), 0f, Mathf.Abs(size.z)), box.transform.eulerAngles.y));
            }

            foreach (var mesh in volume.GetComponentsInChildren<MeshCollider>())
            {
                var bounds = mesh.bounds;
                // Mesh colliders use their world-axis bounds with zero yaw, so a turned mesh draws
                // its enclosing rectangle.
                room.Areas.Add((bounds.center, new Vector3(bounds.size.x, 0f, bounds.size.z), 0f));
            }

            if (room.Areas.Count == 0)
            {
                continue;
            }

            // The biggest area's centre anchors the icon.
            var anchor = room.Areas.OrderByDescending(a => a.Size.x * a.Size.z).First();
            room.Center = anchor.Pos;
            room.Span = room.Areas.Sum(a => a.Size.x * a.Size.z);
            // New areas change outlines and icon sizes, so the marks are redrawn next.
            _drawnVersion = -1;
        }
    }

    /// <summary>The part of the module's name after its last " - ".</summary>
    internal static string RoomName(Module module)
    {
        // For a module named Level - Corridor(Clone) this gives Corridor.
        var name = module.name.Replace("(Clone)", "").Trim();
        var split = name.LastIndexOf(" - ", StringComparison.Ordinal);
        return split < 0 ? name : name[(split + 3)..].Trim();
    }

    private void DrawMarks()
    {
        // Every mark sprite is destroyed and rebuilt, so the cost grows with all marked areas.
        _drawnVersion = Marks.Version;
        foreach (var part in _markParts)
        {
            if (part != null) Destroy(part);
        }
        _markParts.Clear();
        _icons.Clear();

        foreach (var (key, entry) in Marks.All)
        {
            if (!_byKey.TryGetValue(key, out var room) || room.Areas.Count == 0)
            {
                continue;
            }

            foreach (var area in room.Areas)
            {
                // One tiled pattern per area, sized in overlay units so the pattern repeats rather
                // than stretches.
                var fill = Sprite("Mark fill", Icons.Pattern(entry.Mark), Icons.PatternColor(entry.Mark), 1f);
                Place(fill.transform, area.Pos, 0.12f, Quaternion.Euler(90f, area.Yaw, 0f));
                fill.drawMode = SpriteDrawMode.Tiled;
                fill.size = new Vector2(area.Size.x * _map.Scale, area.Size.z * _map.Scale);
                fill.sortingOrder = 1;
                _markParts.Add(fill.gameObject);
            }

            // With a Span of 100 and a scale of 0.1 this gives 10 × 0.1 × 0.45 = 0.45, kept within
            // 0.4 to 0.7.
            var size = Mathf.Clamp(Mathf.Sqrt(room.Span) * _map.Scale * 0.45f, 0.4f, 0.7f);
            var icon = Sprite("Mark icon", Icons.For(entry.Mark), Color.white, size);
            // The identity rotation lasts only until Tick turns each icon upright.
            Place(icon.transform, room.Center, 0.16f, Quaternion.identity);
            icon.sortingOrder = 3;
            _markParts.Add(icon.gameObject);
            _icons.Add(icon);
        }
    }

    private void DrawHover()
    {
        _drawnHover = Hovered;
        foreach (var part in _hoverParts)
        {
            if (part != null) Destroy(part.gameObject);
        }
        _hoverParts.Clear();

        if (Hovered == null)
        {
            return;
        }

        foreach (var area in Hovered.Areas)
        {
            var outline = Sprite("Hover fill", Icons.Square, new Color(1f, 1f, 1f, 0.18f), 1f);
            Place(outline.transform, area.Pos, 0.14f, Quaternion.Euler(90f, area.Yaw, 0f));
            // Unlike the tiled fills, this square sprite is stretched through localScale.
            outline.transform.localScale = new Vector3(area.Size.x * _map.Scale, area.Size.z * _map.Scale, 1f);
            outline.sortingOrder = 2;
            _hoverParts.Add(outline);
        }
    }

    /// <summary>World position into the overlay's space at a lift above the map.</summary>
    private void Place(Transform part, Vector3 world, float height, Quaternion rotation)
    {
        var parent = _map!.OverLayerParent;
        var layer = parent.GetComponent<MapLayer>();
        part.position = world * _map.Scale + parent.position
            + (layer != null ? _map.GetLayerPosition(layer.layer) : Vector3.zero);
        part.localPosition = new Vector3(part.localPosition.x, height, part.localPosition.z);
        part.rotation = rotation;
    }

    private SpriteRenderer Sprite(string name, Sprite sprite, Color color, float size)
    {
        // Parts take the root's layer, which matches the map's over-layer parent.
        var go = new GameObject(name) { layer = _root!.gameObject.layer };
        go.transform.SetParent(_root, false);
        go.transform.localScale = Vector3.one * size;
        var renderer = go.AddComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.color = color;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    private void Reset()
    {
        // Destroying the root removes every child part, so the lists are just cleared after it.
        if (_root != null) Destroy(_root.gameObject);
        _root = null;
        _cursor = null;
        _line = null;
        _map = null;
        _rooms.Clear();
        _byKey.Clear();
        _scanned.Clear();
        _icons.Clear();
        _markParts.Clear();
        _hoverParts.Clear();
        _drawnVersion = -1;
        _drawnHover = null;
        Hovered = null;
        MapOpen = false;
        _nextScan = 0f;
        _entered = false;
        CursorDistance = 6f;
    }

    /// <summary>
    /// Counts only scanned rooms, not entries whose rooms were never found.
    /// </summary>
    internal int CheckedRooms => _rooms.Values.Count(r => Marks.Get(r.Key) == Mark.Checked);

    private void OnGUI()
    {
        // Drawing only on Repaint keeps the hint from being drawn for each other GUI event.
        if (!MapOpen || !Plugin.ShowHint.Value || Event.current.type != EventType.Repaint)
        {
            return;
        }

        Hud.Draw(this);
    }

    internal sealed class Room
    {
        internal Module? Module;
        internal Vector3Int Key;
        internal Vector3 Center;
        /// <summary>
        /// The sum of all area footprints, used both to pick the innermost room and to size the
        /// icon.
        /// </summary>
        internal float Span;
        /// <summary>
        /// Each area is a world centre, a flat footprint with zero height, and a yaw in degrees.
        /// </summary>
        internal readonly List<(Vector3 Pos, Vector3 Size, float Yaw)> Areas = new();
        internal string Name = "";
    }
}
