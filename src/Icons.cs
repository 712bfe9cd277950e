/*
 * Paints every sprite the mod uses in code and caches each one on first request, in a static field
 * or in a per-mark array indexed by the Mark value. Make samples a paint function over centred
 * coordinates from -1 to 1 into a 64 px clamped texture. MakeTile samples over 0 to 1 into a 32 px
 * repeating texture. Pixel shapes each mark's icon from distance tests with an outline band.
 * PatternPixel produces white or faint-white tiles, and PatternColor supplies the colour they are
 * tinted with. Tint is shared by the icons and the HUD.
 */
using System;
using UnityEngine;

namespace Lorrato.RoomMarks;

/// <summary>
/// The marks' icons and patterns, drawn in code rather than shipped as images. Every icon is a
/// 64 px sprite with a dark outline.
/// </summary>
internal static class Icons
{
    /// <summary>
    /// Also used as pixels per unit in Make, so each icon is one world unit wide.
    /// </summary>
    private const int Size = 64;
    private static Sprite[] _marks;
    private static Sprite _ring;
    private static Sprite _square;
    private static Sprite _dash;
    private static Sprite[] _patterns;

    internal const float PatternTile = 0.16f;

    /// <summary>A tiling dash: white over the lower 55% of the tile.</summary>
    internal static Sprite Dash => _dash ??= MakeTile("Dash", (x, y) => y < 0.55f ? Color.white : Clear);

    /// <summary>The colour of each mark.</summary>
    internal static Color Tint(Mark mark) => mark switch
    {
        Mark.Checked => new Color(0.25f, 0.85f, 0.35f),
        Mark.Valuables => new Color(1.00f, 0.82f, 0.20f),
        Mark.Danger => new Color(0.95f, 0.25f, 0.20f),
        Mark.Later => new Color(0.30f, 0.60f, 1.00f),
        _ => Color.white,
    };

    internal static Sprite For(Mark mark)
    {
        // Both arrays hold Marks.Count slots indexed by (int)mark, so a mark value of Marks.Count
        // or more is out of range.
        _marks ??= new Sprite[Marks.Count];
        return _marks[(int)mark] ??= Make(mark.ToString(), (x, y) => Pixel(mark, x, y));
    }

    /// <summary>The cursor's ring, white with a black edge.</summary>
    internal static Sprite Ring => _ring ??= Make("Cursor", (x, y) =>
    {
        // White within 0.12 of radius 0.80 gives a ring from r = 0.68 to 0.92. Black covers
        // 0.60–0.68 and 0.92–1.00, and everything else is clear.
        float r = Length(x, y);
        float ring = Mathf.Abs(r - 0.80f);
        if (ring < 0.12f) return Color.white;
        if (ring < 0.20f) return Color.black;
        return Clear;
    });

    /// <summary>A flat white square.</summary>
    internal static Sprite Square => _square ??= Make("Fill", (x, y) => Color.white);

    /// <summary>
    /// The mark as a tiling pattern: diagonal stripes for danger, dots for valuables,
    /// horizontal bands for come-back-later, and solid for checked.
    /// </summary>
    internal static Sprite Pattern(Mark mark)
    {
        _patterns ??= new Sprite[Marks.Count];
        return _patterns[(int)mark] ??= MakeTile(mark + " pattern", (x, y) => PatternPixel(mark, x, y));
    }

    /// <summary>The colour a pattern is drawn in: the mark's tint at 55%, or half-opaque black for checked.</summary>
    internal static Color PatternColor(Mark mark)
    {
        Color tint = Tint(mark);
        // A checked tile is solid white, so it is tinted half-opaque black rather than green.
        return mark == Mark.Checked ? new Color(0f, 0f, 0f, 0.5f) : new Color(tint.r, tint.g, tint.b, 0.55f);
    }

