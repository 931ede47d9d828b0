/*
 * Drives the real installer form end to end against a download folder the tests fill themselves,
 * then checks the status, detail, progress and buttons it ends on. Publish writes an installer
 * file and its JSON feed under INSTALLER_HOST_ROOT. Run shows the form on a message loop and polls
 * its controls until the work ends, and each test asserts on the snapshot Run returns. Dispose
 * restores the two Windows environment variables a test may have changed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using TeldeTia;
using Xunit;

// Every form test stays in this class, so that xunit never runs two at once.
public class InstallerFormTests : IDisposable
{
    /// <summary>
    /// Captured when xunit builds the class, which it does once per test, so Dispose restores each
    /// test's starting values even after a test overwrote them.
    /// </summary>
    readonly string version = Environment.GetEnvironmentVariable("WINDOWS_VERSION"), arch = Environment.GetEnvironmentVariable("WINDOWS_ARCH");
    public void Dispose() { Environment.SetEnvironmentVariable("WINDOWS_VERSION", version); Environment.SetEnvironmentVariable("WINDOWS_ARCH", arch); }

    // Runs the real form until its work is over (cancel reads "إغلاق") and step, given, says so too;
    // returns what its labels and buttons show then (status 0, detail 1, progress 2, retry 3, cancel 4).
    static (string Status, string Detail, int Progress, bool Retry, string Cancel) Run(Action<InstallerForm> prepare = null, Func<Control.ControlCollection, bool> step = null)
    {
        // seen stays null until a snapshot is taken. The stopwatch lets a run that never finishes
        // still be captured after 60 seconds, so a stuck form ends the test instead of blocking
        // it.
        var form = new InstallerForm(); var watch = Stopwatch.StartNew(); (string, string, int, bool, string)? seen = null;
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) => {
            var c = form.Controls;
            // && binds tighter than ||, so the timeout alone forces a snapshot. step is only asked
            // once cancel reads the close label, and it can return false to let the run go on.
            if (seen == null && (c[4].Text == "إغلاق" && (step == null || step(c)) || watch.Elapsed.TotalSeconds > 60)) seen = (c[0].Text, c[1].Text, ((ProgressBar)c[2]).Value, c[3].Visible, c[4].Text);
            // Closing the form ends Application.Run, and FormClosed stops the timer so that no
            // tick runs on a closed form.
            if (seen != null) form.Close();
        };
        form.FormClosed += (s, e) => timer.Stop();
        // prepare runs before the loop starts, so handlers it adds, such as one on Shown, are in
        // place for the first display; Application.Run blocks until the form closes.
        prepare?.Invoke(form); timer.Start(); Application.Run(form);
        return seen.Value;
    }

    [Theory]
    [InlineData("5.1.2600", "9", "واضح يحتاج ويندوز 7 أو أحدث. لم يُثبّت أي شيء.")]
    [InlineData("10.0.22631", "5", "لا توجد حزمة متوافقة مع معالج هذا الجهاز. لم يُثبّت أي شيء.")]
    public void UnsupportedWindowsOrProcessorGetsNoPackage(string windows, string processor, string detail)
    {
        // These are set before Run builds the form. The expected details are the same texts
        // Package.Unsupported gives for a Windows version below six and for an unknown processor.
        Environment.SetEnvironmentVariable("WINDOWS_VERSION", windows); Environment.SetEnvironmentVariable("WINDOWS_ARCH", processor);
        var shown = Run();
        Assert.Equal("لا توجد حزمة متوافقة جاهزة لهذا الجهاز", shown.Status);
        Assert.Equal(detail, shown.Detail);
        Assert.Equal("إغلاق", shown.Cancel);
        Assert.False(shown.Retry);
    }

    const string Name = "Valvotia-Preview-x64-Build1-20261213.exe", PublisherUnchecked = "تعذر التحقق من شهادة الناشر. تأكد من الإنترنت وتاريخ الجهاز ثم أعد المحاولة.";
    static readonly string RunFolders = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotia-Installer");
    /// <summary>
    /// This makes 1,049,576 bytes from a fixed seed: above the 1 MiB minimum a feed allows,
    /// identical on every call, and carrying no signature.
    /// </summary>
    static byte[] Unsigned() { var file = new byte[1048576 + 1000]; new Random(2).NextBytes(file); return file; }

    // Publishes file (null: nothing) and the x64 preview feed into the stand-in host's folder; sha256 and bytes, when given, replace the file's own.
    static void Publish(byte[] file, string sha256 = null, long bytes = 0)
    {
        var runtime = Path.Combine(Environment.GetEnvironmentVariable("INSTALLER_HOST_ROOT"), "runtime");
        // The runtime folder is wiped first, so no file or feed from an earlier test survives.
        // With file null nothing is written back, and no feed is served.
        if (Directory.Exists(runtime)) Directory.Delete(runtime, true);
        if (file == null) return;
        Directory.CreateDirectory(Path.Combine(runtime, "installers")); File.WriteAllBytes(Path.Combine(runtime, "installers", Name), file);
        // Because of the ??, the hash is only computed when no sha256 was passed; it is lowercase
        // hex with the dashes removed.
        using (var sha = SHA256.Create()) sha256 = sha256 ?? BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        // bytes of 0 stands for the file's real length; any other value makes the feed disagree
        // with the file.
        File.WriteAllText(Path.Combine(runtime, "windows-preview.json"), "{\"schema\": 1, \"product\": \"valvotia-windows-preview\", \"arch\": \"x64\", \"file\": \"" + Name + "\", \"bytes\": " + (bytes == 0 ? file.Length : bytes) + ", \"sha256\": \"" + sha256 + "\", \"build\": 1}");
    }

    /// <summary>
    /// Compared before and after a run, so any folder a run adds under RunFolders, or removes,
    /// fails the test.
    /// </summary>
    static string[] Leftovers() => Directory.Exists(RunFolders) ? Directory.GetDirectories(RunFolders) : new string[0];

    [Fact]
    public void DownloadRunsUpToThePublisherCheckAndLeavesNoRunFolder()
    {
        Publish(Unsigned()); var before = Leftovers();
        var shown = Run();
        Assert.Equal("لم يكتمل التثبيت", shown.Status);
        Assert.Equal(PublisherUnchecked, shown.Detail);
        // At least 92 means the download got through most of the progress bar before the publisher
        // check stopped it.
        Assert.True(shown.Progress >= 92);
        Assert.True(shown.Retry);
        Assert.Equal(before, Leftovers());
    }

    static void Tool(string folder, string name, string arguments)
    {
        // Runs without the shell so the exit code is the tool's own; a nonzero code fails the test
        // before later steps use the tool's output.
        using (var tool = Process.Start(new ProcessStartInfo(name, arguments) { WorkingDirectory = folder, UseShellExecute = false })) { tool.WaitForExit(); Assert.Equal(0, tool.ExitCode); }
    }

    [Fact]
    public void AFileSignedByAnotherPublisherIsNotRun()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        // Padding the test assembly with zero bytes to 1 MiB plus 4 KiB puts it over the feed's
        // minimum size while keeping it an executable that can carry a signature.
        var exe = File.ReadAllBytes(typeof(InstallerForm).Assembly.Location); Array.Resize(ref exe, 1048576 + 4096);
        File.WriteAllBytes(Path.Combine(folder, "padded.exe"), exe);
        // A self-signed code-signing certificate valid for two days gives the file a signature,
        // but not from the publisher the form accepts. The expected detail is therefore the
        // unapproved-publisher message, not PublisherUnchecked.
        Tool(folder, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Signer -addext extendedKeyUsage=codeSigning -keyout key.pem -out cert.pem");
        Tool(folder, "osslsigncode", "sign -certs cert.pem -key key.pem -in padded.exe -out signed.exe");
        // The temp folder is deleted before Run, so only the published copy remains.
        Publish(File.ReadAllBytes(Path.Combine(folder, "signed.exe"))); Directory.Delete(folder, true);
        Assert.Equal("ناشر ملف التثبيت غير معتمد. لم يتم تشغيله.", Run().Detail);
    }

    /// <summary>
    /// The first case keeps the real size but names another hash, so the integrity check fails. The
    /// second keeps the real hash but claims 1,049,577 bytes, one more than Unsigned serves, so the
    /// size mismatch is reported.
    /// </summary>
    [Theory]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000", 0, "فشل التحقق من سلامة الملف. لم يتم تشغيله.")]
    [InlineData(null, 1048576 + 1001, "ملف التنزيل غير مطابق للإصدار المعتمد. أعد المحاولة.")]
    public void AFileThatDiffersFromItsFeedIsRefused(string sha256, long bytes, string detail)
    {
        Publish(Unsigned(), sha256, bytes);
        var shown = Run();
        Assert.Equal("لم يكتمل التثبيت", shown.Status);
        Assert.Equal(detail, shown.Detail);
    }

    [Fact]
    public void NoFeedPublishedSaysSo()
    {
        // With the runtime folder removed, there is no feed for the form to find.
        Publish(null);
        Assert.Equal("لا توجد نسخة منشورة لهذا الجهاز بعد. تابع installer-host.example/downloads.html.", Run().Detail);
    }

    [Fact]
    public void CancelStopsTheDownloadAndRetryRunsItAgain()
    {
        Publish(Unsigned()); (string Status, bool Retry)? cancelled = null;
        // prepare clicks cancel as soon as the form is shown. step only runs once cancel reads the
        // close label. The first time, it records status and retry visibility, clicks retry and
        // returns false. The next time, it returns true, so the snapshot is of the retried run.
        var shown = Run(form => form.Shown += (s, e) => ((Button)form.Controls[4]).PerformClick(), c => {
            if (cancelled != null) return true;
            cancelled = (c[0].Text, c[3].Visible); ((Button)c[3]).PerformClick(); return false;
        });
        Assert.Equal(("تم إلغاء التنزيل", true), cancelled);
        // The retried run ends the same way as
        // DownloadRunsUpToThePublisherCheckAndLeavesNoRunFolder, stopped at the publisher check.
        Assert.Equal(PublisherUnchecked, shown.Detail);
        Assert.True(shown.Progress >= 92);
    }
}
