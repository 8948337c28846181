/*
 * A fixed-size window converts one Markdown file, or a folder of them, to PDF through
 * MarkdownToPdfConverter. The mode radio buttons call UpdateModeUI, which relabels the fields and
 * clears both paths. The browse handlers fill the read-only path boxes and suggest an output when
 * none is set. Clicking convert validates the paths, locks the button, copies the control values
 * and runs the conversion on a background thread. That thread reaches the controls only through
 * the marshalling helpers at the end, and both conversion methods re-enable the button on each way
 * out.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MarkdownToPdf;

internal class MainForm : Form {
    private enum ConvertMode { SingleFile, BatchFolder }

    /// <summary>
    /// Starts as SingleFile to match _radioSingle being checked when the form is built.
    /// </summary>
    private ConvertMode _currentMode = ConvertMode.SingleFile;
    /// <summary>
    /// Marked null! because InitializeComponent, called from the constructor, assigns every one of
    /// these controls before any of them is used.
    /// </summary>
    private RadioButton _radioSingle = null!;
    private RadioButton _radioBatch = null!;
    private Label _lblInput = null!;
    private TextBox _txtInput = null!;
    private Button _btnBrowseInput = null!;
    private Label _lblOutput = null!;
    private TextBox _txtOutput = null!;
    private Button _btnBrowseOutput = null!;
    private CheckBox _chkRecursive = null!;
    private Button _btnConvert = null!;
    private ProgressBar _progressBar = null!;
    private Label _lblStatus = null!;
    private TextBox _txtLog = null!;

    private MarkdownToPdfConverter? _converter;
    /// <summary>
    /// Created on first use, which happens inside the conversion methods on the worker thread, and
    /// then reused for later runs.
    /// </summary>
    private MarkdownToPdfConverter Converter => _converter ??= new MarkdownToPdfConverter();

    public MainForm() {
        InitializeComponent();
        // Must follow InitializeComponent, because it writes to the labels and text boxes created
        // there.
        UpdateModeUI();
    }

    /// <summary>
    /// Places each control at absolute coordinates using a running y offset that grows after each
    /// row. The form is fixed-size, so these positions never reflow.
    /// </summary>
    private void InitializeComponent() {
        Text = "Markdown 轉 PDF 工具";
        Size = new Size(720, 560);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        TopMost = false;
        Font = new Font("Microsoft JhengHei UI", 9F);

        try {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch {
            // 如果無法取得圖示則使用預設
        }

        int y = 20;

        // 標題
        var lblTitle = new Label {
            Text = "Markdown 轉 PDF 工具",
            Font = new Font("Microsoft JhengHei UI", 16F, FontStyle.Bold),
            Location = new Point(20, y),
            AutoSize = true,
        };
        Controls.Add(lblTitle);
        y += 50;

        // 模式選擇
        _radioSingle = new RadioButton {
            Text = "單一檔案轉換",
            Location = new Point(20, y),
            AutoSize = true,
            Checked = true,
        };
        _radioSingle.CheckedChanged += (s, e) => {
            _currentMode = ConvertMode.SingleFile;
            UpdateModeUI();
        };
        Controls.Add(_radioSingle);

        _radioBatch = new RadioButton {
            Text = "批次轉換（整個資料夾）",
            Location = new Point(180, y),
            AutoSize = true,
        };
        _radioBatch.CheckedChanged += (s, e) => {
            _currentMode = ConvertMode.BatchFolder;
            UpdateModeUI();
        };
        Controls.Add(_radioBatch);
        y += 40;

        // 輸入來源
        _lblInput = new Label { Text = "輸入檔案：", Location = new Point(20, y), AutoSize = true };
        Controls.Add(_lblInput);
        _txtInput = new TextBox { Location = new Point(110, y - 3), Size = new Size(470, 25), ReadOnly = true };
        Controls.Add(_txtInput);
        _btnBrowseInput = new Button {
            Text = "瀏覽...",
            Location = new Point(590, y - 4),
            Size = new Size(100, 28),
        };
        _btnBrowseInput.Click += BtnBrowseInput_Click;
        Controls.Add(_btnBrowseInput);
        y += 45;

        // 輸出位置
        _lblOutput = new Label { Text = "輸出位置：", Location = new Point(20, y), AutoSize = true };
        Controls.Add(_lblOutput);
        _txtOutput = new TextBox { Location = new Point(110, y - 3), Size = new Size(470, 25), ReadOnly = true };
        Controls.Add(_txtOutput);
        _btnBrowseOutput = new Button {
            Text = "瀏覽...",
            Location = new Point(590, y - 4),
            Size = new Size(100, 28),
        };
        _btnBrowseOutput.Click += BtnBrowseOutput_Click;
        Controls.Add(_btnBrowseOutput);
        y += 45;

        // 選項
        _chkRecursive = new CheckBox {
            Text = "遞迴處理子資料夾",
            Location = new Point(110, y),
            AutoSize = true,
            Visible = false,
        };
        Controls.Add(_chkRecursive);
        y += 40;

        // 轉換按鈕
        _btnConvert = new Button {
            Text = "開始轉換",
            Location = new Point(20, y),
            Size = new Size(120, 35),
            BackColor = Color.FromArgb(0, 120, 215),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft JhengHei UI", 10F, FontStyle.Bold),
        };
        _btnConvert.FlatAppearance.BorderSize = 0;
        _btnConvert.Click += BtnConvert_Click;
        Controls.Add(_btnConvert);

        // 進度條
        _progressBar = new ProgressBar {
            Location = new Point(160, y + 5),
            Size = new Size(420, 25),
            Style = ProgressBarStyle.Continuous,
        };
        Controls.Add(_progressBar);

        // 狀態
        _lblStatus = new Label {
            Text = "就緒",
            Location = new Point(590, y + 8),
            AutoSize = true,
            ForeColor = Color.Gray,
        };
        Controls.Add(_lblStatus);
        y += 50;

        // 日誌區
        var lblLog = new Label { Text = "轉換紀錄：", Location = new Point(20, y), AutoSize = true };
        Controls.Add(lblLog);
        y += 25;

        _txtLog = new TextBox {
            Location = new Point(20, y),
            Size = new Size(670, 280),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            BackColor = Color.FromArgb(245, 245, 245),
            Font = new Font("Consolas", 9F),
        };
        Controls.Add(_txtLog);
    }

    /// <summary>
    /// Clearing both paths on every mode switch keeps a file path out of folder mode and the
    /// reverse. It also empties the output box, so the browse handlers offer a fresh default.
    /// </summary>
    private void UpdateModeUI() {
        if (_currentMode == ConvertMode.SingleFile) {
            _lblInput.Text = "輸入檔案：";
            _lblOutput.Text = "輸出檔案：";
            _chkRecursive.Visible = false;
        }
        else {
            _lblInput.Text = "輸入資料夾：";
            _lblOutput.Text = "輸出資料夾：";
            _chkRecursive.Visible = true;
        }

        _txtInput.Clear();
        _txtOutput.Clear();
    }

    private void BtnBrowseInput_Click(object? sender, EventArgs e) {
        try {
            // 確保對話框視窗可見並在最前面
            Activate();
            BringToFront();

            // In file mode, picking C:\docs\a.md also fills the output with C:\docs\a.pdf, but
            // only while the output box is empty. In folder mode the suggested output folder is
            // the input folder itself.
            if (_currentMode == ConvertMode.SingleFile) {
                using var dlg = new OpenFileDialog {
                    Filter = "Markdown 檔案 (*.md;*.markdown)|*.md;*.markdown|所有檔案 (*.*)|*.*",
                    Title = "選擇 Markdown 檔案",
                    RestoreDirectory = true,
                    CheckFileExists = true,
                    CheckPathExists = true,
                    ShowHelp = false,
                    AutoUpgradeEnabled = false,
                };
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    _txtInput.Text = dlg.FileName;
                    if (string.IsNullOrEmpty(_txtOutput.Text)) {
                        _txtOutput.Text = Path.ChangeExtension(dlg.FileName, ".pdf");
                    }
                }
            }
            else {
                using var dlg = new FolderBrowserDialog {
                    Description = "選擇包含 Markdown 檔案的資料夾",
                    ShowNewFolderButton = true,
                };
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    _txtInput.Text = dlg.SelectedPath;
                    if (string.IsNullOrEmpty(_txtOutput.Text)) {
                        _txtOutput.Text = dlg.SelectedPath;
                    }
                }
            }
        }
        catch (Exception ex) {
            // A failure to open the dialog is reported to the user instead of escaping the click
            // handler.
            MessageBox.Show($"開啟檔案對話框失敗：{ex.Message}", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BtnBrowseOutput_Click(object? sender, EventArgs e) {
        try {
            // 確保對話框視窗可見並在最前面
            Activate();
            BringToFront();

            if (_currentMode == ConvertMode.SingleFile) {
                // The suggested name comes from the input file's name, e.g. notes.md becomes
                // notes.pdf, or output.pdf when no input is chosen yet.
                using var dlg = new SaveFileDialog {
                    Filter = "PDF 檔案 (*.pdf)|*.pdf",
                    Title = "選擇 PDF 輸出位置",
                    FileName = string.IsNullOrEmpty(_txtInput.Text)
                        ? "output.pdf"
                        : Path.GetFileNameWithoutExtension(_txtInput.Text) + ".pdf",
                    RestoreDirectory = true,
                    OverwritePrompt = true,
                    ShowHelp = false,
                    AutoUpgradeEnabled = false,
                };
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    _txtOutput.Text = dlg.FileName;
                }
            }
            else {
                using var dlg = new FolderBrowserDialog {
                    Description = "選擇 PDF 輸出資料夾",
                    ShowNewFolderButton = true,
                };
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    _txtOutput.Text = dlg.SelectedPath;
                }
            }
        }
        catch (Exception ex) {
            MessageBox.Show($"開啟檔案對話框失敗：{ex.Message}", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void BtnConvert_Click(object? sender, EventArgs e) {
        if (string.IsNullOrEmpty(_txtInput.Text)) {
            MessageBox.Show("請先選擇輸入來源！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (string.IsNullOrEmpty(_txtOutput.Text)) {
            MessageBox.Show("請先選擇輸出位置！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Stays disabled until the worker calls EnableConvertButton, so the button cannot start a
        // second run while one is active.
        _btnConvert.Enabled = false;
        _progressBar.Value = 0;
        _txtLog.Clear();
        _lblStatus.Text = "轉換中...";
        _lblStatus.ForeColor = Color.Orange;

        // 捕捉控制項的值，因為背景執行緒不能存取它們
        var mode = _currentMode;
        var input = _txtInput.Text;
        var output = _txtOutput.Text;
        var recursive = _chkRecursive.Checked;

        // Any exception that escapes either conversion method lands in this catch, which logs it,
        // marks the status failed, shows it and re-enables the button.
        var thread = new Thread(() => {
            try {
                if (mode == ConvertMode.SingleFile) {
                    ConvertSingleFile(input, output);
                } else {
                    ConvertBatch(input, output, recursive);
                }
            }
            catch (Exception ex) {
                AppendLog($"[錯誤] {ex.Message}");
                UpdateStatus("失敗", Color.Red);
                ShowMessageBox($"轉換失敗：{ex.Message}", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
                EnableConvertButton();
            }
        });
        thread.SetApartmentState(ApartmentState.STA);
        // A background thread does not keep the process alive, so closing the form ends the app
        // even in the middle of a conversion.
        thread.IsBackground = true;
        thread.Start();
    }

    /// <summary>
    /// Progress jumps to 30 before the blocking ConvertFile call and to 100 after, since that call
    /// takes no progress callback. A conversion error propagates to the worker's catch.
    /// </summary>
    private void ConvertSingleFile(string input, string output) {
        AppendLog($"開始轉換：{input}");
        AppendLog($"輸出位置：{output}");
        UpdateProgress(30);
        Converter.ConvertFile(input, output);
        UpdateProgress(100);
        AppendLog("[成功] 轉換完成！");
        UpdateStatus("完成", Color.Green);
        ShowMessageBox($"轉換成功！\n輸出檔案：{output}", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        EnableConvertButton();
    }

    private void ConvertBatch(string inputDir, string outputDir, bool recursive) {
        if (!Directory.Exists(inputDir)) {
            AppendLog($"[錯誤] 找不到輸入資料夾：{inputDir}");
            UpdateStatus("失敗", Color.Red);
            ShowMessageBox($"找不到輸入資料夾：{inputDir}", "錯誤", MessageBoxButtons.OK, MessageBoxIcon.Error);
            EnableConvertButton();
            return;
        }

        // The output folder is created up front, so a new folder path typed through the dialog or
        // suggested by it works.
        if (!Directory.Exists(outputDir)) {
            Directory.CreateDirectory(outputDir);
        }

        var searchOption = recursive
            ? SearchOption.AllDirectories
            : SearchOption.TopDirectoryOnly;

        // Results for the two extensions are concatenated into one list, so its count drives both
        // the progress math and the summary.
        var mdFiles = Directory.GetFiles(inputDir, "*.md", searchOption)
            .Concat(Directory.GetFiles(inputDir, "*.markdown", searchOption))
            .ToList();

        if (mdFiles.Count == 0) {
            AppendLog($"在 {inputDir} 中找不到 Markdown 檔案。");
            UpdateStatus("完成", Color.Gray);
            ShowMessageBox("在指定資料夾中找不到 Markdown 檔案。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            EnableConvertButton();
            return;
        }

        AppendLog($"找到 {mdFiles.Count} 個 Markdown 檔案，開始轉換...");
        int success = 0;

        for (int i = 0; i < mdFiles.Count; i++) {
            var mdFile = mdFiles[i];

            try {
                // The output mirrors the input tree: for input C:\in and file C:\in\sub\a.md, the
                // relative path is sub\a.md, the PDF path is sub\a.pdf and the output is
                // outputDir\sub\a.pdf.
                var relativePath = Path.GetRelativePath(inputDir, mdFile);
                var pdfPath = Path.ChangeExtension(relativePath, ".pdf");
                var outputPath = Path.Combine(outputDir, pdfPath);

                // 確保輸出子資料夾存在
                var outputSubDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputSubDir) && !Directory.Exists(outputSubDir)) {
                    Directory.CreateDirectory(outputSubDir);
                }

                Converter.ConvertFile(mdFile, outputPath);
                AppendLog($"  [成功] {relativePath} -> {pdfPath}");
                success++;
            }
            catch (Exception ex) {
                // A failed file is only logged and the loop goes on, so one bad file does not stop
                // the batch.
                AppendLog($"  [失敗] {mdFile}: {ex.Message}");
            }

            // Updated after each file, failed ones included: file 3 of 8 gives 3*100.0/8 = 37.5,
            // which truncates to 37.
            UpdateProgress((int)((i + 1) * 100.0 / mdFiles.Count));
        }

        AppendLog($"轉換完成：成功 {success}/{mdFiles.Count}");
        UpdateStatus("完成", Color.Green);
        ShowMessageBox($"批次轉換完成！\n成功：{success}/{mdFiles.Count}", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        EnableConvertButton();
    }

    /// <summary>
    /// Uses blocking Invoke rather than BeginInvoke, so the worker waits until the user closes the
    /// box. Because EnableConvertButton is called after this, the button comes back only once the
    /// message is dismissed.
    /// </summary>
    private void ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) {
        if (InvokeRequired) {
            Invoke(new Action(() => {
                MessageBox.Show(text, caption, buttons, icon);
            }));
        } else {
            MessageBox.Show(text, caption, buttons, icon);
        }
    }

    /// <summary>
    /// Off the UI thread it re-queues itself with BeginInvoke and returns at once. The queued calls
    /// run in posting order, so log lines keep their order without stalling the worker.
    /// </summary>
    private void AppendLog(string message) {
        if (_txtLog.InvokeRequired) {
            _txtLog.BeginInvoke(() => AppendLog(message));
            return;
        }
        _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
    }

    private void UpdateProgress(int value) {
        if (_progressBar.InvokeRequired) {
            _progressBar.BeginInvoke(() => UpdateProgress(value));
            return;
        }
        // Clamped because ProgressBar.Value throws outside Minimum..Maximum, which here keep their
        // defaults of 0..100.
        _progressBar.Value = Math.Clamp(value, 0, 100);
    }

    private void UpdateStatus(string text, Color color) {
        if (_lblStatus.InvokeRequired) {
            _lblStatus.BeginInvoke(() => UpdateStatus(text, color));
            return;
        }
        _lblStatus.Text = text;
        _lblStatus.ForeColor = color;
    }

    /// <summary>
    /// Marshals to the UI thread like the other helpers, so every worker exit path can call it
    /// directly.
    /// </summary>
    private void EnableConvertButton() {
        if (_btnConvert.InvokeRequired) {
            _btnConvert.BeginInvoke(() => EnableConvertButton());
            return;
        }
        _btnConvert.Enabled = true;
    }
}