    /// <summary>A 32 px tiling sprite.</summary>
    private static Sprite MakeTile(string name, Func<float, float, Color> paint)
    {
        // Repeat wrapping lets the tile join seamlessly to its neighbours. Samples are taken at
        // pixel centres, from 0.5/32 to 31.5/32.
        var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
        {
            name = "Room Marks " + name,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Repeat,
        };
        var pixels = new Color[32 * 32];
        for (int row = 0; row < 32; row++)
            for (int column = 0; column < 32; column++)
                pixels[row * 32 + column] = paint((column + 0.5f) / 32, (row + 0.5f) / 32);
        texture.SetPixels(pixels);
        // No mipmaps are built. The CPU copy is dropped, so the texture cannot be read or
        // repainted afterwards.
        texture.Apply(false, true);
        // At 200 pixels per unit, a 32 px tile spans 0.16 units, matching PatternTile. The
        // FullRect mesh is what tiled sprite drawing needs.
        var sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 200f, 0, SpriteMeshType.FullRect);
        sprite.name = texture.name;
        return sprite;
    }

    /// <summary>White where the pattern shows, faint white elsewhere.</summary>
    private static Color PatternPixel(Mark mark, float x, float y)
    {
        switch (mark)
        {
            case Mark.Checked:
            {
                return Color.white;
            }
            case Mark.Danger:
            {
                // The stripes repeat every 0.5 along x + y, and Repeat(1 + y, 0.5) equals
                // Repeat(y, 0.5), so the tile edges line up. 0.18 / 0.5 = 36% of each period is
                // white.
                return Mathf.Repeat(x + y, 0.5f) < 0.18f ? Color.white : new Color(1f, 1f, 1f, 0.25f);
            }
            case Mark.Valuables:
            {
                // Four dots per tile, each centred at (0.25, 0.25) within its half-tile, with a
                // radius of about 0.11.
                float dx = Mathf.Repeat(x, 0.5f) - 0.25f, dy = Mathf.Repeat(y, 0.5f) - 0.25f;
                return dx * dx + dy * dy < 0.012f ? Color.white : new Color(1f, 1f, 1f, 0.25f);
            }
            case Mark.Later:
            {
                // Two bands per tile, each 0.12 of every 0.5 period.
                return Mathf.Repeat(y, 0.5f) < 0.12f ? Color.white : new Color(1f, 1f, 1f, 0.25f);
            }
            default:
                return Clear;
        }
    }

    /// <summary>
    /// The coordinates run from -1 to 1, and y points up because SetPixels fills rows from the
    /// bottom.
    /// </summary>
    private static Color Pixel(Mark mark, float x, float y)
    {
        Color tint = Tint(mark);
        Color ink = Color.white;
        Color outline = new(0, 0, 0, 0.9f);

        float r = Length(x, y);
        switch (mark)
        {
            case Mark.Checked:
            {
                // Beyond r = 0.95 the pixel is clear, and from 0.82 to 0.95 it is the dark outline
                // ring.
                if (r > 0.95f) return Clear;
                if (r > 0.82f) return outline;
                // The tick is two strokes 0.13 wide. One runs down from (-0.45, 0) to (-0.12,
                // -0.35), and the other rises to (0.50, 0.38).
                bool check = Segment(x, y, -0.45f, 0.00f, -0.12f, -0.35f) < 0.13f
                          || Segment(x, y, -0.12f, -0.35f, 0.50f, 0.38f) < 0.13f;
                return check ? ink : tint;
            }
            case Mark.Valuables:
            {
                // The sum of |x| and |y| is constant along a diamond, so the same
                // rings-by-threshold approach as the circles applies.
                float diamond = Mathf.Abs(x) + Mathf.Abs(y);
                if (diamond > 0.95f) return Clear;
                if (diamond > 0.80f) return outline;
                bool glint = diamond < 0.32f && y > -0.05f;
                return glint ? new Color(1f, 0.97f, 0.75f) : tint;
            }
            case Mark.Danger:
            {
                // The larger of a floor term and a slanted-side term. At x = 0 the side term, 0.5y
                // - 0.45, reaches zero at y = 0.9, which makes the apex. The base is at y = -0.75.
                float tri = Mathf.Max(-y - 0.75f, (Mathf.Abs(x) * 1.73f + y) * 0.5f - 0.45f);
                if (tri > 0.06f) return Clear;
                if (tri > -0.08f) return outline;
                // A bar from y = -0.25 to 0.38 and a dot from -0.55 to -0.38, both 0.18 wide.
                bool body = Mathf.Abs(x) < 0.09f
                          && (y > -0.25f && y < 0.38f || y > -0.55f && y < -0.38f);
                return body ? ink : tint;
            }
            case Mark.Later:
            {
                if (r > 0.95f) return Clear;
                if (r > 0.82f) return outline;
                // Clock hands: one reaches from the centre up to y = 0.5, and the other reaches
                // right to x = 0.38.
                bool hand = Segment(x, y, 0f, 0f, 0f, 0.5f) < 0.09f
                         || Segment(x, y, 0f, 0f, 0.38f, 0f) < 0.09f;
                return hand ? ink : tint;
            }
            default:
                return Clear;
        }
    }

    private static float Length(float x, float y) => Mathf.Sqrt(x * x + y * y);

    private static float Segment(float px, float py, float ax, float ay, float bx, float by)
    {
        float dx = bx - ax, dy = by - ay;
        // Projects the point onto the segment and clamps t to 0–1, so points past either end
        // measure to that endpoint.
        float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
        return Length(px - ax - dx * t, py - ay - dy * t);
    }

    /// <summary>
    /// A 64 px sprite, painted over coordinates running from -1 to 1 across the texture.
    /// </summary>
    private static Sprite Make(string name, Func<float, float, Color> paint)
    {
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
        {
            name = "Room Marks " + name,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };
        var pixels = new Color[Size * Size];
        for (int row = 0; row < Size; row++)
            for (int column = 0; column < Size; column++)
                pixels[row * Size + column] = paint((column + 0.5f) / Size * 2f - 1f, (row + 0.5f) / Size * 2f - 1f);
        texture.SetPixels(pixels);
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), Size);
        sprite.name = texture.name;
        return sprite;
    }

    private static readonly Color Clear = new(0, 0, 0, 0);
}
