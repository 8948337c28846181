/*
 * Runs MainForm on its own STA thread with a message loop, performs the test steps once the window
 * is shown, and every 100 ms closes any other open form while recording its caption. Private
 * controls are reached by reflection through Field, so renaming a field in MainForm breaks these
 * tests. Exceptions on the window thread are carried back and rethrown on the test thread.
 */
using System.Reflection;
using System.Windows.Forms;

namespace MarkdownToPdf.Tests;

/// <summary>
/// Drives the window as a user would, on a display (xvfb-run here). Each message box is closed as
/// soon as it appears, and its caption is kept.
/// </summary>
public class WindowTests {
    /// <summary>
    /// A misspelt name gives null from GetField, so GetValue then throws a NullReferenceException.
    /// </summary>
    static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    static List<string> RunWindow(Action<MainForm> steps) {
        var captions = new List<string>();
        Exception? failure = null;
        var thread = new Thread(() => {
            try {
                // 與 Main 相同，先設定應用程式再建立視窗
                ApplicationConfiguration.Initialize();
                using var form = new MainForm();
                using var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) => {
                    // ToList copies the open forms first, because closing one changes OpenForms
                    // while it is being enumerated.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) {
                        captions.Add(box.Text);
                        box.Close();
                    }
                };
                timer.Start();
                form.Shown += (s, e) => {
                    try {
                        // A failing assertion is kept and the form still closes, so
                        // Application.Run returns and the thread can end.
                        steps(form);
                    }
                    catch (Exception ex) {
                        failure = ex;
                    }
                    form.Close();
                };
                Application.Run(form);
            }
            catch (Exception ex) {
                failure = ex;
            }
        });
        // Windows Forms needs a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // A hung window fails the test after one minute instead of blocking it forever.
        Assert.True(thread.Join(TimeSpan.FromMinutes(1)));
        if (failure != null) throw failure;
        return captions;
    }

    static void Convert(MainForm form) {
        var button = Field<Button>(form, "_btnConvert");
        button.PerformClick();
        // Waits until the button is enabled again; DoEvents keeps messages flowing so the timer
        // can close message boxes meanwhile.
        while (!button.Enabled) {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public void Window_ConvertsOneFile() {
        using var temp = new TempFolder();
        var input = temp.Write("notes.md", "# 標題\n\n內容\n");
        var output = temp.PathOf("notes.pdf");

        var captions = RunWindow(form => {
            // The first click has empty paths, so no PDF appears and the box it raises gives the
            // first caption, 提示.
            Convert(form);
            Assert.False(File.Exists(output));

            Field<TextBox>(form, "_txtInput").Text = input;
            Field<TextBox>(form, "_txtOutput").Text = output;
            Convert(form);
            Assert.Equal(100, Field<ProgressBar>(form, "_progressBar").Value);
            Assert.Equal("完成", Field<Label>(form, "_lblStatus").Text);
            Assert.Contains("[成功] 轉換完成！", Field<TextBox>(form, "_txtLog").Text);
        });

        Assert.True(File.Exists(output));
        Assert.Equal(new[] { "提示", "完成" }, captions);
    }

    [Fact]
    public void Window_ConvertsAFolder() {
        using var temp = new TempFolder();
        temp.Write(Path.Combine("docs", "a.md"), "# A\n");
        temp.Write(Path.Combine("docs", "sub", "b.markdown"), "# B\n");
        var outDir = temp.PathOf("out");

        var captions = RunWindow(form => {
            // Switching to batch mode relabels both path fields as folders.
            Field<RadioButton>(form, "_radioBatch").Checked = true;
            Assert.Equal("輸入資料夾：", Field<Label>(form, "_lblInput").Text);
            Assert.Equal("輸出資料夾：", Field<Label>(form, "_lblOutput").Text);
            Field<TextBox>(form, "_txtInput").Text = temp.PathOf("docs");
            Field<TextBox>(form, "_txtOutput").Text = outDir;
            Field<CheckBox>(form, "_chkRecursive").Checked = true;
            Convert(form);
            Assert.Equal(100, Field<ProgressBar>(form, "_progressBar").Value);
            Assert.Contains("轉換完成：成功 2/2", Field<TextBox>(form, "_txtLog").Text);
        });

        Assert.True(File.Exists(Path.Combine(outDir, "a.pdf")));
        Assert.True(File.Exists(Path.Combine(outDir, "sub", "b.pdf")));
        // In batch mode only the completion box appears.
        Assert.Equal(new[] { "完成" }, captions);
    }
}
