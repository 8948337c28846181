// QuestPDF 的替身（stand-in）：字型管理、字型選擇，以及交給 SkiaSharp 的繪製指令。
using System.Collections.Concurrent;
using System.Text;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

public static class FontManager {
    internal static readonly List<SKTypeface> Registered = new();

    public static void RegisterFontFromFile(string path) =>
        Registered.Add(SKTypeface.FromFile(path) ?? throw new ArgumentException($"無法讀取字型檔：{path}", nameof(path)));

    public static void RegisterFontsFromDirectory(string path) {
        // 資料夾裡讀不了的檔案略過
        foreach (var file in Directory.GetFiles(path, "*.*", SearchOption.AllDirectories)) {
            if (new[] { ".ttf", ".otf", ".ttc" }.Contains(Path.GetExtension(file).ToLowerInvariant()) && SKTypeface.FromFile(file) is { } face) {
                Registered.Add(face);
            }
        }
    }
}

internal static class Fonts {
    static readonly ConcurrentDictionary<string, SKTypeface?> Faces = new();
    static readonly ConcurrentDictionary<string, SKPaint> Paints = new();

    /// <summary>
    /// A family is looked up among the registered fonts, then, with UseSystemFonts, among the
    /// system's, and falls back to the system's default face.
    /// </summary>
    static SKTypeface Face(string? family, SKFontStyle style) =>
        Faces.GetOrAdd($"{family}|{style.Weight}|{style.Slant}", _ =>
            FontManager.Registered
                .Where(t => string.Equals(t.FamilyName, family, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => Math.Abs(t.FontWeight - style.Weight) + (t.FontSlant == style.Slant ? 0 : 1000))
                .FirstOrDefault()
            ?? (Settings.UseSystemFonts && family != null ? SKFontManager.Default.MatchFamily(family, style) : null)
            ?? SKTypeface.FromFamilyName(null, style))!;

    /// <summary>
    /// Splits text into runs of one face each. A character the chosen face lacks is drawn with a
    /// system face that has it.
    /// </summary>
    internal static IEnumerable<(SKPaint Paint, string Text)> Runs(TextStyle style, string text) {
        var fontStyle = new SKFontStyle(
            style.IsBold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            style.IsItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        var face = Face(style.Family, fontStyle);
        var run = new StringBuilder();
        SKTypeface? runFace = null;
        for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1) {
            int character = char.ConvertToUtf32(text, i);
            var charFace = face.ContainsGlyph(character)
                ? face
                : Faces.GetOrAdd($"{face.FamilyName}|{fontStyle.Weight}|{fontStyle.Slant}|{character}",
                    _ => SKFontManager.Default.MatchCharacter(face.FamilyName, fontStyle, null, character)) ?? face;
            if (charFace != runFace && run.Length > 0) {
                yield return (Paint(runFace!, style), run.ToString());
                run.Clear();
            }
            runFace = charFace;
            run.Append(char.ConvertFromUtf32(character));
        }
        yield return (Paint(runFace ?? face, style), run.ToString());
    }

    // 字型本身沒有粗體或斜體時，由 Skia 加粗或傾斜
    static SKPaint Paint(SKTypeface face, TextStyle style) =>
        Paints.GetOrAdd($"{face.FamilyName}|{face.FontWeight}|{face.FontSlant}|{style.Size}|{style.IsBold}|{style.IsItalic}", _ =>
            new SKPaint {
                Typeface = face,
                TextSize = style.Size ?? 12,
                FakeBoldText = style.IsBold && face.FontWeight < 600,
                TextSkewX = style.IsItalic && face.FontSlant == SKFontStyleSlant.Upright ? -0.2f : 0,
                IsAntialias = true,
            });
}

/// <summary>
/// A rectangle, or with a text paint a piece of text whose baseline lies Height below Y.
/// </summary>
internal class DrawCommand {
    internal float X, Y, Width, Height;
    internal string Color = "";
    internal SKPaint? TextPaint;
    internal string? Text;
}

/// <summary>
/// Collects what a layout draws, on one tall strip, and the lines that a page must not cut.
/// </summary>
internal class LayoutContext {
    internal readonly List<DrawCommand> Commands = new();
    // 不可從中間切開的區段（文字行、表格列、線）
    internal readonly List<(float Top, float Bottom)> Lines = new();
    internal readonly TextStyle Style;
    internal readonly int PageNumber, TotalPages;

    internal LayoutContext(TextStyle style, int pageNumber = 0, int totalPages = 0) {
        Style = style;
        PageNumber = pageNumber;
        TotalPages = totalPages;
    }

    internal DrawCommand Rect(string color, float x, float y, float width, float height) {
        var command = new DrawCommand { X = x, Y = y, Width = width, Height = height, Color = color };
        Commands.Add(command);
        return command;
    }

    /// <summary>
    /// Draws the part of the strip from start to end at (left, top) of the page. A text line is
    /// drawn on the page where its top lies, so nothing is drawn twice.
    /// </summary>
    internal void Draw(SKCanvas canvas, float left, float top, float start, float end) {
        canvas.Save();
        canvas.ClipRect(new SKRect(0, top, 10000, top + end - start));
        canvas.Translate(left, top - start);
        foreach (var command in Commands) {
            bool onPage = command.TextPaint == null
                ? command.Y < end && command.Y + command.Height > start
                : command.Y >= start && command.Y < end && command.Text != "";
            if (!onPage) continue;
            using var paint = command.TextPaint?.Clone() ?? new SKPaint { IsAntialias = true };
            paint.Color = SKColor.Parse(command.Color);
            if (command.TextPaint == null) {
                canvas.DrawRect(command.X, command.Y, command.Width, command.Height, paint);
            }
            else {
                canvas.DrawText(command.Text, command.X, command.Y + command.Height, paint);
            }
        }
        canvas.Restore();
    }
}
