// QuestPDF 的替身（stand-in）：轉換器用到的顏色（Material 調色盤）與紙張大小。
namespace QuestPDF.Helpers;

public static class Colors {
    public const string Black = "#000000";
    public const string White = "#FFFFFF";

    public static class Grey {
        public const string Lighten1 = "#BDBDBD";
        public const string Lighten2 = "#E0E0E0";
        public const string Lighten4 = "#F5F5F5";
        public const string Lighten5 = "#FAFAFA";
        public const string Darken3 = "#424242";
        public const string Darken4 = "#212121";
    }

    public static class Blue {
        public const string Medium = "#2196F3";
    }
}

public class PageSize {
    internal readonly float Width, Height;

    /// <summary>
    /// Internal here, unlike QuestPDF's public constructor, so only the listed sizes can be used.
    /// </summary>
    internal PageSize(float width, float height) {
        Width = width;
        Height = height;
    }
}

public static class PageSizes {
    // 210 mm × 297 mm，單位為點（1/72 英吋）
    public static readonly PageSize A4 = new(595.3f, 841.9f);
}
