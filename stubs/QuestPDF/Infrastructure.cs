// QuestPDF 的替身（stand-in）：樣式、容器與外框，只有轉換器呼叫到的成員。
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

public enum Unit { Centimetre }

/// <summary>
/// Unset values fall through to the style underneath: page default, then the text's default, then
/// the span's own calls.
/// </summary>
public class TextStyle {
    public static TextStyle Default { get; } = new();

    internal string? Family, Color;
    internal float? Size;
    internal bool IsBold, IsItalic, IsUnderline, IsStrikethrough;

    internal TextStyle With(Action<TextStyle> change) {
        var style = (TextStyle)MemberwiseClone();
        change(style);
        return style;
    }

    public TextStyle FontFamily(string family) => With(s => s.Family = family);
    public TextStyle FontSize(float size) => With(s => s.Size = size);
    public TextStyle Bold() => With(s => s.IsBold = true);

    // 上層（over）有設定的值蓋過本層
    internal TextStyle Over(TextStyle over) => With(s => {
        s.Family = over.Family ?? Family;
        s.Color = over.Color ?? Color;
        s.Size = over.Size ?? Size;
        s.IsBold |= over.IsBold;
        s.IsItalic |= over.IsItalic;
        s.IsUnderline |= over.IsUnderline;
        s.IsStrikethrough |= over.IsStrikethrough;
    });
}

public abstract class Element {
    /// <summary>
    /// Lays the element out at (x, y) in the given width, at least minHeight tall, adding what it
    /// draws to the context. Returns the height it takes.
    /// </summary>
    internal abstract float Layout(LayoutContext context, float x, float y, float width, float minHeight);
}

/// <summary>
/// A slot that holds one element. Each call wraps the slot's content, so the calls apply
/// outside-in: in Padding(8).Background(..).Border(1) the padding lies outside the border.
/// </summary>
public class Container {
    internal Element? Child;
    internal Box? Owner;
    // 文字水平對齊：0 靠左、0.5 置中、1 靠右
    internal float Align;

    internal float Layout(LayoutContext context, float x, float y, float width, float minHeight) =>
        Child?.Layout(context, x, y, width, minHeight) ?? minHeight;

    T Set<T>(T element) where T : Element {
        Child = element;
        return element;
    }

    Container Wrap(Box box) {
        Set(box).Inner.Owner = box;
        box.Inner.Align = Align;
        return box.Inner;
    }

    public Container Padding(float value) => Wrap(new Box { Left = value, Top = value, Right = value, Bottom = value });
    public Container PaddingTop(float value) => Wrap(new Box { Top = value });
    public Container PaddingBottom(float value) => Wrap(new Box { Bottom = value });
    public Container PaddingVertical(float value) => Wrap(new Box { Top = value, Bottom = value });
    public Container PaddingLeft(float value) => Wrap(new Box { Left = value });
    public Container Background(string color) => Wrap(new Box { Fill = color });
    public Container Border(float value) => Wrap(new Box { Edges = new[] { value, value, value, value } });
    public Container BorderLeft(float value) => Wrap(new Box { Edges = new[] { value, 0, 0, 0 } });

    public Container BorderColor(string color) {
        Owner!.Stroke = color;
        return this;
    }

    public Container AlignCenter() {
        Align = 0.5f;
        return this;
    }

    public Container AlignRight() {
        Align = 1;
        return this;
    }

    public void Column(Action<ColumnDescriptor> handler) => handler(Set(new ColumnDescriptor()));
    public void Row(Action<RowDescriptor> handler) => handler(Set(new RowDescriptor()));
    public void Table(Action<TableDescriptor> handler) => handler(Set(new TableDescriptor()));
    public void Text(Action<TextDescriptor> handler) => handler(Set(new TextDescriptor(Align)));
    public TextSpanDescriptor Text(string text) => Set(new TextDescriptor(Align)).Span(text);
    public LineDescriptor LineHorizontal(float thickness) => Set(new LineDescriptor(thickness));
}

/// <summary>
/// Padding, a background or a border around the inner slot. The border is drawn just outside the
/// inner area, so the content sits directly against it.
/// </summary>
internal class Box : Element {
    internal readonly Container Inner = new();
    internal float Left, Top, Right, Bottom;
    internal string? Fill;
    // 左、上、右、下的框線粗細
    internal float[]? Edges;
    internal string Stroke = Colors.Black;

    internal override float Layout(LayoutContext context, float x, float y, float width, float minHeight) {
        x += Left;
        y += Top;
        width -= Left + Right;
        var background = Fill == null ? null : context.Rect(Fill, x, y, width, 0);
        float height = Inner.Layout(context, x, y, width, minHeight - Top - Bottom);
        if (background != null) background.Height = height;
        if (Edges != null) {
            float left = Edges[0], top = Edges[1], right = Edges[2], bottom = Edges[3];
            context.Rect(Stroke, x - left, y - top, left, height + top + bottom);
            context.Rect(Stroke, x + width, y - top, right, height + top + bottom);
            context.Rect(Stroke, x, y - top, width, top);
            context.Rect(Stroke, x, y + height, width, bottom);
        }
        return Top + height + Bottom;
    }
}
