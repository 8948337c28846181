/*
 * Converts Markdown with MarkdownToPdfConverter and reads the PDF back with PdfPig to check text,
 * order, pagination and letter positions. PageTexts drops all whitespace from each page, so
 * expectations are written without spaces, and AssertInOrder checks that pieces follow one
 * another.
 */
using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace MarkdownToPdf.Tests;

public class ConverterTests {
    // 每一頁的文字，去掉空白以便比對
    static List<string> PageTexts(string pdf) {
        using var document = PdfDocument.Open(pdf);
        return document.GetPages().Select(p => Regex.Replace(p.Text, @"\s", "")).ToList();
    }

    /// <summary>
    /// Each part is searched from just past the previous match, so parts must appear in order
    /// without overlapping; for "abcabc" with "bc" then "a", "bc" ends at index 3 and "a" is found
    /// at 3.
    /// </summary>
    static void AssertInOrder(string text, params string[] parts) {
        int at = 0;
        foreach (var part in parts) {
            int found = text.IndexOf(part, at, StringComparison.Ordinal);
            Assert.True(found >= 0, $"「{part}」不在「{text.Substring(at)}」之中");
            at = found + part.Length;
        }
    }

    [Fact]
    public void ConvertText_DrawsEveryBlockOnOnePage() {
        using var temp = new TempFolder();
        var pdf = temp.PathOf("all.pdf");
        new MarkdownToPdfConverter().ConvertText("""
            # 主標題 Title

            Plain **粗體** and *italic* with `code()` and [連結](https://example.com).

            1. 第一
            2. 第二
               - 巢狀

            ```
            var x = 1;
            ```

            > 引言內容

            | 欄A | 欄B |
            |-----|-----|
            | 值1 | 值2 |

            ---

            ![示意圖](pic.png)
            """, pdf);

        var pages = PageTexts(pdf);

        Assert.Single(pages);
        // Lists render with numbers and a • bullet, the image as a bracketed placeholder with its
        // alt text, the link as its label only, and the footer's page line comes last.
        AssertInOrder(pages[0], "主標題Title", "Plain粗體anditalicwithcode()and連結.", "1.第一", "2.第二", "•巢狀",
            "varx=1;", "引言內容", "欄A欄B值1值2", "[圖片:示意圖]", "第1頁，共1頁");
        Assert.DoesNotContain("example.com", pages[0]);
    }

    [Fact]
    public void ConvertText_CellSpanningColumnsKeepsLaterRowsInTheirColumns() {
        using var temp = new TempFolder();
        var pdf = temp.PathOf("span.pdf");
        // A grid table whose second row has a cell spanning the first two columns.
        new MarkdownToPdfConverter().ConvertText("""
            +---+---+---+
            | a | b | c |
            +===+===+===+
            | d     | e |
            +---+---+---+
            | f | g | h |
            +---+---+---+
            """, pdf);

        using var document = PdfDocument.Open(pdf);
        // Each lowercase letter occurs once in this table, so ToDictionary meets no duplicate
        // keys.
        var letters = document.GetPage(1).Letters.Where(l => char.IsLower(l.Value, 0)).ToDictionary(l => l.Value, l => l.StartBaseLine);
        // d starts under a and e under c, and the row after the span realigns, so f and h match a
        // and c to one decimal place.
        foreach (var (above, below) in new[] { ("a", "d"), ("c", "e"), ("a", "f"), ("c", "h") }) {
            Assert.Equal(letters[above].X, letters[below].X, 1);
        }
        // PDF y grows upward, so a smaller y means f is drawn below d.
        Assert.True(letters["f"].Y < letters["d"].Y);
    }

    [Fact]
    public void ConvertFile_LongDocumentRunsOntoSeveralPages() {
        using var temp = new TempFolder();
        // Sixty long paragraphs fill more than two pages; a start and end marker per paragraph
        // shows nothing is lost or doubled across page breaks.
        var paragraphs = Enumerable.Range(1, 60).Select(i => $"段落{i}開始 " + string.Concat(Enumerable.Repeat("lorem ipsum 文字 ", 20)) + $"段落{i}結束");
        var input = temp.Write("long.md", string.Join("\n\n", paragraphs));

        new MarkdownToPdfConverter().ConvertFile(input, temp.PathOf("long.pdf"));

        var pages = PageTexts(temp.PathOf("long.pdf"));
        Assert.True(pages.Count > 2);
        for (int i = 0; i < pages.Count; i++) {
            // With whitespace removed each page ends in its footer, e.g. the second of five pages
            // ends in 第2頁，共5頁.
            Assert.EndsWith($"第{i + 1}頁，共{pages.Count}頁", pages[i]);
        }
        var all = string.Concat(pages);
        for (int i = 1; i <= 60; i++) {
            Assert.Single(Regex.Matches(all, $"段落{i}開始"));
            Assert.Single(Regex.Matches(all, $"段落{i}結束"));
        }
        AssertInOrder(all, Enumerable.Range(1, 60).Select(i => $"段落{i}結束").ToArray());

        // 分頁不切過文字行：除了頁尾，每一行的基線都在頁尾那一行之上至少一行高
        using var document = PdfDocument.Open(temp.PathOf("long.pdf"));
        foreach (var page in document.GetPages()) {
            var baselines = page.Letters.Select(l => l.StartBaseLine.Y).ToList();
            // The lowest baseline on a page is taken as the footer line.
            double footer = baselines.Min();
            // Baselines within half a point of the footer count as the footer itself; every other
            // must be at least 12 points above it, so no body line reaches into the footer band.
            Assert.All(baselines.Where(b => b > footer + 0.5), b => Assert.True(b >= footer + 12, $"第 {page.Number} 頁有一行被切開"));
        }
    }

    [Fact]
    public void ConvertFile_MissingInputThrowsAndWritesNothing() {
        using var temp = new TempFolder();
        var pdf = temp.PathOf(Path.Combine("out", "x.pdf"));

        // The input is checked before anything is created, so the out folder must still be absent.
        Assert.Throws<FileNotFoundException>(() => new MarkdownToPdfConverter().ConvertFile(temp.PathOf("absent.md"), pdf));
        Assert.False(Directory.Exists(temp.PathOf("out")));
    }
}
