/*
 * Reads host commands line by line and hands each to some players, each in its own load context. A
 * players line replaces the set; an N: prefix sends a command to player N alone; room, generate,
 * leave and frame go to everyone; anything else goes to player 1. After every command, or every
 * frame of frame N, the queued network events are passed on, and events raised while delivering
 * are queued and passed on in the same loop. A failing command prints its message and reading goes
 * on.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.Loader;

namespace Lorrato.RoomMarks;

/// <summary>
/// Does the host's part: reads commands, runs each player's game in its own load context (the
/// plug-in's and the stand-ins' state is static) and relays network events between the players.
/// </summary>
internal static class Program
{
    private static void Main() => Run(Console.In, Console.Out);

    internal static void Run(TextReader input, TextWriter output)
    {
        // Set on this thread before any peer runs, so every context parses and prints numbers with
        // a dot.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var players = new List<Peer>();
        var events = new Queue<(int Sender, byte Code, object? Content, int[]? Targets)>();
        void Send(int sender, byte code, object? content, int[]? targets) => events.Enqueue((sender, code, content, targets));

        while (input.ReadLine() is { } line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "players")
            {
                // Player i gets actor i + 1 and sees all the names; the previous peers drop out of
                // the list.
                players = words[1..].Select((_, i) => new Peer(words[1..], i + 1, Send)).ToList();
                continue;
            }
            // The first command with no players line makes one nameless peer with actor 0.
            if (players.Count == 0) players.Add(new Peer([], 0, Send));

            var to = players;
            if (words[0].EndsWith(':'))
            {
                // A prefix of 2: picks the second player; a number out of range throws and is
                // reported as an error.
                to = [players[int.Parse(words[0][..^1]) - 1]];
                words = words[1..];
            }
            else if (words[0] is not ("room" or "generate" or "leave" or "frame"))
            {
                to = [players[0]];
            }

            try
            {
                // frame 5 repeats the frame command five times, delivering events between frames;
                // the extra word is ignored by Host.
                var frames = words[0] == "frame" ? (words.Length > 1 ? int.Parse(words[1]) : 1) : 1;
                for (var frame = 0; frame < frames; frame++)
                {
                    foreach (var player in to) output.Write(player.Command(string.Join(' ', words)));
                    // The service's part: Others, or the target actors alone.
                    while (events.TryDequeue(out var e))
                        foreach (var player in players.Where(p => p.Actor != e.Sender && (e.Targets == null || e.Targets.Contains(p.Actor))))
                            player.Deliver(e.Code, e.Content, e.Sender);
                }
            }
            catch (Exception exception)
            {
                output.WriteLine($"error: {exception.Message}");
            }
        }
    }

    /// <summary>One player: its own copy of the plug-in and the stand-ins, driven through Host.</summary>
    private sealed class Peer : AssemblyLoadContext
    {
        internal readonly int Actor;
        internal readonly Func<string, string> Command;
        internal readonly Action<byte, object?, int> Deliver;

        internal Peer(string[] names, int actor, Action<int, byte, object?, int[]?> send)
        {
            Actor = actor;
            // Loading through this context calls Load, so the host's assembly and the plug-in load
            // afresh, with their own statics.
            var host = LoadFromAssemblyName(typeof(Program).Assembly.GetName()).GetType(typeof(Host).FullName!)!;
            host.GetMethod(nameof(Host.Start))!.Invoke(null, [names, actor, send]);
            Command = host.GetMethod(nameof(Host.Command))!.CreateDelegate<Func<string, string>>();
            Deliver = host.GetMethod(nameof(Host.Deliver))!.CreateDelegate<Action<byte, object?, int>>();
        }

        /// <summary>
        /// Only these three come from the app folder per peer; any other name returns null and
        /// falls back to the default context, where it is shared.
        /// </summary>
        protected override Assembly? Load(AssemblyName name)
            => name.Name is "Example" or "RoomMarks" or "Stubs" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }
}
