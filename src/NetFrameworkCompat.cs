/// <summary>
/// Members that the program calls and .NET Framework 4.8 lacks.
/// </summary>
internal static class NetFrameworkCompat {
    extension(Path) {
        /// <summary>
        /// The path from the folder relativeTo to path: folder docs and file docs/a/b.md give a/b.md.
        /// </summary>
        public static string GetRelativePath(string relativeTo, string path) {
            char separator = Path.DirectorySeparatorChar;
            var comparison = separator == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var from = Path.GetFullPath(relativeTo).TrimEnd(separator).Split(separator);
            var to = Path.GetFullPath(path).Split(separator);
            int same = 0;
            while (same < from.Length && same < to.Length && string.Equals(from[same], to[same], comparison)) {
                same++;
            }
            var result = string.Join(separator.ToString(), Enumerable.Repeat("..", from.Length - same).Concat(to.Skip(same)));
            return result == "" ? "." : result;
        }
    }

    extension(Math) {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    extension(string text) {
        public bool StartsWith(char value) => text.Length > 0 && text[0] == value;
    }

    extension(Application) {
        // .NET Framework 的 DPI 設定在應用程式資訊清單裡，這裡沒有可設定的，回傳 false
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}

internal enum HighDpiMode { PerMonitorV2 }
