/*
 * Entry point that chooses a mode by argument count: any arguments run the console converter, and
 * none open the WinForms window. A log file in the temp folder receives unhandled exceptions and
 * anything that escapes either mode. The console path repeats the form's single-file and batch
 * logic, but writes to standard output and error instead of showing dialogs.
 */
using MarkdownToPdf;

internal class Program {
    /// <summary>
    /// WinForms and its common dialogs need the main thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args) {
        // 啟動即開始寫 Crash Log，即使 WinExe 無 console 也看得到
        var logPath = Path.Combine(Path.GetTempPath(), "md2pdf_converter.log");
        // Registered before anything else, so an unhandled exception on any thread is appended to
        // the log before the process ends.
        AppDomain.CurrentDomain.UnhandledException += (s, e) => {
            // Failures while writing the log are swallowed, so the handler itself cannot throw.
            try { File.AppendAllText(logPath, $"[UnhandledException] {e.ExceptionObject}\r\n"); } catch { }
        };

        try {
            // 檢查是否有命令列參數（CLI mode）
            if (args.Length > 0) {
                // Any argument at all, even an unknown one, selects console mode and skips the
                // window setup.
                RunCliMode(args);
                return;
            }

            // GUI mode
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
        catch (Exception ex) {
            // 最外層 catch：捕捉尚未包覆的例外
            try { File.AppendAllText(logPath, $"[Program] 未捕捉例外: {ex}\r\n"); } catch { }
            // Shown for failures in either mode, including console mode.
            MessageBox.Show(
                ex.Message,
                "嚴重錯誤",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );
        }
    }

    internal static void RunCliMode(string[] args) {
        var options = CommandLineOptions.Parse(args);

        // Usage is printed when requested or when parsing yielded no input, e.g. for "-o out.pdf"
        // alone.
        if (options.ShowHelp || options.InputPath == null) {
            Console.WriteLine(CommandLineOptions.GetHelpText());
            return;
        }

        // One converter instance is reused for every file in this run.
        var converter = new MarkdownToPdfConverter();

        try {
            if (options.IsBatch) {
                // 批次模式
                if (!Directory.Exists(options.InputPath)) {
                    Console.Error.WriteLine($"錯誤：找不到輸入資料夾：{options.InputPath}");
                    return;
                }

                // Without an output path, the PDFs are written beside their sources inside the
                // input folder.
                string outputDir = options.OutputPath ?? options.InputPath;

                if (!Directory.Exists(outputDir)) {
                    Directory.CreateDirectory(outputDir);
                }

                var searchOption = options.Recursive
                    ? SearchOption.AllDirectories
                    : SearchOption.TopDirectoryOnly;

                var mdFiles = Directory.GetFiles(options.InputPath, "*.md", searchOption)
                    .Concat(Directory.GetFiles(options.InputPath, "*.markdown", searchOption))
                    .ToList();

                if (mdFiles.Count == 0) {
                    Console.WriteLine($"在 {options.InputPath} 中找不到 Markdown 檔案。");
                    return;
                }

                Console.WriteLine($"找到 {mdFiles.Count} 個 Markdown 檔案，開始轉換...");
                int success = 0;

                foreach (var mdFile in mdFiles) {
                    try {
                        string relativePath = Path.GetRelativePath(options.InputPath, mdFile);
                        string pdfPath = Path.ChangeExtension(relativePath, ".pdf");
                        string outputPath = Path.Combine(outputDir, pdfPath);

                        // 確保輸出子資料夾存在
                        var outputSubDir = Path.GetDirectoryName(outputPath);
                        if (!string.IsNullOrEmpty(outputSubDir) && !Directory.Exists(outputSubDir)) {
                            Directory.CreateDirectory(outputSubDir);
                        }

                        converter.ConvertFile(mdFile, outputPath);
                        Console.WriteLine($"  [成功] {relativePath} -> {pdfPath}");
                        success++;
                    }
                    catch (Exception ex) {
                        // Each file fails on its own and the loop continues, so the summary below
                        // can report partial success.
                        Console.Error.WriteLine($"  [失敗] {mdFile}: {ex.Message}");
                    }
                }

                Console.WriteLine($"轉換完成：成功 {success}/{mdFiles.Count}");
            }
            else {
                // 單檔模式
                if (!File.Exists(options.InputPath)) {
                    Console.Error.WriteLine($"錯誤：找不到輸入檔案：{options.InputPath}");
                    return;
                }

                // With no output given, notes.md becomes notes.pdf in the same folder.
                string outputPath = options.OutputPath
                    ?? Path.ChangeExtension(options.InputPath, ".pdf");

                converter.ConvertFile(options.InputPath, outputPath);
                Console.WriteLine($"轉換成功：{options.InputPath} -> {outputPath}");
            }
        }
        catch (Exception ex) {
            // Errors that escape either mode are appended with their full stack trace to
            // MarkdownToPdfConverter.LogPath, and only the message goes to standard error.
            File.AppendAllText(
                MarkdownToPdfConverter.LogPath,
                $"[CLI] 轉換失敗: {ex}\r\n");
            Console.Error.WriteLine($"轉換失敗：{ex.Message}");
        }
    }
}
