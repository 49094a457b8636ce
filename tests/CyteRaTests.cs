using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test uses port 44480 and the one MuS6Game folder beside this assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the stand-in patch server on a small folder, with server.txt pointing the patcher
// at this machine.
public class CyteRaTests : IDisposable
{
    static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
    static readonly string GameDir = Path.Combine(BaseDir, "MuS6Game");
    readonly string served = Path.Combine(Path.GetTempPath(), "cytera-served-" + Guid.NewGuid());
    readonly Process server;

    public CyteRaTests()
    {
        File.WriteAllText(Path.Combine(BaseDir, "server.txt"), "127.0.0.1");
        if (Directory.Exists(GameDir)) Directory.Delete(GameDir, true);
        Directory.CreateDirectory(Path.Combine(served, "data"));
        File.WriteAllBytes(Path.Combine(served, "data", "a.bmd"), new byte[4096]);
        ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(BaseDir, "PatchServer.exe"), "\"" + served + "\"");
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        server = Process.Start(psi);
        server.StandardOutput.ReadLine(); // printed once it listens
    }

    public void Dispose()
    {
        // A window that a test left open, even one that failed, is closed, so the next test finds its own.
        foreach (CyteRa form in Application.OpenForms.OfType<CyteRa>().ToArray())
            form.Invoke((MethodInvoker)form.Close);
        server.Kill();
        server.WaitForExit();
        Directory.Delete(served, true);
    }

    // Runs the patcher as its Main does, on a thread of its own, and returns the window once the
    // update has ended and its status line shows.
    static CyteRa StartPatcher()
    {
        Thread ui = new Thread(CyteRa.Main);
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        for (int i = 0; i < 300; i++)
        {
            Thread.Sleep(100);
            CyteRa form = Application.OpenForms.OfType<CyteRa>().FirstOrDefault();
            if (form != null && form.IsHandleCreated && Status(form).StartsWith("Hiba")) return form;
        }
        throw new TimeoutException("The update did not end.");
    }

    static string Status(CyteRa form)
    {
        return (string)form.Invoke((Func<string>)(() => form.Controls[0].Text));
    }

    static Button PlayButton(CyteRa form)
    {
        return form.Controls.OfType<Button>().Single();
    }

    [Fact]
    public void UpdateRejectsTheManifestOfAServerWithoutThePublishersKey()
    {
        CyteRa form = StartPatcher();
        Assert.Equal("Hiba: A letöltött fájllista nem hiteles. A játék nem frissül.\r\nPróbáld újra később.", Status(form));
        Assert.False((bool)form.Invoke((Func<bool>)(() => PlayButton(form).Enabled)));
        Assert.False(File.Exists(Path.Combine(GameDir, ".patchstate")));
    }

    [Fact]
    public void SafeLocalPathKeepsPathsInsideTheGameFolder()
    {
        CyteRa form = StartPatcher();
        MethodInfo safeLocalPath = typeof(CyteRa).GetMethod("SafeLocalPath", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.Null(safeLocalPath.Invoke(form, new object[] { "../x.dll" }));
        Assert.Null(safeLocalPath.Invoke(form, new object[] { "../MuS6Game2/x.dll" }));
        Assert.Equal(Path.Combine(GameDir, "data", "a.bmd"), safeLocalPath.Invoke(form, new object[] { "data/a.bmd" }));
    }

    [Fact]
    public void DownloadGzipLimitsTheUnpackedSize()
    {
        MethodInfo downloadGzip = typeof(CyteRa).GetMethod("DownloadGzip", BindingFlags.NonPublic | BindingFlags.Static);
        string url = "http://127.0.0.1:44480/f/data/a.bmd";
        string target = Path.Combine(served, "a.bmd.download");
        downloadGzip.Invoke(null, new object[] { url, target, 4096L });
        Assert.Equal(new byte[4096], File.ReadAllBytes(target));
        // The 4096 zero bytes pack to far fewer, so only a limit on the unpacked bytes stops them.
        TargetInvocationException thrown = Assert.Throws<TargetInvocationException>(() => downloadGzip.Invoke(null, new object[] { url, target, 4095L }));
        Assert.IsType<IOException>(thrown.InnerException);
        Assert.Equal("Túl nagy letöltés.", thrown.InnerException.Message);
    }

    [Fact]
    public void PlayStartsTheGameClientAndClosesTheWindow()
    {
        Directory.CreateDirectory(GameDir);
        File.Copy(Path.Combine(BaseDir, "Main.exe"), Path.Combine(GameDir, "Main.exe"));
        CyteRa form = StartPatcher();
        // The stand-in's manifest fails the signature check, so the test begins behind it.
        form.Invoke((MethodInvoker)delegate
        {
            PlayButton(form).Enabled = true;
            PlayButton(form).PerformClick();
        });
        for (int i = 0; i < 100 && !form.IsDisposed; i++) Thread.Sleep(100);
        Assert.True(form.IsDisposed);
        string connect = Path.Combine(GameDir, "connect.txt");
        for (int i = 0; i < 100 && !File.Exists(connect); i++) Thread.Sleep(100);
        Assert.Equal("connect /u127.0.0.1 /p44406", File.ReadAllText(connect));
    }
}
