using System;
using System.Diagnostics;
using System.Windows.Forms;
using TeldeTia;
using Xunit;

// Every form test stays in this class, so that xunit never runs two at once.
public class InstallerFormTests : IDisposable
{
    readonly string version = Environment.GetEnvironmentVariable("WINDOWS_VERSION"), arch = Environment.GetEnvironmentVariable("WINDOWS_ARCH");
    public void Dispose() { Environment.SetEnvironmentVariable("WINDOWS_VERSION", version); Environment.SetEnvironmentVariable("WINDOWS_ARCH", arch); }

    // Runs the real form until its work is over (cancel reads "إغلاق") and step, given, says so too;
    // returns what its labels and buttons show then (status 0, detail 1, progress 2, retry 3, cancel 4).
    static (string Status, string Detail, int Progress, bool Retry, string Cancel) Run(Action<InstallerForm> prepare = null, Func<Control.ControlCollection, bool> step = null)
    {
        var form = new InstallerForm(); var watch = Stopwatch.StartNew(); (string, string, int, bool, string)? seen = null;
        var timer = new Timer { Interval = 100 };
        timer.Tick += (s, e) => {
            var c = form.Controls;
            if (seen == null && (c[4].Text == "إغلاق" && (step == null || step(c)) || watch.Elapsed.TotalSeconds > 60)) seen = (c[0].Text, c[1].Text, ((ProgressBar)c[2]).Value, c[3].Visible, c[4].Text);
            if (seen != null) form.Close();
        };
        form.FormClosed += (s, e) => timer.Stop();
        prepare?.Invoke(form); timer.Start(); Application.Run(form);
        return seen.Value;
    }

    [Theory]
    [InlineData("5.1.2600", "9", "واضح يحتاج ويندوز 7 أو أحدث. لم يُثبّت أي شيء.")]
    [InlineData("10.0.22631", "5", "لا توجد حزمة متوافقة مع معالج هذا الجهاز. لم يُثبّت أي شيء.")]
    public void UnsupportedWindowsOrProcessorGetsNoPackage(string windows, string processor, string detail)
    {
        Environment.SetEnvironmentVariable("WINDOWS_VERSION", windows); Environment.SetEnvironmentVariable("WINDOWS_ARCH", processor);
        var shown = Run();
        Assert.Equal("لا توجد حزمة متوافقة جاهزة لهذا الجهاز", shown.Status);
        Assert.Equal(detail, shown.Detail);
        Assert.Equal("إغلاق", shown.Cancel);
        Assert.False(shown.Retry);
    }
}
