// QuestPDF 的替身（stand-in）：只有轉換器用到的設定。
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings {
    public static LicenseType? License { get; set; }

    /// <summary>
    /// When set, a family not registered through FontManager is looked up among the system's fonts.
    /// </summary>
    public static bool UseSystemFonts { get; set; }
}
