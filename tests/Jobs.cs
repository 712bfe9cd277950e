/*
 * Drives the plug-in with text scripts passed to Program.Run and checks each show's output: hud
 * lines, drawn parts with colour, position and size, sounds and the LED. Every test starts from
 * Level, or from its own rooms, and appends commands; lines prefixed "2: " act as the second
 * player. The output is split at each "== " marker, so shows[n] holds what the n-th show printed.
 */
using Xunit;

// The plug-in's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorrato.RoomMarks.Tests;

/// <summary>One test a job, through the example's commands, read as a user reads them.</summary>
public class Jobs
{
    // Hall holds the Closet; the player stands at the origin facing +z, the cursor 6 m ahead in Hall.
    private const string Level = "room Hall 0 6 10 10\nroom Closet 2 6 2 2\nroom Truck 0 -8 4 4 truck\ngenerate\nframe\nmap\nframe\n";

    /// <summary>Each show's output, in order.</summary>
    private static string[] Shows(string script)
    {
        var output = new StringWriter();
        Program.Run(new StringReader(script), output);
        // RemoveEmptyEntries drops the empty piece in front of a marker that opens the output.
        return output.ToString().Split("== ", StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Counts matching lines, not matches, so two hits on one line count once.
    /// </summary>
    private static int Count(string show, string text) => show.Split('\n').Count(line => line.Contains(text));

    /// <summary>
    /// Repeat("press M\nframe\n", 4) presses M four times with a frame after each press.
    /// </summary>
    private static string Repeat(string lines, int times) => string.Concat(Enumerable.Repeat(lines, times));

    [Fact]
    public void Load_binds_the_settings_from_the_loader_config_file()
    {
        // The stub loader reads BepInEx/config/<guid>.cfg relative to the working directory, so
        // the file is written under a fresh temp folder.
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        // The reader skips the "#" line, and K is parsed by enum name.
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "lorrato.roommarks.cfg"), "[Keys]\n# Rebound\nMarkKey = K\n");
        var was = Environment.CurrentDirectory;
        Environment.CurrentDirectory = folder;
        try
        {
            var show = Shows(Level + "press K\nframe\nshow\n")[0];
            Assert.Contains("<b>[K]</b> next", show);
            Assert.Contains("hud: Hall   <color=#40D959>Checked</color>", show);
        }
        finally
        {
            // Restored in finally so later tests find no config file and keep the default keys.
            Environment.CurrentDirectory = was;
        }
    }

    [Fact]
    public void Wheel_moves_the_cursor_by_steps_within_its_limits_but_not_while_grabbing()
    {
        // With CursorStep at 1 m, one step up takes the cursor from 6 m to 7 m; then eight steps
        // down, then a scroll while grabbing.
        var shows = Shows(Level + "scroll 1\nframe\nshow\n" + Repeat("scroll -1\nframe\n", 8) + "show\ngrab\nscroll 1\nframe\nshow\n");
        Assert.Contains("cursor 7 m", shows[0]);
        Assert.Contains("part: Cursor | Room Marks Cursor | 1.00,1.00,1.00,1.00 | at 0.00,0.18,0.70", shows[0]);
        Assert.Contains("part: Cursor line | Room Marks Dash", shows[0]);
        Assert.Equal(1, Count(shows[0], "sound: Tick"));
        // Seven steps down to 0 m; the eighth finds the limit and plays nothing. At 0 the line hides.
        Assert.Contains("cursor 0 m", shows[1]);
        Assert.Equal(7, Count(shows[1], "sound: Tick"));
        Assert.DoesNotContain("Cursor line", shows[1]);
        Assert.Contains("cursor 0 m", shows[2]);
        Assert.DoesNotContain("sound:", shows[2]);
    }

