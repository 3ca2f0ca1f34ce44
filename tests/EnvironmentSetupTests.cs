/*
 * Tests the environment-setup form. One test runs the form's message loop and polls its report box
 * every 100 ms until it mentions Codex or 30 seconds pass, then checks the Python and Codex lines
 * and that the recheck button is enabled. The other test calls the private static Command probe
 * through reflection with a shell command that writes to stderr and exits with 3.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class EnvironmentSetupTests {
    [Fact]
    public void CheckOnShowFindsPythonAndNoCodex() {
        var form = new EnvironmentSetup();
        TextBox report = form.Controls.OfType<TextBox>().Single();
        Button check = form.Controls.OfType<Button>().Single(b => b.Text == "重新检查环境");
        string text = null;
        bool enabled = false;
        var watch = Stopwatch.StartNew();
        var timer = new Timer { Interval = 100 };
        timer.Tick += delegate {
            // Returning early keeps polling, but after 30 seconds the snapshot is taken anyway, so
            // a stalled check fails the asserts instead of blocking the run.
            if (!report.Text.Contains("Codex") && watch.Elapsed.TotalSeconds < 30) return;
            text = report.Text;
            enabled = check.Enabled;
            timer.Stop();
            form.Close();
        };
        form.Shown += delegate { timer.Start(); };
        Application.Run(form);
        Assert.Contains("内置 Python：Python OK", text);
        Assert.Contains("Codex（用于生成）：未找到，请先安装。", text);
        Assert.True(enabled);
    }

    [Fact]
    public void ProbeThatFailsShowsItsStderr() {
        MethodInfo command = typeof(EnvironmentSetup).GetMethod("Command", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal("尚未就绪：broken", command.Invoke(null, new object[] { "sh", "-c \"echo broken >&2; exit 3\"" }));
    }
}
