// QuestPDF 的替身（stand-in）：文件、頁面與各種排版元件，只有轉換器呼叫到的成員。
using System.Text.RegularExpressions;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public class Document {
    readonly PageDescriptor page = new();

    public static Document Create(Action<Document> handler) {
        var document = new Document();
        handler(document);
        return document;
    }

    /// <summary>
    /// Every call hands over the same single descriptor, so a second Page call writes into the
    /// first page setup, unlike QuestPDF, where each Page call on the document container adds its
    /// own page set.
    /// </summary>
    public void Page(Action<PageDescriptor> handler) => handler(page);

    /// <summary>
    /// Lays the content out on one tall strip, cuts it into pages between lines, then draws each
    /// page with its footer. The file is opened only after the layout succeeded.
    /// </summary>
    public void GeneratePdf(string filePath) {
        float margin = page.MarginSize, width = page.PageSize.Width - 2 * margin;
        var body = new LayoutContext(page.Style);
        float total = page.ContentSlot.Layout(body, 0, 0, width, 0);
        float footerHeight = page.FooterSlot.Layout(new LayoutContext(page.Style), 0, 0, width, 0);
        float pageHeight = page.PageSize.Height - 2 * margin - footerHeight;

        var breaks = new List<float> { 0 };
        for (float start = 0, end; (end = start + pageHeight) < total; breaks.Add(start = end)) {
            // 分頁線若切過一行文字或一列表格，就移到那一行的上緣
            for (bool moved = true; moved;) {
                moved = false;
                foreach (var (top, bottom) in body.Lines) {
                    if (top > start && top < end && bottom > end) {
                        end = top;
                        moved = true;
                    }
                }
            }
        }
        breaks.Add(total);

        using var stream = File.Create(filePath);
        using var pdf = SKDocument.CreatePdf(stream);
        for (int i = 0; i + 1 < breaks.Count; i++) {
            var canvas = pdf.BeginPage(page.PageSize.Width, page.PageSize.Height);
            body.Draw(canvas, margin, margin, breaks[i], breaks[i + 1]);
            var footer = new LayoutContext(page.Style, i + 1, breaks.Count - 1);
            page.FooterSlot.Layout(footer, 0, 0, width, 0);
            footer.Draw(canvas, margin, page.PageSize.Height - margin - footerHeight, 0, footerHeight);
            pdf.EndPage();
        }
        pdf.Close();
    }
}

public class PageDescriptor {
    internal readonly Container ContentSlot = new(), FooterSlot = new();
    internal PageSize PageSize = PageSizes.A4;
    internal float MarginSize;
    internal TextStyle Style = TextStyle.Default;

    public void Size(PageSize size) => PageSize = size;

    // Unit 只有公分
    public void Margin(float value, Unit unit) => MarginSize = value * 72 / 2.54f;

    public void DefaultTextStyle(TextStyle style) => Style = style;
    public Container Content() => ContentSlot;
    public Container Footer() => FooterSlot;
}

/// <summary>
/// Stacks its items top to bottom with the spacing between them.
/// </summary>
public class ColumnDescriptor : Element {
    readonly List<Container> items = new();
    float spacing;

    public void Spacing(float value) => spacing = value;

    public Container Item() {
        var item = new Container();
        items.Add(item);
        return item;
    }

    internal override float Layout(LayoutContext context, float x, float y, float width, float minHeight) {
        float top = y;
        foreach (var item in items) {
            y += item.Layout(context, x, y, width, 0) + spacing;
        }
        return Math.Max(minHeight, items.Count == 0 ? 0 : y - top - spacing);
    }
}

/// <summary>
/// Splits its width among the items by their weights; as tall as its tallest item.
/// </summary>
public class RowDescriptor : Element {
    readonly List<(float Weight, Container Item)> items = new();

    public Container RelativeItem(float weight) {
        var item = new Container();
        items.Add((weight, item));
        return item;
    }