    [Fact]
    public void Hover_takes_the_smallest_room_never_the_truck_and_finds_new_rooms_on_the_rescan()
    {
        // The Attic is added after generate; the twenty frames give the rescan time to find it.
        var shows = Shows(Level + "look 2 0 0\nframe\nshow\nlook 0 -14 0\nframe\nshow\n"
            + "room Attic 0 -20 4 4\nlook 0 -26 0\nframe\nshow\nframe 20\nshow\n");
        Assert.Contains("hud: Closet\n", shows[0]);
        Assert.Contains("part: Hover fill | Room Marks Fill | 1.00,1.00,1.00,", shows[0]);
        // Hall's 10 m maps to size 1.00, which is 0.1 per metre: the Closet at x 2, z 6 sits at
        // 0.20 and 0.60 and is 0.20 across.
        Assert.Contains("at 0.20,0.14,0.60 | size 0.20x0.20", shows[0]);
        Assert.Contains("No room under the cursor", shows[1]);
        Assert.DoesNotContain("Hover fill", shows[1]);
        Assert.Contains("No room under the cursor", shows[2]);
        Assert.Contains("hud: Attic\n", shows[3]);
    }

    [Fact]
    public void Mark_key_steps_forward_and_back_with_wrapping_and_clear_key_clears()
    {
        // Four presses reach the last mark, a fifth wraps to no mark, Shift steps back to the last
        // mark, and Backspace is pressed twice.
        var shows = Shows(Level + Repeat("press M\nframe\n", 4) + "show\npress M\nframe\nshow\npress M shift\nframe\nshow\n"
            + "press Backspace\nframe\nshow\npress Backspace\nframe\nshow\n");
        Assert.Contains("<b>Come back later</b>", shows[0]);
        Assert.Equal(4, Count(shows[0], "sound: Action"));
        // Past the last mark comes None again, and back from None the last mark.
        Assert.Contains("hud: Hall\n", shows[1]);
        Assert.Contains("sound: Deny", shows[1]);
        Assert.Contains("<b>Come back later</b>", shows[2]);
        Assert.Contains("sound: Action", shows[2]);
        Assert.Contains("hud: Hall\n", shows[3]);
        Assert.Contains("sound: Deny", shows[3]);
        // Clearing a room with no mark changes nothing, so nothing plays.
        Assert.DoesNotContain("sound:", shows[4]);
    }

    [Fact]
    public void Marked_rooms_get_their_pattern_over_their_area_and_their_icon_turned_with_the_heading()
    {
        // Hall gets two presses and the Closet one; the final look turns the heading to 90.
        var show = Shows(Level + "press M\nframe\npress M\nframe\nlook 2 0 0\nframe\npress M\nframe\nlook 2 0 90\nframe\nshow\n")[0];
        Assert.Contains("part: Mark fill | Room Marks Valuables pattern | 1.00,0.82,0.20,0.55 | at 0.00,0.12,0.60 | size 1.00x1.00", show);
        Assert.Contains("part: Mark icon | Room Marks Valuables | 1.00,1.00,1.00,1.00 | at 0.00,0.16,0.60 | size 0.45x0.45 | turned 90", show);
        Assert.Contains("part: Mark fill | Room Marks Checked pattern | 0.00,0.00,0.00,0.50 | at 0.20,0.12,0.60 | size 0.20x0.20", show);
        Assert.Contains("part: Mark icon | Room Marks Checked | 1.00,1.00,1.00,1.00 | at 0.20,0.16,0.60 | size 0.40x0.40 | turned 90", show);
        // A room of two volumes is filled over both, and both count toward its span.
        show = Shows("room Hall 0 6 10 10\nroom Hall 0 14 4 6\ngenerate\nframe\nmap\nframe\npress M\nframe\nshow\n")[0];
        // The second Hall volume, 4 by 6 m at z 14, gives size 0.40x0.60 at 1.40.
        Assert.Contains("part: Mark fill | Room Marks Checked pattern | 0.00,0.00,0.00,0.50 | at 0.00,0.12,0.60 | size 1.00x1.00", show);
        Assert.Contains("part: Mark fill | Room Marks Checked pattern | 0.00,0.00,0.00,0.50 | at 0.00,0.12,1.40 | size 0.40x0.60", show);
        // The icon is 0.50 here against 0.45 for the single volume, since both volumes count
        // toward the span.
        Assert.Contains("part: Mark icon | Room Marks Checked | 1.00,1.00,1.00,1.00 | at 0.00,0.16,0.60 | size 0.50x0.50", show);
    }

