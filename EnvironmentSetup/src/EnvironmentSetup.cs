/*
 * Shows a Windows Forms window that checks whether the bundled Python runtime and the codex
 * command respond, and offers buttons to install Codex through winget or open the README, a winget
 * help page and a local workbench address. The check runs when the form is first shown and again
 * from the recheck button. Both probes run on a worker thread through Command, which turns each
 * process result into one status line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

internal class EnvironmentSetup : Form {
    TextBox report = new TextBox();
    Button check = new Button();
    public EnvironmentSetup() {
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Text = "Cell AI Data · 首次环境安装 V" + Application.ProductVersion;
        ClientSize = new System.Drawing.Size(760, 500);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new System.Drawing.Font("Microsoft YaHei UI", 10f);
        Label note = new Label { Left = 20, Top = 16, Width = 720, Height = 75, Text = "Python 已随本安装包自动安装，无需安装系统 Python、Docker 或 WSL。需要 AI 生成代码时才需安装并登录 Codex。运行已有脚本无需模型账号；执行前请检查代码并确认。" };
        Controls.Add(note);
        Add("安装 Codex（用于生成）", 20, 100, () => Install("OpenAI.Codex"));
        Add("使用说明", 260, 100, () => Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "README.html")));
        Add("安装器缺失 / WinGet", 260, 150, () => Process.Start("https://learn.microsoft.com/windows/package-manager/winget/"));
        Add("打开本地工作台", 500, 150, () => Process.Start("http://127.0.0.1:38171/agent/?lang=zh-CN"));
        check.Text = "重新检查环境";
        check.SetBounds(20, 200, 220, 35);
        check.Click += async (s, e) => await Check();
        Controls.Add(check);
        report.Multiline = true;
        report.ReadOnly = true;
        report.ScrollBars = ScrollBars.Vertical;
        report.SetBounds(20, 250, 720, 225);
        Controls.Add(report);
        // Hooked to Shown rather than run in the constructor, so the window is visible before the
        // first check starts.
        Shown += async (s, e) => await Check();
    }
    void Add(string title, int x, int y, Action action) {
        var b = new Button { Text = title };
        b.SetBounds(x, y, 220, 36);
        // Any exception from an action, such as a missing README or URL handler, appears in a
        // message box.
        b.Click += (s, e) => { try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "环境安装"); } };
        Controls.Add(b);
    }
    void Install(string id) {
        // /k keeps the console open after winget ends so its output stays readable; this returns
        // without waiting for the install.
        Process.Start(new ProcessStartInfo("cmd.exe", "/k winget install --exact --id " + id + " --source winget --interactive") { UseShellExecute = true });
        report.Text = "已打开安装窗口，请查看其中的下载进度、许可和权限提示。安装完成后点重新检查。若提示没有 winget，请点 WinGet 说明。";
    }
    /// <summary>
    /// Any failure to start the process, such as the executable not being found, lands in the catch
    /// and yields the not-found text.
    /// </summary>
    static string Command(string file, string args) {
        try {
            using (var p = new Process {
                StartInfo = new ProcessStartInfo(file, args) {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
                }
            }) {
                p.Start();
                using (p.StandardOutput) using (p.StandardError) {
                    // Both pipes are drained before waiting, so a child that fills one pipe cannot
                    // stall WaitForExit.
                    Task<string> output = p.StandardOutput.ReadToEndAsync(), error = p.StandardError.ReadToEndAsync();
                    if(!p.WaitForExit(10000)) { p.Kill(); return "检查超时，请确认软件已启动。"; }
                    // Exit code 0 returns trimmed stdout, for example "Python OK"; otherwise
                    // stderr follows the not-ready prefix.
                    return p.ExitCode == 0 ? output.Result.Trim() : "尚未就绪：" + error.Result.Trim();
                }
            }
        } catch { return "未找到，请先安装。"; }
    }
    async Task Check() {
        // Disabled until the finally block so clicks cannot start overlapping checks.
        check.Enabled = false;
        report.Text = "正在检查内置 Python…";
        try {
            // -I runs Python isolated from user environment settings; importing json and unittest
            // confirms the bundled standard library loads.
            string text = await Task.Run(() =>
                "内置 Python：" + Command(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"runtime\python.exe"), "-I -c \"import json,unittest;print('Python OK')\"")
                + "\r\nCodex（用于生成）：" + Command("codex.exe", "--version"));
            report.Text = text + "\r\n\r\n无需 Docker。Python OK 表示本机运行环境可用。生成草稿不执行代码；检查源码后，点击本机测试运行。当前支持标准库，额外依赖不会静默安装。";
        } finally { check.Enabled = true; }
    }
    [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new EnvironmentSetup()); }
}