    internal override float Layout(LayoutContext context, float x, float y, float width, float minHeight) {
        float total = items.Sum(i => i.Weight), height = minHeight;
        foreach (var (weight, item) in items) {
            float itemWidth = width * weight / total;
            height = Math.Max(height, item.Layout(context, x, y, itemWidth, minHeight));
            x += itemWidth;
        }
        return height;
    }
}

public class TableColumnsDefinitionDescriptor {
    internal int Count;

    public void RelativeColumn() => Count++;
}

/// <summary>
/// A table cell; it may span several columns.
/// </summary>
public class TableCellContainer : Container {
    internal int Span = 1;

    public TableCellContainer ColumnSpan(uint value) {
        Span = (int)value;
        return this;
    }
}

/// <summary>
/// Equal-width columns, cells filled left to right, row by row; a cell that spans columns takes
/// that many slots. Each row is as tall as its tallest cell, and never cut by a page.
/// </summary>
public class TableDescriptor : Element {
    readonly TableColumnsDefinitionDescriptor columns = new();
    readonly List<TableCellContainer> cells = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(columns);

    public TableCellContainer Cell() {
        var cell = new TableCellContainer();
        cells.Add(cell);
        return cell;
    }

    internal override float Layout(LayoutContext context, float x, float y, float width, float minHeight) {
        int count = columns.Count;
        float cellWidth = width / count, top = y;
        for (int i = 0; i < cells.Count;) {
            // 一列排到放不下下一格為止，並記下每格從第幾欄開始
            var row = new List<(TableCellContainer Cell, int Column)>();
            for (int used = 0; i < cells.Count && (used == 0 || used + cells[i].Span <= count); used += cells[i++].Span) {
                row.Add((cells[i], used));
            }
            // 先在草稿上量出最高的格子，再以這個高度排入每一格
            float height = row.Max(c => c.Cell.Layout(new LayoutContext(context.Style, context.PageNumber, context.TotalPages), 0, 0, cellWidth * c.Cell.Span, 0));
            foreach (var (cell, column) in row) {
                cell.Layout(context, x + column * cellWidth, y, cellWidth * cell.Span, height);
            }
            context.Lines.Add((y, y + height));
            y += height;
        }
        return Math.Max(minHeight, y - top);
    }
}

public class LineDescriptor : Element {
    readonly float thickness;
    string color = Colors.Black;

    internal LineDescriptor(float thickness) => this.thickness = thickness;

    public LineDescriptor LineColor(string value) {
        color = value;
        return this;
    }

    internal override float Layout(LayoutContext context, float x, float y, float width, float minHeight) {
        context.Rect(color, x, y, width, thickness);
        context.Lines.Add((y, y + thickness));
        return Math.Max(minHeight, thickness);
    }
}

public class TextSpanDescriptor {
    internal Func<LayoutContext, string> Text = _ => "";
    internal TextStyle Style = TextStyle.Default;

    TextSpanDescriptor Set(Func<TextStyle, TextStyle> change) {
        Style = change(Style);
        return this;
    }

    public TextSpanDescriptor FontSize(float size) => Set(s => s.FontSize(size));
    public TextSpanDescriptor FontFamily(string family) => Set(s => s.FontFamily(family));
    public TextSpanDescriptor FontColor(string color) => Set(s => s.With(x => x.Color = color));
    public TextSpanDescriptor Bold() => Set(s => s.Bold());
    public TextSpanDescriptor Italic() => Set(s => s.With(x => x.IsItalic = true));
    public TextSpanDescriptor Underline() => Set(s => s.With(x => x.IsUnderline = true));
    public TextSpanDescriptor Strikethrough() => Set(s => s.With(x => x.IsStrikethrough = true));
}

/// <summary>
/// Wraps its spans to the width it is given, at spaces and between Chinese characters; "\n" starts
/// a new line.
/// </summary>
public class TextDescriptor : Element {
    // 換行處：換行符號、一串空白、單一個中日韓字元，或一個不含這些的字
    static readonly Regex Tokens = new(@"\n| +|[\u2E80-\u9FFF\uAC00-\uD7AF\uF900-\uFAFF\uFF00-\uFFEF]|[^ \n\u2E80-\u9FFF\uAC00-\uD7AF\uF900-\uFAFF\uFF00-\uFFEF]+");
    static readonly Regex Characters = new(@"[\uD800-\uDBFF][\uDC00-\uDFFF]|.");

