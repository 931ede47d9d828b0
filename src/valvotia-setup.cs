/*
 * Downloads, verifies and silently runs the setup package that fits this machine. When the form is
 * first shown, it reads the Windows version and the native processor architecture, and
 * Package.Choose maps them to a channel. A BackgroundWorker then runs Run, which fetches the
 * channel's small JSON feed, checks it with Package.Parse, streams the installer into a fresh
 * folder under local application data, checks its size, SHA-256 hash and Authenticode signer, and
 * starts it with /S. The form and the worker share the cancelled and installing flags and the live
 * request, which CancelDownload aborts. Program allows one instance per session through a named
 * mutex.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace TeldeTia
{
    #region Package selection and validation

    /// <summary>
    /// Describes one published installer as read from a feed. Url appends the expected hash as a
    /// query string to the file name under Base.
    /// </summary>
    internal sealed class Release { internal string File; internal long Bytes; internal string Hash; internal int Build; internal string Label; internal string Url { get { return Package.Base + File + "?sha256=" + Hash; } } }

    internal static class Package
    {
        internal const string Base = "https://installer-host.example/runtime/installers/";
        /// <summary>
        /// Expected certificate thumbprint, compared case-insensitively with the signer of the
        /// downloaded file.
        /// </summary>
        internal const string Signer = "167789723B617BE15B6A278BDA10A13CE276EFEA";
        /// <summary>
        /// Feed is the JSON URL. Product and Arch must match the feed's own fields, Prefix must
        /// start the file name, and Label is shown to the user.
        /// </summary>
        internal sealed class Channel { internal string Feed, Product, Arch, Prefix, Label; }
        private static readonly Channel X64 = new Channel { Feed = "https://installer-host.example/runtime/windows-preview.json", Product = "valvotia-windows-preview", Arch = "x64", Prefix = "Valvotia-Preview-x64-", Label = "ويندوز 10 و11 — 64 بت" };
        private static readonly Channel X86 = new Channel { Feed = "https://installer-host.example/runtime/windows-preview-x86.json", Product = "valvotia-windows-preview-x86", Arch = "ia32", Prefix = "Valvotia-Experimental-x86-", Label = "ويندوز 10 و11 — 32 بت" };
        private static readonly Channel Win7X64 = new Channel { Feed = "https://installer-host.example/runtime/windows7-x64.json", Product = "valvotia-windows7-x64", Arch = "x64", Prefix = "Valvotia-Win7-x64-", Label = "ويندوز 7 و8 — 64 بت" };
        private static readonly Channel Win7X86 = new Channel { Feed = "https://installer-host.example/runtime/windows7-x86.json", Product = "valvotia-windows7-x86", Arch = "ia32", Prefix = "Valvotia-Win7-x86-", Label = "ويندوز 7 و8 — 32 بت" };
        /// <summary>
        /// Returns null when no channel fits, and the form then shows Unsupported instead of
        /// downloading. Architecture is the code from GetNativeSystemInfo. For example, Windows 10
        /// or later with code 12 gets X64 on build 22000 or later and X86 below it. Windows 6.1 or
        /// later but below 10 accepts only codes 9 and 0.
        /// </summary>
        internal static Channel Choose(uint major, uint minor, uint build, ushort architecture)
        {
            if (major >= 10)
            {
                if (architecture == 9) return X64;
                if (architecture == 12) return build >= 22000 ? X64 : X86;
                if (architecture == 0) return X86;
            }
            else if (major == 6 && minor >= 1)
            {
                if (architecture == 9) return Win7X64;
                if (architecture == 0) return Win7X86;
            }
            return null;
        }

        /// <summary>
        /// Only the major version is used to pick the message, so any other unmatched case falls
        /// through to the processor message.
        /// </summary>
        internal static string Unsupported(uint major, ushort architecture)
        {
            if (major < 6) return "واضح يحتاج ويندوز 7 أو أحدث. لم يُثبّت أي شيء.";
            return "لا توجد حزمة متوافقة مع معالج هذا الجهاز. لم يُثبّت أي شيء.";
        }

        /// <summary>
        /// Finds the first "name": value whose value matches pattern and is followed by a comma or
        /// closing brace, then strips surrounding quotes. If the field is missing or malformed, it
        /// throws instead of returning an empty value.
        /// </summary>
        private static string Field(string json, string name, string pattern) { var m = Regex.Match(json, "\"" + name + "\"\\s*:\\s*(" + pattern + ")\\s*[,}]"); if (!m.Success) throw new InvalidDataException("بيانات التحديث غير صالحة. أعد المحاولة لاحقًا."); return m.Groups[1].Value.Trim('"'); }

        /// <summary>
        /// Accepts the feed only if schema is exactly 1 and product and arch equal the channel's,
        /// so a feed for another channel is rejected. It returns a Release whose hash is 64
        /// lowercase hex digits, as VerifyHash compares it.
        /// </summary>
        internal static Release Parse(string json, Channel c)
        {
            // Rejects feeds over 16384 characters; ReadFeed reads one extra character so that an
            // oversized feed reaches this limit.
            if (json == null || json.Length > 16 * 1024) throw new InvalidDataException("بيانات التحديث غير صالحة. أعد المحاولة لاحقًا.");
            if (Field(json, "schema", "1") != "1" || Field(json, "product", "\"[a-z0-9-]+\"") != c.Product || Field(json, "arch", "\"[a-z0-9]+\"") != c.Arch) throw new InvalidDataException("بيانات التحديث لا تخص هذا الجهاز. لم يُثبّت أي شيء.");
            string file = Field(json, "file", "\"[A-Za-z0-9.-]+\"");
            // The name needs the channel prefix and the shape Valvotia-…-Build then 1 to 5 digits,
            // a dash, 8 digits and .exe, so a name like Valvotia-Preview-x64-Build123- followed by
            // eight digits and .exe passes.
            if (!file.StartsWith(c.Prefix, StringComparison.Ordinal) || !Regex.IsMatch(file, "^Valvotia-[A-Za-z0-9-]+-Build[0-9]{1,5}-[0-9]{8}\\.exe$")) throw new InvalidDataException("اسم ملف التثبيت غير معتمد. لم يُثبّت أي شيء.");
            // At most 10 digits, so long.Parse cannot overflow.
            long bytes = long.Parse(Field(json, "bytes", "[0-9]{1,10}"));
            // Allowed range is 1 MiB (1048576 bytes) to 400 MiB inclusive.
            if (bytes < 1048576 || bytes > 400L * 1024 * 1024) throw new InvalidDataException("حجم ملف التثبيت غير صالح.");
            return new Release { File = file, Bytes = bytes, Hash = Field(json, "sha256", "\"[0-9a-f]{64}\""), Build = int.Parse(Field(json, "build", "[0-9]{1,5}")), Label = c.Label };
        }

        /// <summary>
        /// Checks the length first so a truncated or padded file fails quickly, then rewinds and
        /// hashes the whole stream. The hex string is lowercased to match the feed's format, and
        /// the comparison is ordinal.
        /// </summary>
        internal static void VerifyHash(Stream stream, long size, string expected)
        {
            if (stream.Length != size) throw new InvalidDataException("حجم ملف التثبيت غير مطابق. أعد المحاولة.");
            stream.Position = 0;
            using (var sha = SHA256.Create())
            {
                var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(actual, expected, StringComparison.Ordinal)) throw new InvalidDataException("فشل التحقق من سلامة الملف. لم يتم تشغيله.");
            }
        }
    }

    #endregion

    #region Native interop

    internal static class Native
    {
        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)] internal static extern int RtlGetVersion(ref VersionInfo version);
        [DllImport("kernel32.dll")] internal static extern void GetNativeSystemInfo(out SystemInfo info);
        [DllImport("wintrust.dll", ExactSpelling = true)] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        /// <summary>
        /// Runs WinVerifyTrust with the generic Authenticode verify action on the file, without UI,
        /// then requires the signer certificate's thumbprint to equal Package.Signer. Both a failed
        /// trust check and a wrong signer throw InvalidDataException, which Friendly shows as is.
        /// </summary>
        internal static void VerifyPublisher(string path)
        {
            var file = new TrustFile { Size = (uint)Marshal.SizeOf(typeof(TrustFile)), Path = path };
            // WinVerifyTrust takes the file info by pointer, so the struct is copied to unmanaged
            // memory and freed in the finally block.
            IntPtr fileData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            Marshal.StructureToPtr(file, fileData, false);
            var data = new TrustData { Size = (uint)Marshal.SizeOf(typeof(TrustData)), UIChoice = 2, RevocationChecks = 1, UnionChoice = 1, File = fileData, StateAction = 1, ProviderFlags = 0x80 };
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); try {
            // A window handle of -1 asks for no interactive UI; any nonzero result is treated as
            // untrusted.
            int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            if (result != 0) throw new InvalidDataException("تعذر التحقق من شهادة الناشر. تأكد من الإنترنت وتاريخ الجهاز ثم أعد المحاولة.");
            using (var signed = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                if (!string.Equals(signed.Thumbprint, Package.Signer, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ناشر ملف التثبيت غير معتمد. لم يتم تشغيله.");
            } finally { data.StateAction = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); Marshal.DestroyStructure(fileData, typeof(TrustFile)); Marshal.FreeHGlobal(fileData); }
        }

        /// <summary>
        /// Size must be set to the struct size before RtlGetVersion is called, as the Shown handler
        /// does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] internal struct VersionInfo { internal uint Size, Major, Minor, Build, Platform; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] internal string ServicePack; }
        [StructLayout(LayoutKind.Sequential)] internal struct SystemInfo { internal ushort Architecture, Reserved; internal uint PageSize; internal IntPtr MinimumAddress, MaximumAddress, ProcessorMask; internal uint ProcessorCount, ProcessorType, AllocationGranularity; internal ushort ProcessorLevel, ProcessorRevision; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] internal struct TrustFile { internal uint Size; [MarshalAs(UnmanagedType.LPWStr)] internal string Path; internal IntPtr FileHandle, KnownSubject; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] internal struct TrustData { internal uint Size; internal IntPtr PolicyCallback, SIPClient; internal uint UIChoice, RevocationChecks, UnionChoice; internal IntPtr File; internal uint StateAction; internal IntPtr StateData; [MarshalAs(UnmanagedType.LPWStr)] internal string URL; internal uint ProviderFlags, UIContext; }
    }

    #endregion

    #region User interface

    internal sealed class InstallerForm : Form
    {
        private readonly Label status, detail;
        private readonly ProgressBar progress;
        private readonly Button retry, cancel;
        private readonly BackgroundWorker worker;
        /// <summary>
        /// Written by the UI thread and read by the worker thread, hence volatile. installing is
        /// true from the moment setup is about to start until the worker completes.
        /// </summary>
        private volatile bool cancelled, installing;
        private Package.Channel channel;
        /// <summary>
        /// The request in flight, shared so CancelDownload on the UI thread can abort it. It is set
        /// to null once the download ends.
        /// </summary>
        private HttpWebRequest request;

        internal InstallerForm()
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Text = "تثبيت واضح";
            ClientSize = new System.Drawing.Size(480, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen; Font = new System.Drawing.Font("Segoe UI", 10F);
            RightToLeft = RightToLeft.Yes; RightToLeftLayout = true; BackColor = System.Drawing.Color.FromArgb(245, 250, 250);
            status = new Label(); status.SetBounds(20, 18, 440, 28); status.Text = "جارٍ فحص توافق جهازك…";
            detail = new Label(); detail.SetBounds(20, 51, 440, 37); detail.Font = new System.Drawing.Font("Segoe UI", 9F); detail.Text = "أحدث نسخة موقّعة من installer-host.example";
            progress = new ProgressBar(); progress.SetBounds(20, 95, 440, 20);
            retry = new Button(); retry.SetBounds(160, 137, 140, 34); retry.Text = "إعادة المحاولة"; retry.Visible = false;
            cancel = new Button(); cancel.SetBounds(310, 137, 150, 34); cancel.Text = "إلغاء";
            Controls.AddRange(new Control[] { status, detail, progress, retry, cancel });
            worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += Run;
            // Clamps the percent to the bar's 0–100 range. Once installing is set, Cancel is
            // disabled because a running setup is not interrupted.
            worker.ProgressChanged += (s, e) => { status.Text = (string)e.UserState; progress.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage)); if (installing) cancel.Enabled = false; };
            worker.RunWorkerCompleted += (s, e) => {
                installing = false; cancel.Enabled = true;
                // Any exception that Run rethrows lands here. Friendly turns it into a message,
                // and Retry is offered again.
                if (e.Error != null) { status.Text = "لم يكتمل التثبيت"; detail.Text = Friendly(e.Error); retry.Visible = true; cancel.Text = "إغلاق"; }
                else if (cancelled) { status.Text = "تم إلغاء التنزيل"; detail.Text = "لم تُغيّر ملفات البرنامج أو إعداداته."; retry.Visible = true; cancel.Text = "إغلاق"; }
                else { status.Text = "اكتمل تثبيت واضح"; detail.Text = "يمكنك فتحه من سطح المكتب أو قائمة ابدأ."; progress.Value = 100; cancel.Text = "إغلاق"; }
            };
            retry.Click += (s, e) => StartDownload();
            // The same button cancels while the worker runs and closes the form after it finishes.
            cancel.Click += (s, e) => { if (worker.IsBusy) CancelDownload(); else Close(); };
            // Closing is refused while the worker is busy. Before setup starts, it triggers a
            // cancel; during setup, closing is simply blocked until setup exits.
            FormClosing += (s, e) => { if (worker.IsBusy) { e.Cancel = true; if (!installing) CancelDownload(); } };
            Shown += (s, e) => {
                var os = new Native.VersionInfo { Size = (uint)Marshal.SizeOf(typeof(Native.VersionInfo)) };
                Native.SystemInfo hardware; Native.GetNativeSystemInfo(out hardware);
                // RtlGetVersion returns 0 on success. On failure, no channel is chosen.
                channel = Native.RtlGetVersion(ref os) == 0 ? Package.Choose(os.Major, os.Minor, os.Build, hardware.Architecture) : null;
                if (channel == null) { status.Text = "لا توجد حزمة متوافقة جاهزة لهذا الجهاز"; detail.Text = Package.Unsupported(os.Major, hardware.Architecture); cancel.Text = "إغلاق"; }
                else StartDownload();
            };
        }

        /// <summary>
        /// Resets the UI and the cancelled flag before each attempt, including retries. channel is
        /// non-null here because it is only called after a channel was found.
        /// </summary>
        private void StartDownload()
        {
            cancelled = false; retry.Visible = false; cancel.Text = "إلغاء"; cancel.Enabled = true; progress.Value = 0;
            status.Text = "جارٍ الاتصال بخادم التنزيل…"; detail.Text = channel.Label; worker.RunWorkerAsync();
        }
        /// <summary>
        /// Copies request into a local first because the worker may set the field to null at any
        /// moment. Aborting makes the blocking read throw, which Run swallows because cancelled is
        /// already set.
        /// </summary>
        private void CancelDownload() { cancelled = true; var active = request; if (active != null) active.Abort(); cancel.Enabled = false; status.Text = "جارٍ إلغاء التنزيل…"; }

        /// <summary>
        /// Redirects are not followed, and any status other than 200 is rejected, so a 3xx response
        /// also fails.
        /// </summary>
        private string ReadFeed(string url)
        {
            request = (HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.UserAgent = "TeldeTia/0.2"; request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("خدمة التحديث غير متاحة الآن. أعد المحاولة لاحقًا.");
                using (var stream = response.GetResponseStream()) using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // The buffer holds 16385 characters, one more than the limit, so a longer feed
                    // fills it and fails the count check instead of being silently cut to exactly
                    // 16384.
                    char[] chars = new char[16385]; int count = 0, read;
                    while (count < chars.Length && (read = reader.Read(chars, count, chars.Length - count)) > 0) count += read;
                    if (count > 16 * 1024) throw new InvalidDataException("بيانات التحديث أكبر من المسموح.");
                    return new string(chars, 0, count);
                }
            }
        }

        /// <summary>
        /// Maps worker errors to user text. InvalidDataException messages are already user-facing
        /// and pass through unchanged, and a 404 from the server gets its own message.
        /// </summary>
        private static string Friendly(Exception e) {
            if (e is InvalidDataException) return e.Message;
            var web = e as WebException; var http = web == null ? null : web.Response as HttpWebResponse;
            if (http != null && http.StatusCode == HttpStatusCode.NotFound) return "لا توجد نسخة منشورة لهذا الجهاز بعد. تابع installer-host.example/downloads.html.";
            if (e is WebException) return "تعذر التنزيل. تحقق من الإنترنت ثم اضغط إعادة المحاولة.";
            if (e is IOException || e is UnauthorizedAccessException) return "تعذر حفظ الملفات. تحقق من المساحة والصلاحيات ثم أعد المحاولة.";
            return "تعذر إكمال التثبيت. لم يتم حذف إعداداتك. أعد المحاولة.";
        }

        /// <summary>
        /// Each run uses a new GUID-named folder, so FileMode.CreateNew below cannot collide with a
        /// leftover setup.exe. Returning early on cancel still reaches the finally block, which
        /// deletes the partial file.
        /// </summary>
        private void Run(object sender, DoWorkEventArgs args)
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvotia-Installer", Guid.NewGuid().ToString("N"));
            var setup = Path.Combine(directory, "setup.exe");
            try
            {
                // Sets the TLS version for the whole process before any request.
                Directory.CreateDirectory(directory); ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                worker.ReportProgress(1, "جارٍ معرفة أحدث نسخة…");
                var release = Package.Parse(ReadFeed(channel.Feed), channel);
                if (cancelled) return;
                request = (HttpWebRequest)WebRequest.Create(release.Url); request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.UserAgent = "TeldeTia/0.2"; request.AutomaticDecompression = DecompressionMethods.None;
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // A missing Content-Length reads as -1 and also fails this check.
                    if (response.StatusCode != HttpStatusCode.OK || response.ContentLength != release.Bytes) throw new InvalidDataException("ملف التنزيل غير مطابق للإصدار المعتمد. أعد المحاولة.");
                    using (var source = response.GetResponseStream()) using (var target = new FileStream(setup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[65536]; long total = 0; int read, last = -1;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancellation is checked after each read, so a cancel takes effect
                            // within one 64 KiB chunk even if Abort has not yet stopped the
                            // stream.
                            if (cancelled) return;
                            total += read; if (total > release.Bytes) throw new InvalidDataException("حجم التنزيل غير صالح."); target.Write(buffer, 0, read);
                            // Download maps to 0–90 percent, and a report is sent only when the
                            // integer changes. For example, 50 MiB of 100 MiB gives 50×90/100 =
                            // 45.
                            int percent = (int)(total * 90 / release.Bytes); if (percent != last) { worker.ReportProgress(percent, "تنزيل واضح (النسخة " + release.Build + "): " + (total / 1048576) + " / " + (release.Bytes / 1048576) + " ميجابايت"); last = percent; }
                        }
                    }
                }
                // Cleared so a later cancel no longer aborts a finished request.
                request = null;
                if (cancelled) return;
                worker.ReportProgress(92, "التحقق من سلامة الملف وشهادة الناشر…");
                // Kept open with read-only sharing through verification and installation, so no
                // other process can write the file between the checks and the launch.
                using (var validated = new FileStream(setup, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    Package.VerifyHash(validated, release.Bytes, release.Hash);
                    Native.VerifyPublisher(setup);
                    if (cancelled) return;
                    // From here on, cancel and close are blocked and errors are rethrown even if
                    // cancelled was set earlier.
                    installing = true;
                    worker.ReportProgress(96, "جارٍ التثبيت… يرجى الانتظار");
                    using (var install = Process.Start(new ProcessStartInfo(setup, "/S") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = directory })) {
                        install.WaitForExit();
                        // Exit code 32 gets its own message, and any other nonzero code is shown
                        // with its number.
                        if (install.ExitCode == 32) throw new InvalidDataException("أغلق واضح من أيقونته بجوار الساعة ثم أعد المحاولة. إعداداتك محفوظة.");
                        if (install.ExitCode != 0) throw new InvalidDataException("لم يكتمل التثبيت (" + install.ExitCode + "). إعداداتك محفوظة.");
                    } }
            }
            catch (Exception) { if (!cancelled || installing) throw; }
            finally { request = null; try { if (File.Exists(setup)) File.Delete(setup); if (Directory.Exists(directory)) Directory.Delete(directory, false); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            bool createdNew;
            // The Local\ prefix scopes the mutex to the current session. The constructor requests
            // initial ownership, so createdNew tells whether another installer already holds it.
            using (var singleInstance = new Mutex(true, "Local\\TeldeTia", out createdNew))
            {
                if (!createdNew) { MessageBox.Show("مثبّت واضح يعمل بالفعل.", "واضح"); return; }
                try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new InstallerForm()); }
                finally { singleInstance.ReleaseMutex(); }
            }
        }
    }

    #endregion
}
