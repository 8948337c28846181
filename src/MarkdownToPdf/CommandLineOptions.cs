/*
 * Turns raw command-line arguments into a flat set of options for the console path, and supplies
 * the usage text printed when help is asked for or no input is found. Parsing is one left-to-right
 * pass. Switches match case-insensitively, and a switch that takes a value consumes the next
 * argument. Leftover arguments without a leading dash fill input first and then output by
 * position.
 */
namespace MarkdownToPdf;

public class CommandLineOptions {
    public string? InputPath { get; set; }
    public string? OutputPath { get; set; }
    public bool IsBatch { get; set; }
    public bool ShowHelp { get; set; }
    public bool Recursive { get; set; }

    public static CommandLineOptions Parse(string[] args) {
        var options = new CommandLineOptions();

        // With no arguments at all, only ShowHelp is set, so the caller prints usage.
        if (args.Length == 0) {
            options.ShowHelp = true;
            return options;
        }

        for (int i = 0; i < args.Length; i++) {
            // Lowercasing is used only to match switches; values are read from args unchanged, so
            // paths keep their case.
            string arg = args[i].ToLowerInvariant();

            switch (arg) {
                case "-h" or "--help":
                    options.ShowHelp = true;
                    break;
                case "-i" or "--input":
                    // If -i is the last argument there is no value to take and InputPath is left
                    // as it was.
                    if (i + 1 < args.Length) options.InputPath = args[++i];
                    break;
                case "-o" or "--output":
                    if (i + 1 < args.Length) options.OutputPath = args[++i];
                    break;
                case "-b" or "--batch":
                    options.IsBatch = true;
                    break;
                case "-r" or "--recursive":
                    options.Recursive = true;
                    break;
                default:
                    // 如果沒有 -i 指定輸入，將所有未認識的主要參數視為輸入路徑
                    if (options.InputPath == null && !args[i].StartsWith('-')) {
                        options.InputPath = args[i];
                    } else if (options.OutputPath == null && !args[i].StartsWith('-')) {
                        options.OutputPath = args[i];
                    }
                    break;
            }
        }

        return options;
    }

    /// <summary>
    /// The raw string literal strips the indentation up to its closing quotes, so the text prints
    /// flush left.
    /// </summary>
    public static string GetHelpText() => """

        Markdown 轉 PDF 工具 (.NET 10)

        用法:
          MarkdownToPdf --input <輸入路徑> [--output <輸出路徑>] [選項]

        單一檔案轉換:
          MarkdownToPdf -i document.md -o document.pdf
          MarkdownToPdf document.md document.pdf

        批次轉換 (整個資料夾):
          MarkdownToPdf --batch -i C:\MarkdownFiles -o C:\PdfOutput
          MarkdownToPdf --batch --recursive -i C:\MarkdownFiles -o C:\PdfOutput

        選項:
          -i, --input       輸入檔案或資料夾路徑
          -o, --output      輸出檔案或資料夾路徑 (選擇性)
          -b, --batch       批次轉換模式 (輸入為資料夾)
          -r, --recursive   批次模式下遞迴處理子資料夾
          -h, --help        顯示說明

        範例:
          MarkdownToPdf README.md
          MarkdownToPdf -i docs -o pdf_out --batch --recursive

        """;
}