    readonly List<TextSpanDescriptor> spans = new();
    readonly float align;
    TextStyle defaultStyle = TextStyle.Default;

    internal TextDescriptor(float align) => this.align = align;

    TextSpanDescriptor Add(Func<LayoutContext, string> text) {
        var span = new TextSpanDescriptor { Text = text };
        spans.Add(span);
        return span;
    }

    public TextSpanDescriptor Span(string text) => Add(_ => text);
    public TextSpanDescriptor CurrentPageNumber() => Add(c => c.PageNumber.ToString());
    public TextSpanDescriptor TotalPages() => Add(c => c.TotalPages.ToString());
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => defaultStyle = handler(TextStyle.Default);

    class Piece {
        internal SKPaint Paint = null!;
        internal string Text = "";
        internal float Width;
        internal TextStyle Style = null!;
        internal bool IsSpace;
    }

    internal override float Layout(LayoutContext context, float x, float y, float width, float minHeight) {
        var line = new List<Piece>();
        var lines = new List<List<Piece>> { line };
        float used = 0;
        var style = context.Style;

        // 空行沿用目前字型的高度
        void EndLine() {
            if (line.Count == 0) {
                line.Add(new Piece { Paint = Fonts.Runs(style, "").First().Paint, Style = style, IsSpace = true });
            }
            lines.Add(line = new List<Piece>());
            used = 0;
        }

        void Add(string token) {
            if (token == "\n") {
                EndLine();
                return;
            }
            // 空白留在原來那一行的行尾，換行只發生在字之前
            bool space = token[0] == ' ';
            var pieces = Fonts.Runs(style, token)
                .Select(r => new Piece { Paint = r.Paint, Text = r.Text, Width = r.Paint.MeasureText(r.Text), Style = style, IsSpace = space })
                .ToList();
            float tokenWidth = pieces.Sum(p => p.Width);
            if (!space && line.Count > 0 && used + tokenWidth > width) EndLine();
            if (!space && tokenWidth > width && token.Length > 1) {
                // 一個字比整行還寬，就逐字換行
                foreach (Match character in Characters.Matches(token)) Add(character.Value);
                return;
            }
            line.AddRange(pieces);
            used += tokenWidth;
        }

        foreach (var span in spans) {
            style = context.Style.Over(defaultStyle).Over(span.Style);
            foreach (Match token in Tokens.Matches(span.Text(context).Replace("\t", "    "))) Add(token.Value);
        }
        if (line.Count == 0) {
            EndLine();
            lines.Remove(line);
        }

        float top = y;
        foreach (var pieces in lines) {
            float ascent = pieces.Max(p => -p.Paint.FontMetrics.Ascent), descent = pieces.Max(p => p.Paint.FontMetrics.Descent);
            float lineWidth = pieces.Sum(p => p.Width) - Enumerable.Reverse(pieces).TakeWhile(p => p.IsSpace).Sum(p => p.Width);
            float left = x + (width - lineWidth) * align;
            foreach (var piece in pieces) {
                string color = piece.Style.Color ?? Colors.Black;
                context.Commands.Add(new DrawCommand { X = left, Y = y, Height = ascent, Color = color, TextPaint = piece.Paint, Text = piece.Text });
                if (piece.Style.IsUnderline) {
                    context.Rect(color, left, y + ascent + piece.Paint.TextSize * 0.1f, piece.Width, piece.Paint.TextSize * 0.06f);
                }
                if (piece.Style.IsStrikethrough) {
                    context.Rect(color, left, y + ascent - piece.Paint.TextSize * 0.3f, piece.Width, piece.Paint.TextSize * 0.06f);
                }
                left += piece.Width;
            }
            context.Lines.Add((y, y + ascent + descent));
            y += ascent + descent;
        }
        return Math.Max(minHeight, y - top);
    }
}
