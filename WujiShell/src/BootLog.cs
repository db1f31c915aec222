using System;
using System.IO;

namespace WujiShell
{
    internal static class BootLog
    {
        /// <summary>
        /// Appends a timestamped line to boot.log in the product folder that the portable launcher
        /// also uses. It never throws, since ShowFatal calls it.
        /// </summary>
        internal static void Write(string text)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.ProductName);
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "boot.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
