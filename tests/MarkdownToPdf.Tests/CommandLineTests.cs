/*
 * Drives the command line through RunCli, which captures what Program.RunCliMode prints, and
 * checks the PDFs it leaves in a throwaway TempFolder. Most asserts match the exact Chinese
 * messages, so rewording them in the program breaks these tests. Parse_FollowsTheSwitchRules calls
 * CommandLineOptions.Parse directly and needs no files.
 */
using static MarkdownToPdf.Tests.TempFolder;

namespace MarkdownToPdf.Tests;

public class CommandLineTests {
    /// <summary>
    /// Mixes a heading, Chinese and Latin text and bold, and is shared by every conversion below.
    /// </summary>
    const string Markdown = "# 標題\n\n一段文字 with **bold**.\n";

    /// <summary>
    /// Checks only the %PDF header, not that the file opens or holds the expected text; decoding
    /// the binary file as text still keeps that ASCII prefix intact.
    /// </summary>
    static bool IsPdf(string path) => File.Exists(path) && File.ReadAllText(path).StartsWith("%PDF");

    [Fact]
    public void SingleFile_WritesPdfBesideInput() {
        using var temp = new TempFolder();
        var input = temp.Write("notes.md", Markdown);

        // With one positional argument the output is the input's name with .pdf in the same
        // folder, as the success line shows.
        var (output, _) = RunCli(input);

        Assert.True(IsPdf(temp.PathOf("notes.pdf")));
        Assert.Contains($"轉換成功：{input} -> {temp.PathOf("notes.pdf")}", output);
    }

    [Fact]
    public void InputAndOutputSwitches_CreateMissingFolders() {
        using var temp = new TempFolder();
        var input = temp.Write("notes.md", Markdown);
        var pdf = temp.PathOf(Path.Combine("dir", "sub", "out.pdf"));

        // Neither dir nor dir/sub exists beforehand, so the PDF appearing shows the missing
        // folders were created.
        RunCli("-i", input, "-o", pdf);

        Assert.True(IsPdf(pdf));
    }

    [Fact]
    public void Batch_ConvertsEachMarkdownFile_KeepingTheLayout() {
        using var temp = new TempFolder();
        temp.Write(Path.Combine("docs", "a.md"), Markdown);
        temp.Write(Path.Combine("docs", "sub", "b.markdown"), Markdown);
        temp.Write(Path.Combine("docs", "sub", "deeper", "c.md"), Markdown);
        temp.Write(Path.Combine("docs", "notes.txt"), Markdown);
        string docs = temp.PathOf("docs"), outDir = temp.PathOf("pdf_out");

        // Only .md and .markdown count: notes.txt is skipped, which the 3/3 tally and the three
        // files in outDir confirm. Subfolders are mirrored and the extension becomes .pdf.
        var (output, error) = RunCli("--batch", "-i", docs, "-o", outDir, "--recursive");

        Assert.Equal("", error);
        Assert.True(IsPdf(Path.Combine(outDir, "a.pdf")));
        Assert.True(IsPdf(Path.Combine(outDir, "sub", "b.pdf")));
        Assert.True(IsPdf(Path.Combine(outDir, "sub", "deeper", "c.pdf")));
        Assert.Contains($"[成功] {Path.Combine("sub", "b.markdown")} -> {Path.Combine("sub", "b.pdf")}", output);
        Assert.Contains("轉換完成：成功 3/3", output);
        Assert.Equal(3, Directory.GetFiles(outDir, "*.*", SearchOption.AllDirectories).Length);

        // 不遞迴時只轉換最上層，且沒有 -o 就寫在來源旁邊
        (output, _) = RunCli("-b", "-i", docs);
        // The short -b acts like --batch; only a.md sits at the top of docs, hence the 1/1 tally.
        Assert.True(IsPdf(Path.Combine(docs, "a.pdf")));
        Assert.False(File.Exists(Path.Combine(docs, "sub", "b.pdf")));
        Assert.Contains("轉換完成：成功 1/1", output);
    }

    [Fact]
    public void Batch_MissingFolderOrNoMarkdown_SaysSo() {
        using var temp = new TempFolder();
        var missing = temp.PathOf("missing");
        var empty = Directory.CreateDirectory(temp.PathOf("empty")).FullName;

        // A missing folder is an error on stderr, while a folder without Markdown is reported on
        // stdout as an ordinary result.
        Assert.Contains($"錯誤：找不到輸入資料夾：{missing}", RunCli("--batch", "-i", missing).Error);
        Assert.Contains($"在 {empty} 中找不到 Markdown 檔案。", RunCli("--batch", "-i", empty).Out);
        // The failed lookup must not create the folder it looked for.
        Assert.False(Directory.Exists(missing));
    }

    [Fact]
    public void Help_ForHelpSwitchOrNoInput() {
        Assert.Contains("用法:", RunCli("-h").Out);
        // Switches without any input path also fall back to the usage text, even with --batch.
        Assert.Contains("用法:", RunCli("-o", "out.pdf", "--batch").Out);
    }

    [Fact]
    public void MissingInput_PrintsErrorAndCreatesNothing() {
        using var temp = new TempFolder();
        var input = temp.PathOf("absent.md");

        var (_, error) = RunCli(input, temp.PathOf(Path.Combine("out", "absent.pdf")));

        Assert.Contains($"錯誤：找不到輸入檔案：{input}", error);
        // The temp root stays empty, so the out folder is not made before the input is checked.
        Assert.Empty(Directory.GetFileSystemEntries(temp.Root));
    }

    [Fact]
    public void FailedConversion_PrintsErrorAndLogsIt() {
        using var temp = new TempFolder();
        var input = temp.Write("notes.md", Markdown);
        // A folder occupying the output path lets the input be found but makes writing the PDF
        // fail.
        var folder = Directory.CreateDirectory(temp.PathOf("taken.pdf")).FullName;
        var log = MarkdownToPdfConverter.LogPath;
        // The log is shared across runs, so its current length is kept and only text appended by
        // this run is searched.
        var before = File.Exists(log) ? File.ReadAllText(log).Length : 0;

        var (_, error) = RunCli(input, folder);

        Assert.Contains("轉換失敗：", error);
        Assert.Contains("[CLI] 轉換失敗: ", File.ReadAllText(log).Substring(before));
    }

    [Fact]
    public void Parse_FollowsTheSwitchRules() {
        // 開關不分大小寫，路徑保留原本大小寫；-i 的值可以用 - 開頭
        var options = CommandLineOptions.Parse(new[] { "-I", "-Notes.MD", "--OUTPUT", "Out.PDF", "-B", "--Recursive" });
        Assert.Equal(("-Notes.MD", "Out.PDF", true, true, false),
            (options.InputPath, options.OutputPath, options.IsBatch, options.Recursive, options.ShowHelp));

        // 位置參數依序為輸入、輸出，多出來的忽略
        options = CommandLineOptions.Parse(new[] { "in.md", "out.pdf", "extra" });
        Assert.Equal(("in.md", "out.pdf"), (options.InputPath, options.OutputPath));

        // 最後一個開關沒有值就忽略
        options = CommandLineOptions.Parse(new[] { "in.md", "-o" });
        Assert.Equal(("in.md", null), (options.InputPath, options.OutputPath));
        Assert.True(CommandLineOptions.Parse(new[] { "--help" }).ShowHelp);
    }
}
