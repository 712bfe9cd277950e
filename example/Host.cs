/*
 * Runs one player's copy of the game from text commands. Start seats the named players in a Photon
 * room, routes everything this player raises to the send callback tagged with its actor, sets the
 * screen and language, and adds the plug-in. Command then changes the scene or the input and
 * returns text: room lines are kept and turned into modules and room volumes, generate builds the
 * kept rooms plus the map, player and level generator, frame runs one frame, and show reports
 * labels, overlay parts, sounds and LED flickers. Deliver feeds other players' events into this
 * client.
 */
using System.Globalization;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Lorrato.RoomMarks;

/// <summary>
/// One player's game, inside that player's load context: the loader's start, the level built in
/// the game stand-in, and the frames. A frame is a tenth of a second.
/// </summary>
internal static class Host
{
    /// <summary>
    /// Every room command's words, in order; leave does not clear them, so a later generate
    /// rebuilds the same rooms.
    /// </summary>
    private static readonly List<string[]> Rooms = new();
    /// <summary>
    /// Top-level objects of the current level; leave destroys them, and their children such as room
    /// volumes go with them.
    /// </summary>
    private static readonly List<GameObject> Level = new();
    /// <summary>
    /// Labels drawn in exactly this colour are left out of show; Color equality is exact, so a
    /// slightly different alpha is still listed.
    /// </summary>
    private static readonly Color Shadow = new(0f, 0f, 0f, 0.85f);

