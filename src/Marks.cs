using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lorrato.RoomMarks;

/// <summary>A room's mark, in the order that Step cycles through.</summary>
internal enum Mark : byte
{
    None,
    Checked,
    Valuables,
    Danger,
    Later,
}

internal readonly struct Entry
{
    internal readonly Mark Mark;
    internal readonly int Author;

    internal Entry(Mark mark, int author)
    {
        Mark = mark;
        Author = author;
    }
}

/// <summary>
/// Marks per generated level, each room keyed by where its module sits.
/// </summary>
internal static class Marks
{
    /// <summary>
    /// The number of Mark values that Step cycles through, taken as 0..Count-1.
    /// </summary>
    internal const int Count = 5;

    /// <summary>
    /// Token 0 means no level. After Enter only the current level remains, although Apply can still
    /// add others.
    /// </summary>
    private static readonly Dictionary<int, Dictionary<Vector3Int, Entry>> Levels = new();

    /// <summary>Bumped on every change, so the map knows when to redraw.</summary>
    internal static int Version { get; private set; }

    internal static event Action<Vector3Int, Entry, bool>? Changed;

    internal static int Current { get; private set; }

    /// <summary>The module's position on a half-metre grid.</summary>
    internal static Vector3Int Key(Module module)
    {
        var position = module.transform.position;
        // Half-metre grid: x = 3.26 becomes 6.52, which rounds to 7. Small float drift maps to the
        // same key.
        return new Vector3Int(Mathf.RoundToInt(position.x * 2f), Mathf.RoundToInt(position.y * 2f), Mathf.RoundToInt(position.z * 2f));
    }

    /// <summary>
    /// A hash of the sorted room keys, so the same generated level gives the same
    /// token; never zero.
    /// </summary>
    internal static int LevelToken(IEnumerable<Module> modules)
    {
        unchecked
        {
            var hash = (int)2166136261;
            // Sorting makes the token independent of the order in which modules are found. This is
            // FNV-1a over each key component.
            foreach (var key in modules.Where(m => m != null).Select(Key).OrderBy(k => k.x).ThenBy(k => k.y).ThenBy(k => k.z))
            {
                hash = (hash ^ key.x) * 16777619;
                hash = (hash ^ key.y) * 16777619;
                hash = (hash ^ key.z) * 16777619;
            }
            // 0 is reserved for no level.
            return hash == 0 ? 1 : hash;
        }
    }

    /// <summary>
    /// Switches to a level, dropping the marks of every other one.
    /// </summary>
    internal static void Enter(int token)
    {
        if (token == Current)
        {
            return;
        }

        Current = token;
        // The keys are copied, since removing entries while enumerating the dictionary would
        // throw.
        foreach (var key in Levels.Keys.Where(k => k != token).ToList())
        {
            Levels.Remove(key);
        }
        Version++;
    }

    internal static void Leave()
    {
        if (Current == 0)
        {
            return;
        }
        // Leaving discards the level's marks. Coming back recomputes the same token and re-syncs.
        Levels.Remove(Current);
        Current = 0;
        Version++;
    }

    private static Dictionary<Vector3Int, Entry> Level(int token)
    {
        if (!Levels.TryGetValue(token, out var level))
        {
            Levels[token] = level = new Dictionary<Vector3Int, Entry>();
        }
        return level;
    }

    internal static Entry GetEntry(Vector3Int key)
        => Current != 0 && Levels.TryGetValue(Current, out var level) && level.TryGetValue(key, out var entry)
            ? entry : default;

    internal static Mark Get(Vector3Int key) => GetEntry(key).Mark;

    internal static IEnumerable<KeyValuePair<Vector3Int, Entry>> All
        => Current != 0 && Levels.TryGetValue(Current, out var level)
            ? level : Enumerable.Empty<KeyValuePair<Vector3Int, Entry>>();

    /// <summary>Applies a change from this player or a peer.</summary>
    internal static bool Apply(int token, Vector3Int key, Mark mark, int author, bool remote)
    {
        if (token == 0)
        {
            return false;
        }

        var level = Level(token);
        // No change when the same mark and author are already stored, or when clearing a room with
        // no mark. A false return skips the send and the redraw.
        if (level.TryGetValue(key, out var current)
                ? current.Mark == mark && current.Author == author
                : mark == Mark.None)
        {
            return false;
        }

        if (mark == Mark.None)
        {
            level.Remove(key);
        }
        else
        {
            level[key] = new Entry(mark, author);
        }

        // Changes for a level other than the current one are stored silently, with no redraw or
        // event.
        if (token == Current)
        {
            Version++;
            // A failing handler is logged so that it cannot interrupt the caller after the store
            // has changed.
            try { Changed?.Invoke(key, new Entry(mark, author), remote); }
            catch (Exception exception) { Plugin.Log.LogError(exception); }
        }
        return true;
    }

    /// <summary>Set and let everyone else know.</summary>
    internal static void Set(Vector3Int key, Mark mark)
    {
        if (Current == 0)
        {
            return;
        }

        // Only real changes are sent, so re-applying an echoed mark sends nothing.
        if (Apply(Current, key, mark, MarkNet.LocalActor, false))
        {
            MarkNet.SendSet(Current, key, mark);
        }
    }

    /// <summary>
    /// Returns a copy, so the caller can enumerate it while marks keep changing.
    /// </summary>
    internal static IEnumerable<KeyValuePair<Vector3Int, Entry>> Snapshot(int token)
        => Levels.TryGetValue(token, out var level)
            ? level.ToList()
            : new List<KeyValuePair<Vector3Int, Entry>>();
}
