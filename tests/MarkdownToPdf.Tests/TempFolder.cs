/*
 * Gives each test its own folder under the system temp path, deleted with everything in it on
 * Dispose, and runs the command line with Console output redirected into strings.
 */
using System.Text;

// 測試共用：暫存資料夾與主控台輸出的擷取。主控台是全域的，所以測試不平行執行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarkdownToPdf.Tests;

internal sealed class TempFolder : IDisposable {
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "md2pdf-test-" + Guid.NewGuid().ToString("N"));

    public TempFolder() => Directory.CreateDirectory(Root);

    public string Write(string relativePath, string markdown) {
        var path = Path.Combine(Root, relativePath);
        // Creates intermediate folders such as docs/sub for the batch tests.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written with a byte-order mark, so every input in these tests starts with a BOM.
        File.WriteAllText(path, markdown, new UTF8Encoding(true));
        return path;
    }

    public string PathOf(string relativePath) => Path.Combine(Root, relativePath);

    public void Dispose() => Directory.Delete(Root, true);

    /// <summary>
    /// Runs the command line as Main does, returning what it wrote to stdout and stderr.
    /// </summary>
    public static (string Out, string Error) RunCli(params string[] args) {
        var (oldOut, oldError) = (Console.Out, Console.Error);
        var (output, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(output);
        Console.SetError(error);
        try {
            Program.RunCliMode(args);
        }
        finally {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
        return (output.ToString(), error.ToString());
    }
}