    public static void Start(string[] names, int actor, Action<int, byte, object?, int[]?> send)
    {
        // With no names, which is how Program starts a lone player with actor 0, no room or local
        // player is set and nothing is relayed.
        if (names.Length > 0)
        {
            var room = new Room();
            // Actor numbers start at 1: names a and b give a as actor 1 and b as actor 2, so actor
            // must lie between 1 and names.Length.
            for (var i = 0; i < names.Length; i++) room.Players[i + 1] = new Player(i + 1, names[i]);
            PhotonNetwork.CurrentRoom = room;
            PhotonNetwork.LocalPlayer = room.Players[actor];
            // The host queues the event with this actor as sender and the option's target actors,
            // and later hands it to the other players' Deliver.
            PhotonNetwork.Relay = (code, content, options) => send(actor, code, content, options.TargetActors);
        }
        (Screen.width, Screen.height) = (1920, 1080);
        // Only a Japanese UI culture gives Japanese; every other culture gives English.
        Application.systemLanguage = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? SystemLanguage.Japanese : SystemLanguage.English;
        // A keyboard of this context's own; press sets keys on it and Frames.Run releases them
        // after the next frame.
        Keyboard.current = new Keyboard();
        // Made before the plug-in, because show reads MenuManager.instance without a null check.
        new GameObject("Menu Manager").AddComponent<MenuManager>();
        // The loader's part: an object takes the plug-in, whose Awake starts the rest.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public static void Deliver(byte code, object? content, int sender)
        => PhotonNetwork.NetworkingClient.Deliver(new EventData { Code = code, CustomData = content, Sender = sender });

    public static string Command(string line)
    {
        // Split on single spaces; Program rejoins its words with one space, so no empty words
        // reach this switch.
        var words = line.Split(' ');
        // Parsed with the current culture, which Program sets to invariant, so decimals use a dot.
        float Number(int index) => float.Parse(words[index]);
        switch (words[0])
        {
            case "room":
                Rooms.Add(words);
                // A room added after generate is built at once; before it, the room is only kept
                // for generate.
                if (LevelGenerator.Instance != null) Build(words);
                break;
            case "generate":
                Generate();
                break;
            case "leave":
                foreach (var thing in Level) Object.Destroy(thing);
                Level.Clear();
                SemiFunc.Lobby = true;
                break;
            case "look":
                // Needs generate first, or the null instance throws and Program prints the error.
                // For example, look 3 4 90 stands the player at (3, 0, 4) turned 90 degrees about
                // y.
                var player = PlayerController.instance!.transform;
                player.position = new Vector3(Number(1), 0f, Number(2));
                player.eulerAngles = new Vector3(0f, Number(3), 0f);
                break;
            case "map":
                Map.Instance!.Active = !Map.Instance.Active;
                break;
            case "scroll":
                SemiFunc.ScrollY = Number(1);
                break;
            case "press":
                // The key name is parsed ignoring case, so press m gives Key.M.
                var key = Keyboard.current![Enum.Parse<Key>(words[1], true)];
                // Pressed and just pressed for the next frame only; shift is held only when the
                // third word is shift, and otherwise released.
                key.isPressed = key.wasPressedThisFrame = true;
                Keyboard.current.leftShiftKey.isPressed = words.Length > 2 && words[2] == "shift";
                break;
            case "grab":
                var grabber = PlayerAvatar.instance!.physGrabber;
                grabber.grabbed = !grabber.grabbed;
                break;
            case "locale":
                // Reuses this context's manager or makes one; the native name is one word, since
                // words split on spaces.
                var manager = LocalizationManager.instance ?? new GameObject("Localization Manager").AddComponent<LocalizationManager>();
                manager.ActiveLocale = new LocaleAsset { name = words[1], NativeName = words[2] };
                break;
            case "frame":
                Frames.Run(0.1f);
                // A wheel event lasts one frame.
                SemiFunc.ScrollY = 0f;
                break;
            case "show":
                return Show();
            default:
                // Ends in a newline so the output stays one line per message.
                return $"unknown command: {line}\n";
        }
        return "";
    }

    private static void Generate()
    {
        // Cleared before anything is built, so the level's behaviours start outside the lobby.
        SemiFunc.Lobby = false;
        // Built in command order, so the first room of a name places its module.
        foreach (var room in Rooms) Build(room);
        var map = Spawn("Map").AddComponent<Map>();
        map.OverLayerParent = new GameObject("Map Over Layer").transform;
        // Passing false keeps the local position, so the overlay parent sits at the map's origin.
        map.OverLayerParent.SetParent(map.transform, false);
        var player = Spawn("Player");
        player.AddComponent<PlayerController>();
        player.AddComponent<PlayerAvatar>();
        player.AddComponent<MapToolController>();
        // Generated is set after AddComponent has run Awake, so Awake still sees it false.
        Spawn("Level Generator").AddComponent<LevelGenerator>().Generated = true;
    }

    /// <summary>room NAME X Z W D [truck|extraction]: a room volume two metres high at (X, 0, Z), in the module that a repeated NAME shares.</summary>
    private static void Build(string[] words)
    {
        var at = new Vector3(float.Parse(words[2]), 0f, float.Parse(words[3]));
        // Leave empties Level, so after it a name gets a new module.
        var module = Level.Find(thing => thing.name == "Level - " + words[1])?.GetComponent<Module>();
        if (module == null)
        {
            module = Spawn("Level - " + words[1]).AddComponent<Module>();
            // Only the first room of a name places the module; later rooms keep their own world
            // position inside it.
            module.transform.position = at;
        }
        var volume = new GameObject("Room Volume") { layer = LayerMask.NameToLayer("RoomVolume") };
        volume.transform.SetParent(module.transform, false);
        volume.transform.position = at;
        var box = volume.AddComponent<BoxCollider>();
        // Centre 1 and height 2 span y 0 to 2. For example, room hall 0 0 10 6 gives bounds from
        // (-5, 0, -3) to (5, 2, 3).
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(float.Parse(words[4]), 2f, float.Parse(words[5]));
        var room = volume.AddComponent<RoomVolume>();
        room.Module = module;
        // The sixth word makes the room a truck or an extraction room; any other word or none
        // makes it neither.
        room.Truck = words.Length > 6 && words[6] == "truck";
        room.Extraction = words.Length > 6 && words[6] == "extraction";
    }

    private static GameObject Spawn(string name)
    {
        var thing = new GameObject(name);
        // Only spawned objects are tracked; room volumes hang under their module and are destroyed
        // with it.
        Level.Add(thing);
        return thing;
    }

    private static string Rgba(Color c) => $"{c.r:0.00},{c.g:0.00},{c.b:0.00},{c.a:0.00}";

    /// <summary>The last frame's HUD labels without their shadows, the overlay's parts, and the sounds and flickers since the last show.</summary>
    private static string Show()
    {
        var text = new StringBuilder($"== {PhotonNetwork.LocalPlayer?.NickName ?? "player"}\n");
        // Frames.Run clears the labels each frame, so only the last frame's are listed.
        foreach (var (label, color) in Frames.Labels.Where(l => l.Color != Shadow)) text.AppendLine("hud: " + label);
        // With no overlay or no root the empty collection gives no part lines; inactive children
        // are skipped.
        foreach (var part in MarkOverlay.Instance?.Root?.GetComponentsInChildren<SpriteRenderer>() ?? [])
        {
            var (at, scale) = (part.transform.position, part.transform.lossyScale);
            // Tiled renderers report their own size; others report their world scale on x and y.
            var size = part.drawMode == SpriteDrawMode.Tiled ? part.size : new Vector2(scale.x, scale.y);
            text.AppendLine($"part: {part.name} | {part.sprite!.name} | {Rgba(part.color)} | at {at.x:0.00},{at.y:0.00},{at.z:0.00} | size {size.x:0.00}x{size.y:0.00} | turned {part.transform.eulerAngles.y:0}");
        }
        foreach (var (type, pitch, volume) in MenuManager.instance!.Played) text.AppendLine($"sound: {type} pitch {pitch} volume {volume}");
        // Cleared so each show lists only what played since the last one.
        MenuManager.instance.Played.Clear();
        // The map tool exists only after generate.
        if (MapToolController.instance != null)
        {
            foreach (var (color, time) in MapToolController.instance.Flickers) text.AppendLine($"led: {Rgba(color)} for {time} s");
            MapToolController.instance.Flickers.Clear();
        }
        return text.ToString();
    }
}
