/*
 * Lets only one copy run per user session, using a named mutex to decide whether this launch
 * becomes the app or hands off to the running one. The launch that owns the mutex installs
 * exception handlers, starts the SingleInstance guard, gives it the form's activation callback and
 * runs the message loop until the window closes. Main returns 0 after a normal close or a
 * hand-off, and 1 when startup throws.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace WujiShell
{
    internal static class Program
    {
        /// <summary>
        /// The Local\ prefix scopes the mutex to the current session, so other logged-on users can
        /// each run their own copy.
        /// </summary>
        private const string MutexName = "Local\\WujiNumberProcessor.DesktopShell.v109";
        internal const string ProductName = "无极号码魔方处理器";

        [STAThread]
        private static int Main()
        {
            BootLog.Write("boot-start");
            BootLog.Write("main-entry");
            BootLog.Write("build=1.0.11");

            bool createdNew;
            // The using block keeps the mutex for the whole run, so later launches see createdNew
            // as false.
            using (var mutex = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    BootLog.Write("second-instance");
                    // A false result shows a "still starting" notice instead of failing silently.
                    if (!SingleInstance.NotifyExistingInstance())
                    {
                        MessageBox.Show("无极号码魔方处理器正在启动，请稍候再打开。", ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return 0;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // UI-thread exceptions in the message loop arrive here; other threads' exceptions
                // reach the AppDomain handler below.
                Application.ThreadException += delegate(Object sender, ThreadExceptionEventArgs args)
                {
                    ShowFatal(args.Exception);
                };
                AppDomain.CurrentDomain.UnhandledException += delegate(Object sender, UnhandledExceptionEventArgs args)
                {
                    ShowFatal(args.ExceptionObject as Exception);
                };

                try
                {
                    using (SingleInstance guard = new SingleInstance())
                    {
                        guard.Start();
                        using (MainForm form = new MainForm())
                        {
                            guard.SetActivate(form.ActivateFromSecondLaunch);
                            Application.Run(form);
                        }
                    }
                    BootLog.Write("window-closed");
                    return 0;
                }
                catch (Exception ex)
                {
                    ShowFatal(ex);
                    return 1;
                }
            }
        }

        private static void ShowFatal(Exception ex)
        {
            // ex is null when the unhandled object is not an Exception, because the as-cast above
            // fails.
            string message = ex == null ? "发生未知错误。" : ex.Message;
            BootLog.Write("boot-fail " + message);
            MessageBox.Show("无极号码魔方处理器启动失败：\r\n" + message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
