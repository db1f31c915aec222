/*
 * Tests the shell: Main opens a window with the product name as its title and logs its boot, and
 * the single-instance pipe brings that window forward only after the window is registered.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WujiShell;
using Xunit;

public class ShellTests
{
    [Fact]
    public void StartOpensTheTitledWindowAndLogsTheBoot()
    {
        string data = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        // Where LocalApplicationData is taken from XDG_DATA_HOME, BootLog writes into this fresh
        // temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        string title = null;
        EventHandler close = null;
        close = delegate
        {
            // The handler unhooks itself so it runs once; it then closes the window, which lets
            // Main's message loop end.
            Application.Idle -= close;
            title = Application.OpenForms[0].Text;
            Application.OpenForms[0].Close();
        };
        Application.Idle += close;

        object code = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

        Assert.Equal(0, code);
        Assert.Equal(Program.ProductName, title);
        string log = File.ReadAllText(Path.Combine(data, Program.ProductName, "boot.log"));
        // The four log lines must appear in this order, each after a date and a time.
        Assert.Matches(@"^\S+ \S+ boot-start\r?\n.+ main-entry\r?\n.+ build=1\.0\.11\r?\n.+ window-closed\r?\n$", log);
    }

    [Fact]
    public void SecondLaunchActivatesTheWindowOnlyOnceItIsSet()
    {
        using (MainForm form = new MainForm())
        {
            using (SingleInstance guard = new SingleInstance())
            {
                guard.Start();
                // No action is set yet, so the listener answers 0 and the call returns false.
                Assert.False(SingleInstance.NotifyExistingInstance());

                // The window's handle lives on this thread; it is not shown yet.
                Assert.NotEqual(IntPtr.Zero, form.Handle);
                guard.SetActivate(form.ActivateFromSecondLaunch);
                Assert.True(SingleInstance.NotifyExistingInstance());
                // The listener posts the activation to this thread, so the loop pumps messages for
                // up to 100 × 20 ms = 2 s.
                for (int i = 0; i < 100 && !form.Visible; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                Assert.True(form.Visible);
            }
            // With the guard disposed, nothing answers the pipe, so the call returns false.
            Assert.False(SingleInstance.NotifyExistingInstance());
        }
    }
}
