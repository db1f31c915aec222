using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace WujiShell
{
    /// <summary>
    /// Listens on a named pipe of the current user's, so a second launch can bring the running
    /// copy's window to the front.
    /// </summary>
    internal sealed class SingleInstance : IDisposable
    {
        private static readonly string PipeName = "WujiNumberProcessor.DesktopShell.v109." + Environment.UserName;
        private const int Activated = 1;
        private volatile Action activate;
        private volatile bool stopped;

        public void Start()
        {
            Thread listener = new Thread(Listen);
            listener.IsBackground = true;
            listener.Start();
        }

        public void SetActivate(Action action)
        {
            activate = action;
        }

        private void Listen()
        {
            while (!stopped)
            {
                try
                {
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1))
                    {
                        pipe.WaitForConnection();
                        if (stopped) return;
                        // Without a window yet, the answer is 0 and the caller treats this copy as
                        // still starting.
                        Action action = activate;
                        if (action != null) action();
                        pipe.WriteByte(action != null ? (byte)Activated : (byte)0);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        public static bool NotifyExistingInstance()
        {
            return Ask(2000);
        }

        private static bool Ask(int timeoutMs)
        {
            try
            {
                using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(timeoutMs);
                    return pipe.ReadByte() == Activated;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            stopped = true;
            // Wakes the listener from WaitForConnection so that it sees the stop.
            Ask(100);
        }
    }
}
