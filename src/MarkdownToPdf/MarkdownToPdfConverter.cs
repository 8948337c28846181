using Markdig;
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Text;

namespace MarkdownToPdf;

public class MarkdownToPdfConverter
{
    //設定 Windows 所有繁體中文字型的「標準中文字型」
    private const string ChineseFontFamily = "Microsoft JhengHei";

    //設定 Windows 的「標準程式碼字型」
    private const string CodeFontFamily = "Consolas";

    //設定轉換流程與 Markdig 支援的附加語法
    private readonly MarkdownPipeline _pipeline;

    /// <summary>
    /// Runs once, before the first use of the class. Every failure inside is swallowed, because an
    /// exception escaping a static constructor would make every later use of the type throw.
    /// </summary>
    static MarkdownToPdfConverter()
    {
        try
        {
            // QuestPDF 合法的授權認定
            QuestPDF.Settings.License = LicenseType.Community;

            // 讓 QuestPDF 強制讀取 Windows 系統「所有內建的中文與程式碼專屬字型」
            QuestPDF.Settings.UseSystemFonts = true;

            // 掃描 C:\Windows\Fonts 資料夾，自動把裡面所有字型全部註冊
            // → 1. 避免文字已經排版分頁完成，系統因為吃不到字型檔寬度，硬生生退回英文體塞入文字，造成分頁超出紙張底線。
            // → 2. 轉換過程跳出 System.TypeInitializationException 錯誤
            string systemFontsPath = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            if (Directory.Exists(systemFontsPath))
            {
                try
                {
                    // If this throws, only the JhengHei and Consolas files below are registered,
                    // and any other family in the folder is not available.
                    QuestPDF.Drawing.FontManager.RegisterFontsFromDirectory(systemFontsPath);
                }
                catch
                {
                    // 萬一掃描整個字型資料夾失敗，退回手動註冊微軟正黑體與 Consolas 的常用變體
                    string[] fallbackFontPaths = new[]
                    {
                        Path.Combine(systemFontsPath, "msjh.ttc"),
                        Path.Combine(systemFontsPath, "msjhbd.ttc"),
                        Path.Combine(systemFontsPath, "msjhl.ttc"),
                        Path.Combine(systemFontsPath, "consola.ttf"),
                        Path.Combine(systemFontsPath, "consolab.ttf"),
                        Path.Combine(systemFontsPath, "consolai.ttf"),
                        Path.Combine(systemFontsPath, "consolaz.ttf")
                    };

                    foreach (string fontPath in fallbackFontPaths)
                    {
                        if (File.Exists(fontPath))
                        {
                            try
                            {
                                // Each file is registered on its own, so one unreadable file does
                                // not stop the rest.
                                QuestPDF.Drawing.FontManager.RegisterFontFromFile(fontPath);
                            }
                            catch
                            {
                                // 讀取不了的特殊字型跳過
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // 全域掛載異常
        }
    }

    public MarkdownToPdfConverter()
    {
        // 配置「將標準 Markdown 轉化為 Markdig 語法樹（AST）」所需要套用的相關功能
        _pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()     // 進階擴充語法
            .UsePipeTables()             // 表格
            .UseGridTables()             // 網格表格
            .UseListExtras()             // 額外清單編號（a.、i. 等）
            .UseTaskLists()              // [ ], [x]（待辦事項／核取方塊）
            .UseEmojiAndSmiley()         // :tada:（Emoji 圖示）
            .UseAutoLinks()              // www...、http...（自動網址超連結）
            .Build();
    }

    // 記錄檔存放路徑
    internal static string LogPath => Path.Combine(Path.GetTempPath(), "md2pdf_converter.log");

    // 讀取一份 Markdown 檔，轉成指定 PDF
    public void ConvertFile(string inputPath, string outputPath)
    {
        // 檢查是否有此 Markdown 檔案
        if (!File.Exists(inputPath))
        {
            // Thrown before any parsing, so no output file is created.
            throw new FileNotFoundException($"找不到輸入檔案：{inputPath}", inputPath);
        }

        // [使用UTF8(BOM = 有)]將整份 .md 檔讀進來，變成一個字串，交給「下一個」ConvertText
        string markdown = File.ReadAllText(inputPath, new UTF8Encoding(true));
        
        // 把「寫在字串裡的 Markdown」直接轉成「PDF 檔案」
        ConvertText(markdown, outputPath);
    }

    // 直接將「字串裡包含的 Markdown 原始碼」轉化為「實體 PDF 檔案」
    public void ConvertText(string markdown, string outputPath)
    {
        // 你丟進去的 Markdown 字串，去解析成一棵「以程式碼結構（Markdown 物件模型）分段剖析後的內容樹」
        MarkdownDocument document = Markdown.Parse(markdown, _pipeline);

        // 防呆機制：如果「傳進來的檔名」的資料夾路徑不存在 → 就自動幫我建一個新的資料夾
        string? directory = Path.GetDirectoryName(outputPath);
        // For a bare file name GetDirectoryName returns an empty string, so nothing is created and
        // the file is written relative to the current directory.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // 專屬給文件用的預設樣式
        TextStyle defaultStyle = TextStyle.Default
            .FontFamily(ChineseFontFamily)   //「Windows 內建的微軟正黑體」
            .FontSize(12);                   // 預設 12 pt大小

        // [ Document ]函數：定義出 PDF 文件的「全部內容」
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);         // 百分之百符合 ISO 國際標準的 A4 規格 (210 mm × 297 mm)
                page.Margin(2, Unit.Centimetre); // 上下左右都統一留出 2 公分的「安全距離」
                page.DefaultTextStyle(defaultStyle);  // 全域中文預設正黑體、全域字號 12

                page.Content().Column(column =>   // 頁面主要內容，逐一排入 Markdown 的每個區塊
                {
                    column.Spacing(6);
                    RenderBlock(document, column);   // 把 「結構化樹狀圖（document）」交由 RenderBlock 轉換
                });

                // A single page descriptor is used, so this footer repeats on every generated
                // page, for example "第 2 頁，共 3 頁".
                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("第 ");
                    x.CurrentPageNumber();
                    x.Span(" 頁，共 ");
                    x.TotalPages();
                    x.Span(" 頁");
                });
            });
        }).GeneratePdf(outputPath);
    }

    //把 Markdown 文件裡的每一塊（Block）依照類型，派發給專屬的「小幫手函式」進行排版，最後拼裝成 PDF 頁面
    private void RenderBlock(MarkdownObject block, ColumnDescriptor column)
    {
        // Quote, list, table and link-reference blocks are also ContainerBlocks, so their cases
        // must stay above the generic ContainerBlock case or they would be flattened into plain
        // child blocks. Any leaf block not matched here is dropped without output.
        switch (block)
        {
            case HeadingBlock heading:
                RenderHeading(heading, column);   // 大標題
                break;
            case ParagraphBlock paragraph:
                RenderParagraph(paragraph, column);  // 一般文字
                break;
            case ListBlock list:
                RenderList(list, column);  // 排排站
                break;
            case CodeBlock code:
                RenderCodeBlock(code, column);   // 專用等寬框
                break;
            case QuoteBlock quote:
                RenderQuote(quote, column);    // 引言
                break;
            case Table table:
                RenderTable(table, column);   // 表格排版引擎
                break;
            case ThematicBreakBlock:
                column.Item().PaddingVertical(8).LineHorizontal(1).LineColor(Colors.Grey.Lighten1); // 水平灰邊
                break;
            case LinkReferenceDefinitionGroup:
                // 連結參考定義只是記錄連結的來源，不需要印出來
                // 所以讓程式不再向下執行，默默地丟棄這個區塊
                break;
            // 容器
            case ContainerBlock container:
                foreach (Block child in container)
                {
                    RenderBlock(child, column); // 把 容器內的區塊，逐一挖出，重新扔進 RenderBlock裡，印在 PDF 裡
                }
                break;
        }
    }

    // 標準文件標題階層
    private void RenderHeading(HeadingBlock heading, ColumnDescriptor column)
    {
        // Headings keep only literal, code, line-break and nested-container text. Emphasis and link
        // targets are lost, and a null Inline gives an empty heading.
        string text = GetInlineText(heading.Inline);  // 呼叫 GetInlineText 輔助函式，把標題文字乾淨地榨取出來

        // 字級控制豎列
        float fontSize = heading.Level switch
        {
            1 => 28,
            2 => 24,
            3 => 20,
            4 => 17,
            5 => 15,
            _ => 13
        };

        column.Item()
            .PaddingTop(heading.Level <= 2 ? 16 : 10) // 一、二級標題上方留較大間距
            .PaddingBottom(6)
            .Text(text)
            .FontSize(fontSize)
            .Bold()
            .FontColor(Colors.Black);  // 標題一律乾淨黑
    }

    // 把文字段落畫到畫布上
    private void RenderParagraph(ParagraphBlock paragraph, ColumnDescriptor column)
    {
        if (paragraph.Inline is null) return;  // 避免幽靈段落

        // 把段落內容灑上頁面
        column.Item().PaddingVertical(2).Text(text =>
        {
            RenderInline(paragraph.Inline, text); // 交由 RenderInline去解析段落
        });
    }

    // 有序（1., 2.）與無序（-）清單
    private void RenderList(ListBlock list, ColumnDescriptor column)
    {
        // Numbering starts at the list's first number, for example 3 for "3." or 4 for "iv.".
        bool ordered = list.IsOrdered;
        int number = int.TryParse(list.OrderedStart, out int start) ? start : 1; // 用來計數「1.」、「2.」、「3.」

        foreach (Block item in list)  // ListBlock 繼承自 ContainerBlock，可以直接列舉
        {
            if (item is not ListItemBlock listItem) continue;

            // 依有序或無序再次分類
            string marker = ordered ? FormatListNumber(list.BulletType, number) + "." : "•";

            // [Row] → 並排排版
            column.Item().PaddingLeft(16).Row(row =>
            {
                // The 0.08 and 0.92 weights sum to 1. On A4 with 2 cm margins the content width is
                // about 482pt; minus the 16pt indent that leaves about 466pt, of which the marker
                // gets about 37pt.
                row.RelativeItem(0.08f).AlignRight().Text(marker).Bold();  // 專屬 column用來放置「標記」
                row.RelativeItem(0.92f).PaddingLeft(4).Column(col =>       // 專屬 column用來放置「這個項目的實際文字內容」
                {
                    col.Spacing(2);
                    foreach (Block child in listItem)   // 把 ListItem 裡面的東西「逐一拆箱」，重新交給 RenderBlock解析
                    {
                        // A nested list recurses into RenderList, so each level adds another 16pt
                        // indent and restarts its own numbering.
                        RenderBlock(child, col);  // 指向同一 col
                    }
                });
            });

            // Only ListItemBlock children advance the counter, because other children skip this
            // via continue.
            number++;
        }
    }

    // 依清單擴充的編號種類寫出序號：a/A 用字母、i/I 用羅馬數字，其餘用阿拉伯數字
    private static string FormatListNumber(char bulletType, int number)
    {
        if (bulletType is 'a' or 'A') return ((char)(bulletType + number - 1)).ToString();
        if (bulletType is not ('i' or 'I')) return number.ToString();

        string roman = "";
        foreach (var (value, numeral) in new[] { (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"), (90, "xc"), (50, "l"), (40, "xl"), (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i") })
        {
            for (; number >= value; number -= value) roman += numeral;
        }
        return bulletType == 'I' ? roman.ToUpperInvariant() : roman;
    }

    // 將程式碼區塊印成「帶有淺灰背景與細灰邊框的等寬字體盒子」
    private void RenderCodeBlock(CodeBlock code, ColumnDescriptor column)
    {
        // 內嵌代碼區
        string content = code.Lines.ToString();

        // QuestPDF applies these calls outside-in, so the 8pt padding comes last to lie inside the
        // border and background.
        column.Item().Background(Colors.Grey.Lighten5).Border(1).BorderColor(Colors.Grey.Lighten2).Padding(8)  // 淺灰背景（Colors.Grey.Lighten5）、細灰色單線邊框、內邊距 8pt
            .Text(content)
            .FontFamily(CodeFontFamily)   // 強制指定為等寬字型
            .FontSize(10)
            .FontColor(Colors.Grey.Darken3);
    }

    // 引言區塊，邊框美化
    private void RenderQuote(QuoteBlock quote, ColumnDescriptor column)
    {
        // [Column] → 垂直排版
        column.Item().PaddingLeft(12).BorderLeft(4).BorderColor(Colors.Grey.Lighten2).PaddingVertical(4).Column(col =>
        {

            col.Spacing(4);
            foreach (Block child in quote)  // 拆箱 → 重新交給 RenderBlock解析
            {
                RenderBlock(child, col);  // 指向同一 col
            }
        });
    }

    // 表格
    private void RenderTable(Table table, ColumnDescriptor column)
    {
        List<TableRow> rows = table.Descendants<TableRow>().ToList();    // 把 markdown table中所有資料列撈出來
        // A table with no rows adds nothing to the page.
        if (rows.Count == 0)
        {
            return;
        }

        // The grid is as wide as the widest row, for example 4 columns when rows have 3, 4 and 2
        // cells; a cell that spans columns counts each of them.
        int columnCount = rows.Max(r => r.OfType<TableCell>().Sum(c => c.ColumnSpan));   // 計算每一列該切成幾格

        // Table，專門把格子排入畫布中
        column.Item().Table(t =>
        {
            t.ColumnsDefinition(columns =>
            {
                for (int i = 0; i < columnCount; i++)
                {
                    // All columns get equal width regardless of content length.
                    columns.RelativeColumn();   // 等比例自動彈性分配（1:1:1），等寬
                }
            });

            foreach (TableRow row in rows)
            {
                //把每一列（TableRow）裡的每一個格子（TableCell）傳給 RenderCellContent
                foreach (Block cellBlock in row)
                {
                    if (cellBlock is not TableCell tableCell)
                    {
                        continue;
                    }

                    // 在標題列或是任何儲存格外加紋理、邊框與背景色、 如果這個格子屬於標題列 (IsHeader)，就自動給它一層醒目的亮灰色
                    // 這是一行用程式邏輯決定的「三元運算子 (Ternary Operator)」
                    var cell = t.Cell()
                        .ColumnSpan((uint)tableCell.ColumnSpan)   // 跨欄的格子佔滿它的欄數，後面的格子才不會錯位
                        .Padding(4)
                        .Border(1)
                        .BorderColor(Colors.Grey.Lighten2)
                        .Background(row.IsHeader ? Colors.Grey.Lighten4 : Colors.White);

                    cell.Text(text =>
                    {
                        // Header and body cells share the 11pt size; only header cells are bold.
                        text.DefaultTextStyle(style => row.IsHeader ? style.FontSize(11).Bold() : style.FontSize(11));
                        RenderCellContent(tableCell, text);
                    });
                }
            }
        });
    }

    // 拆解容器內聯元素（Inline）
    private void RenderInline(ContainerInline inline, TextDescriptor text)
    {
        foreach (Inline item in inline)  // ContainerInline 繼承自 Inline，可以安全列舉
        {
            switch (item)
            {
                case LiteralInline literal:
                    text.Span(literal.Content.ToString());   // 一般字串字串  span化
                    break;
                case EmphasisInline emphasis when emphasis.DelimiterChar is '*' or '_':
                    string emphasisText = GetInlineText(emphasis);
                    // Two delimiters make bold and one makes italic; ***text*** parses as italic
                    // around a single bold emphasis and gets both. Other nested styling inside is
                    // flattened to plain text by GetInlineText.
                    if (emphasis.DelimiterCount == 2)   // **
                    {
                        text.Span(emphasisText).Bold();
                    }
                    else if (emphasis.FirstChild is EmphasisInline { DelimiterCount: 2 } inner && inner.NextSibling is null)   // ***
                    {
                        text.Span(emphasisText).Bold().Italic();
                    }
                    else  // *
                    {
                        text.Span(emphasisText).Italic();
                    }
                    break;
                case EmphasisInline { DelimiterChar: '~', DelimiterCount: 2 } strikethrough:
                    text.Span(GetInlineText(strikethrough)).Strikethrough();   // ~~刪除線~~
                    break;
                case CodeInline code:
                    text.Span(code.Content).FontFamily(CodeFontFamily).FontColor(Colors.Grey.Darken4);   // 行內程式碼
                    break;
                case LinkInline link:
                    string linkText = GetInlineText(link);    // 超連結
                    if (link.IsImage)
                    {
                        // Images appear as their alt text in brackets; no picture is embedded.
                        text.Span("[圖片: " + linkText + "]").FontColor(Colors.Blue.Medium);
                    }
                    else
                    {
                        // Only the link text is printed; the target URL is not written.
                        text.Span(linkText).FontColor(Colors.Blue.Medium).Underline();
                    }
                    break;
                case LineBreakInline:
                    // Markdig uses this type for both hard and soft breaks, so every source line
                    // break inside a paragraph starts a new line in the PDF.
                    text.Span("\n"); // 斷行處理
                    break;
                case AutolinkInline autolink:
                    text.Span(autolink.Url).FontColor(Colors.Blue.Medium).Underline(); // 自動偵測網址
                    break;
                case HtmlInline html:
                    // The tag is printed as literal text, not interpreted.
                    text.Span(html.Tag); // HTML 標籤原樣輸出
                    break;
                // EmphasisInline and LinkInline are ContainerInlines too, so this catch-all must
                // stay last; other emphasis such as ==marked== prints as plain text. Inline kinds
                // not listed here produce no output.
                case ContainerInline container:
                    RenderInline(container, text); // 如果內部還有巢狀的容器結構，則遞迴處理
                    break;
            }
        }
    }

    // 拆箱任何容器容器內聯元素（ContainerInline）
    private static string GetInlineText(ContainerInline inline)
    {
        // A null container yields an empty string rather than throwing.
        if (inline == null) return string.Empty;

        StringBuilder result = new StringBuilder();
        // Only literal, code, line-break and container inlines contribute; a line break starts a new
        // line as in RenderInline, and HTML and autolinks are dropped from the result.
        foreach (Inline item in inline)
        {
            switch (item)
            {
                case LiteralInline literal:
                    result.Append(literal.Content.ToString());
                    break;
                case ContainerInline container:
                    result.Append(GetInlineText(container));
                    break;
                case CodeInline code:
                    result.Append(code.Content);
                    break;
                case LineBreakInline:
                    result.Append('\n');
                    break;
            }
        }
        return result.ToString();
    }

    // 即為格式正確、資料單元格（Cell）中的內容渲染並輸出到 PDF 或畫布上（ "| 姓名 | 數值 | 國家 | " 字串，變成表格內容的文字塊）
    private void RenderCellContent(TableCell cell, TextDescriptor text)
    {
        // The flag puts a newline only between paragraphs, so two paragraphs "A" and "B" render as
        // "A\nB" with no leading or trailing break.
        bool isFirstParagraph = true;
        foreach (Block cellBlock in cell)  // 逐個內部結構單位：它可能是純文字段落，也可能是包含關鍵字加粗（**），或包含斜體與行內程式碼
        {
            if (cellBlock is ParagraphBlock para && para.Inline != null)  // 確認這個單元格裡面是不是裝了正常的寫作段落 (ParagraphBlock)
            {
                if (!isFirstParagraph)
                {
                    text.Span("\n");  // 如果同一個格子「曾經換過行」，就手動再補一個換行的動作。
                }

                RenderInline(para.Inline, text);  // RenderInline 専屬處理處理 ** 粗體、*斜體、`程式碼區塊
                isFirstParagraph = false;
            }
            else if (cellBlock is ContainerBlock container)
            {
                // Only direct paragraph children are read here; anything nested deeper is ignored.
                foreach (Block child in container)
                {
                    if (child is ParagraphBlock p && p.Inline != null)
                    {
                        if (!isFirstParagraph)
                        {
                            text.Span("\n");
                        }

                        RenderInline(p.Inline, text);
                        isFirstParagraph = false;
                    }
                }
            }
        }
    }
}
