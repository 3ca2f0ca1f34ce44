/*
 * Tests the launcher both in process and as a child mono process run with --self-test, pointed at
 * a data folder through CELL_DESKTOP_DATA. Child runs are judged by exit code and by the
 * launcher-test.txt and desktop.log files written there. In-process tests share one folder and
 * click buttons through reflection to check saving the key and opening the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The launcher's tests share port 38171 and the Launcher class's data folder: none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LauncherTests {
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
    // Launcher reads CELL_DESKTOP_DATA once, when the class is first used in this process.
    static readonly string Data = Temp();
    static LauncherTests() { Environment.SetEnvironmentVariable("CELL_DESKTOP_DATA", Data); }

    /// <summary>
    /// Each call gives a fresh path that is not created yet, so separate self-test runs never see
    /// each other's files.
    /// </summary>
    static string Temp() { return Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N")); }

    static string Read(string data, string file) { return File.ReadAllText(Path.Combine(data, file)); }

    static int SelfTest(string data) {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "Launcher.exe") + "\" --self-test") { UseShellExecute = false };
        info.EnvironmentVariables["CELL_DESKTOP_DATA"] = data;
        using (var p = Process.Start(info)) {
            // Waits at most 60 seconds, turning a hung child into a test failure; the using block
            // disposes the Process.
            Assert.True(p.WaitForExit(60000), "self-test did not end");
            return p.ExitCode;
        }
    }

    static void Click(Form form, string text) {
        // OnClick is protected, so reflection raises Click without showing the form, and the
        // handlers run before this returns.
        typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.Controls.OfType<Button>().Single(b => b.Text == text), new object[] { EventArgs.Empty });
    }

    [Fact]
    public void SelfTestStartsTheServiceAndPasses() {
        string data = Temp();
        Assert.Equal(0, SelfTest(data));
        Assert.Contains("PASS:", Read(data, "launcher-test.txt"));
        Assert.Contains("data folder " + data + ",", Read(data, "desktop.log"));
    }

    [Fact]
    public void SelfTestFailsWhenThePortIsHeld() {
        string data = Temp();
        // Holding port 38171 on loopback makes the child's service start fail, giving exit code 1;
        // finally frees the port for later tests.
        var other = new TcpListener(IPAddress.Loopback, 38171);
        other.Start();
        try { Assert.Equal(1, SelfTest(data)); } finally { other.Stop(); }
        string report = Read(data, "launcher-test.txt");
        Assert.Contains("无法启动", report);
        Assert.Contains("FAIL: Service failed to start", report);
    }

    [Fact]
    public void SavedKeyComesBackAndReachesTheService() {
        var first = new Launcher(false);
        // The surrounding spaces check that saving trims the key.
        first.Controls.OfType<TextBox>().Single().Text = " sk-test ";
        Click(first, "保存配置");
        Assert.True(File.Exists(Path.Combine(Data, "openai-key.dpapi")));
        Assert.Equal("sk-test", new Launcher(false).Controls.OfType<TextBox>().Single().Text);
        // Uses the shared Data folder so the child process finds the key saved above.
        Assert.Equal(0, SelfTest(Data));
        Assert.Contains("OpenAI key given", Read(Data, "desktop.log"));
    }

    [Fact]
    public void OpenDataFolderCreatesItAndHandsItToExplorer() {
        // Deleting first proves that the click creates the folder.
        if (Directory.Exists(Data)) Directory.Delete(Data, true);
        string bin = Temp(), given = Path.Combine(bin, "given");
        Directory.CreateDirectory(bin);
        // The fake explorer writes its first argument to a temporary file and renames it, so the
        // test never reads a half-written file.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\nprintf %s \"$1\" > \"$0.tmp\" && mv \"$0.tmp\" \"" + given + "\"\n");
        Process.Start("chmod", "+x \"" + Path.Combine(bin, "explorer.exe") + "\"").WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        Click(new Launcher(false), "打开数据目录");
        Assert.True(Directory.Exists(Data));
        // Polls up to 50 times at 100 ms, about 5 seconds.
        for (int i = 0; i < 50 && !File.Exists(given); i++) Thread.Sleep(100);
        Assert.Equal(Data, File.ReadAllText(given));
    }
}