    [Fact]
    public void Hud_shows_room_mark_keys_and_tally_in_English_or_Japanese_while_the_map_is_open()
    {
        // Looking at z -40 leaves every room; the locale then changes; the second map command
        // closes the map.
        var shows = Shows(Level + "look 2 0 0\nframe\npress M\nframe\nshow\nlook 0 -40 0\nlocale Japanese 日本語\nframe\nshow\nmap\nframe\nshow\n");
        Assert.Contains("hud: Closet   <color=#40D959>Checked</color>\n", shows[0]);
        Assert.Contains("hud: <b>Checked</b>", shows[0]);
        Assert.Contains("<b>[M]</b> next   <b>[Shift+M]</b> back   <b>[Backspace]</b> clear   <b>[Wheel]</b> cursor 6 m", shows[0]);
        // The Level has three rooms but the tally is out of 2, so the truck is not counted.
        Assert.Contains("Checked 1/2", shows[0]);
        Assert.Contains("hud: <color=#9aa>部屋の外</color>", shows[1]);
        Assert.Contains("<b>[M]</b> 次へ", shows[1]);
        Assert.Contains("チェック済み 1/2", shows[1]);
        Assert.DoesNotContain("hud:", shows[2]);
    }

    [Fact]
    public void Marks_are_shared_with_their_author_and_synced_to_a_player_who_comes_back()
    {
        // Ann marks Hall, Bob leaves and generates the same level again, then Ann clears the mark.
        var shows = Shows("players Ann Bob\n" + Level + "press M\nframe 2\n2: show\n2: leave\nframe\n2: show\n"
            + "2: generate\nframe 2\n2: map\n2: frame\n2: show\npress Backspace\nframe 2\n2: show\n");
        // Bob's map is closed: the mark is drawn and the LED flickers in its colour, with no tick.
        Assert.Contains("part: Mark fill | Room Marks Checked pattern", shows[0]);
        // 0.25, 0.85, 0.35 is #40D959, the Checked colour of the hud text.
        Assert.Contains("led: 0.25,0.85,0.35,1.00", shows[0]);
        Assert.DoesNotContain("sound:", shows[0]);
        Assert.DoesNotContain("part:", shows[1]);
        // Back in the same level, Bob has asked Ann for its marks.
        Assert.Contains("Bob\nhud: Hall   <color=#40D959>Checked</color>  <color=#", shows[2]);
        Assert.Contains(">by Ann</color>", shows[2]);
        Assert.Contains("part: Mark icon | Room Marks Checked", shows[2]);
        // Ann clears it while Bob's map is open: a tick.
        Assert.DoesNotContain("Mark fill", shows[3]);
        // A clear ticks at pitch 0.8.
        Assert.Contains("sound: Tick pitch 0.8", shows[3]);
    }

    [Fact]
    public void Leaving_drops_the_overlay_and_the_marks_and_a_new_map_starts_afresh()
    {
        // After leave and a new generate the tally restarts at 0/2 and Hall shows no mark.
        var shows = Shows(Level + "press M\nframe\nleave\nframe\nshow\ngenerate\nframe\nmap\nframe\nshow\n");
        Assert.DoesNotContain("part:", shows[0]);
        Assert.DoesNotContain("hud:", shows[0]);
        Assert.Contains("hud: Hall\n", shows[1]);
        Assert.Contains("Checked 0/2", shows[1]);
        Assert.DoesNotContain("Mark fill", shows[1]);
    }
}
