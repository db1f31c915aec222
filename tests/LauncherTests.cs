/*
 * Tests the portable launcher by calling its private static methods: they check that it reads the
 * trailer at the end of the packed file, unpacks the shell while a second copy waits for it, and
 * refuses damaged trailers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class LauncherTests
{
    private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string Plain = Path.Combine(Folder, "WujiPortable.exe");
    private static readonly string Packed = Path.Combine(Folder, "无极号码魔方处理器-portable.exe");

    // The launcher's methods are private, so they are reached by reflection.
    private static object Call(string name, params object[] args)
    {
        // The type is loaded from the plain launcher, and Invoke writes the out values back into
        // the args array, which is how the footer array is filled.
        MethodInfo method = Assembly.LoadFrom(Plain).GetType("Program").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
        return method.Invoke(null, args);
    }

    [Fact]
    public void PackedFileUnpacksTheShellWhileASecondCopyWaits()
    {
        object[] footer = { Packed, null, null };
        Assert.True((bool)Call("TryReadFooter", footer));
        // The second footer value must equal the plain launcher's length in bytes.
        Assert.Equal(new FileInfo(Plain).Length, footer[1]);
        Assert.Equal("1.0.11", footer[2]);

        string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("n"));
        string marker = Path.Combine(root, ".wuji-processor-payload-ver");
        string appExe = Path.Combine(root, "无极号码魔方处理器.exe");
        string setup = Path.Combine(root, "runtime", "webview2", "MicrosoftEdgeWebview2Setup.exe");
        string identity = "1.0.11:" + new FileInfo(Packed).Length;
        // PreparePayload runs on another thread while this thread plays the second copy and blocks
        // in WaitForPayloadReady until the shell is ready.
        Thread first = new Thread(() => Call("PreparePayload", Packed, footer[1], root, marker, identity));
        first.Start();
        Assert.True((bool)Call("WaitForPayloadReady", appExe, marker, setup, identity));
        first.Join();

        Assert.Equal(File.ReadAllBytes(Path.Combine(Folder, "无极号码魔方处理器.exe")), File.ReadAllBytes(appExe));
        // The identity is the version and the packed file's length, so "1.0.11:1" does not match
        // the one the payload was prepared with, and the payload counts as not ready.
        Assert.False((bool)Call("IsPayloadReady", appExe, marker, setup, "1.0.11:1"));
        Directory.Delete(root, true);
    }

    [Fact]
    public void FileWithoutAGoodFooterIsRefused()
    {
        Assert.False((bool)Call("TryReadFooter", Plain, null, null));
        string damaged = Path.GetTempFileName();
        foreach (int at in new[] { 24, 8, 0 })
        {
            // A damaged magic, a version length of 13, and an archive offset inside the footer.
            byte[] bytes = File.ReadAllBytes(Packed);
            BitConverter.GetBytes(at == 0 ? bytes.Length - 32 : 13).CopyTo(bytes, bytes.Length - 32 + at);
            File.WriteAllBytes(damaged, bytes);
            Assert.False((bool)Call("TryReadFooter", damaged, null, null));
        }
        File.Delete(damaged);
    }
}
