/*
 * Defines headline text styling as JSON-serializable records: the font, size, fill, stroke,
 * outline and an optional shadow. A style can be captured from a layer or a clip, written back to
 * either, and loaded from disk with range checks or saved atomically. TextShadow carries its own
 * validation and can be rescaled so offsets and blur stay in range.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SlideStudio;

public sealed record TextShadow
{
    public string Color { get; init; } = "#000000";
    public int Opacity { get; init; } = 70;
    public int X { get; init; } = 5;
    public int Y { get; init; } = 5;
    public int Blur { get; init; } = 5;

    /// <summary>
    /// The ranges checked here are the same ones Scale clamps to.
    /// </summary>
    internal bool Valid => HeadlineStyle.IsColor(Color)
        && Opacity is >= 0 and <= 100 && X is >= -256 and <= 256
        && Y is >= -256 and <= 256 && Blur is >= 0 and <= 100;

    /// <summary>
    /// Values are rounded with Math.Round's default banker's rounding. With a factor of 0.5, an X
    /// of 5 becomes 2.
    /// </summary>
    internal TextShadow Scale(float factor) => this with
    {
        X = Math.Clamp((int)Math.Round(X * factor), -256, 256),
        Y = Math.Clamp((int)Math.Round(Y * factor), -256, 256),
        Blur = Math.Clamp((int)Math.Round(Blur * factor), 0, 100)
    };
}

sealed partial record HeadlineStyle
{
    public string Font { get; init; } = "Segoe UI";
    public float Size { get; init; } = 64f;
    public bool Bold { get; init; } = true;
    public string Fill { get; init; } = "#FFFFFF";
    public string Stroke { get; init; } = "#142235";
    public float Outline { get; init; } = 0f;
    public TextShadow? Shadow { get; init; }

    /// <summary>
    /// Style files live in a folder next to the template library's root.
    /// </summary>
    internal static readonly string Library = Path.Combine(Path.GetDirectoryName(TemplateLibrary.Root)!,
        "Headline Styles");

    /// <summary>
    /// Accepts only the form #RRGGBB, with hex digits in either case.
    /// </summary>
    internal static bool IsColor(string? s) => s is { Length: 7 } && s[0] == '#'
        && s.Skip(1).All(Uri.IsHexDigit);

    /// <summary>
    /// The layer colours pass through ColorOf and Hex, so the style stores them in the same #RRGGBB
    /// form that Read validates.
    /// </summary>
    internal static HeadlineStyle From(Layer l) => new()
    {
        Font = l.Font, Size = l.Size, Bold = l.Bold,
        Fill = Painter.Hex(Painter.ColorOf(l.Fill)), Stroke = Painter.Hex(Painter.ColorOf(l.Stroke)),
        Outline = l.Outline, Shadow = l.Shadow
    };

    internal static HeadlineStyle From(Clip c, int height) => new()
    {
        Font = c.TitleFont,
        Size = c.TitleSize > 0 ? c.TitleSize : Math.Max(1, (int)Math.Round(height * .069)),
        Bold = c.TitleBold, Fill = c.TitleColor, Outline = c.TitleOutline,
        Stroke = c.TitleStroke, Shadow = c.Shadow
    };

    internal void Apply(Layer l)
    {
        l.Font = Font; l.Size = Size; l.Bold = Bold; l.Fill = Fill;
        l.Stroke = Stroke; l.Outline = Outline; l.Shadow = Shadow;
    }

    internal void Apply(Clip c)
    {
        // Clips hold an integer size, so the float size is rounded and clamped to 1–2000.
        c.TitleFont = Font; c.TitleSize = Math.Clamp((int)Math.Round(Size), 1, 2000);
        c.TitleBold = Bold; c.TitleColor = Fill; c.TitleOutline = Outline;
        c.TitleStroke = Stroke; c.Shadow = Shadow;
    }

    internal static HeadlineStyle Read(string path)
    {
        var style = JsonSerializer.Deserialize<HeadlineStyle>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Empty style.");
        // Any field outside its allowed range rejects the whole file. A null shadow is allowed,
        // because the comparison with false does not match null.
        if (string.IsNullOrWhiteSpace(style.Font) || !float.IsFinite(style.Size)
            || style.Size is <= 0 or > 2000 || !float.IsFinite(style.Outline)
            || style.Outline is < 0 or > 1000 || !IsColor(style.Fill) || !IsColor(style.Stroke)
            || style.Shadow?.Valid == false) throw new InvalidDataException("Invalid headline style.");
        return style;
    }

    /// <summary>
    /// Serializes through a temporary path handed over by ProjectFile.Atomic.
    /// </summary>
    internal void Save(string path) => ProjectFile.Atomic(
        path, tmp => File.WriteAllText(tmp, JsonSerializer.Serialize(this)));
}
