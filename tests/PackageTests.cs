/*
 * Unit-tests the static Package helpers without a form. Choose picks a channel from a Windows
 * version and a processor number, and Unsupported words the refusal when none fits. Parse checks a
 * JSON feed against a channel and builds a release from it, and VerifyHash checks a stream's
 * length and SHA-256. Each feed is made by one text replacement on a single valid feed, so each
 * case changes one field.
 */
using System.IO;
using System.Security.Cryptography;
using TeldeTia;
using Xunit;

public class PackageTests
{
    /// <summary>
    /// Parse only needs the value to be 64 lowercase hex digits; VerifyHash is given it only where
    /// a mismatch is expected.
    /// </summary>
    const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    const string Valid = "{\"schema\": 1, \"product\": \"valvotia-windows-preview\", \"arch\": \"x64\", \"file\": \"Valvotia-Preview-x64-Build7-20261213.exe\", \"bytes\": 2097152, \"sha256\": \"" + Hash + "\", \"build\": 7}";
    const string Invalid = "بيانات التحديث غير صالحة. أعد المحاولة لاحقًا.", Foreign = "بيانات التحديث لا تخص هذا الجهاز. لم يُثبّت أي شيء.", BadName = "اسم ملف التثبيت غير معتمد. لم يُثبّت أي شيء.", BadSize = "حجم ملف التثبيت غير صالح.";
    /// <summary>
    /// This is the channel Parse checks product and arch against: the x64 preview channel that
    /// Choose gives for version 10.0.22631 and processor 9.
    /// </summary>
    static readonly Package.Channel X64 = Package.Choose(10, 0, 22631, 9);

    /// <summary>
    /// Processor 12 maps to x64 from build 22000 but to ia32 at 21999. Versions 6.1 to 6.3 take the
    /// Windows 7 channels, while 6.0 and 5.1 get none, and processor 5 gets none on the version
    /// shown.
    /// </summary>
    [Theory]
    [InlineData(10u, 0u, 19045u, (ushort)9, "valvotia-windows-preview", "x64")]
    [InlineData(10u, 0u, 22000u, (ushort)12, "valvotia-windows-preview", "x64")]
    [InlineData(10u, 0u, 21999u, (ushort)12, "valvotia-windows-preview-x86", "ia32")]
    [InlineData(10u, 0u, 22631u, (ushort)0, "valvotia-windows-preview-x86", "ia32")]
    [InlineData(6u, 1u, 7601u, (ushort)9, "valvotia-windows7-x64", "x64")]
    [InlineData(6u, 2u, 9200u, (ushort)9, "valvotia-windows7-x64", "x64")]
    [InlineData(6u, 3u, 9600u, (ushort)0, "valvotia-windows7-x86", "ia32")]
    [InlineData(6u, 1u, 7601u, (ushort)0, "valvotia-windows7-x86", "ia32")]
    [InlineData(6u, 0u, 6002u, (ushort)9, null, null)]
    [InlineData(5u, 1u, 2600u, (ushort)9, null, null)]
    [InlineData(10u, 0u, 22631u, (ushort)5, null, null)]
    public void ChooseMatchesWindowsAndProcessor(uint major, uint minor, uint build, ushort arch, string product, string archName)
    {
        var channel = Package.Choose(major, minor, build, arch);
        Assert.Equal(product, channel?.Product);
        Assert.Equal(archName, channel?.Arch);
    }

    [Fact]
    public void UnsupportedNamesWindowsBelowSixElseTheProcessor()
    {
        // The version test comes first, so the second call, with version 10, falls through to the
        // processor message.
        Assert.Equal("واضح يحتاج ويندوز 7 أو أحدث. لم يُثبّت أي شيء.", Package.Unsupported(5, 9));
        Assert.Equal("لا توجد حزمة متوافقة مع معالج هذا الجهاز. لم يُثبّت أي شيء.", Package.Unsupported(10, 5));
    }

    [Fact]
    public void ParseReadsAValidFeedAndTakesTheFirstOfADuplicatedKey()
    {
        var release = Package.Parse(Valid, X64);
        Assert.Equal("Valvotia-Preview-x64-Build7-20261213.exe", release.File);
        Assert.Equal(2097152L, release.Bytes);
        Assert.Equal(Hash, release.Hash);
        Assert.Equal(7, release.Build);
        Assert.Equal(X64.Label, release.Label);
        Assert.Equal("https://installer-host.example/runtime/installers/Valvotia-Preview-x64-Build7-20261213.exe?sha256=" + Hash, release.Url);
        // Inserting a second build key before the real one yields 3, so the first occurrence of a
        // key wins.
        Assert.Equal(3, Package.Parse(Valid.Replace("{", "{\"build\": 3, "), X64).Build);
        // 1,048,576 and 419,430,400 bytes, 1 MiB and 400 MiB, are both accepted; with the refusals
        // of 1,048,575 and 419,430,401 below, the size range is inclusive at both ends.
        Assert.Equal(1048576L, Package.Parse(Valid.Replace("2097152", "1048576"), X64).Bytes);
        Assert.Equal(419430400L, Package.Parse(Valid.Replace("2097152", "419430400"), X64).Bytes);
    }

    /// <summary>
    /// Each case swaps one substring. A new schema or a missing build key makes a plain invalid
    /// feed, and another product or arch makes it foreign. A changed name prefix or an inserted ..
    /// makes a bad name, and a size one past either bound is a bad size.
    /// </summary>
    [Theory]
    [InlineData("schema\": 1", "schema\": 2", Invalid)]
    [InlineData("\"valvotia-windows-preview\"", "\"valvotia-windows7-x64\"", Foreign)]
    [InlineData("\"x64\"", "\"ia32\"", Foreign)]
    [InlineData("Valvotia-Preview-x64-", "Valvotia-Win7-x64-", BadName)]
    [InlineData("Build7-", "..-Build7-", BadName)]
    [InlineData("2097152", "1048575", BadSize)]
    [InlineData("2097152", "419430401", BadSize)]
    [InlineData("\"build\": 7", "\"built\": 7", Invalid)]
    public void ParseRefusesFeedsOutsideItsRules(string from, string to, string message)
    {
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Package.Parse(Valid.Replace(from, to), X64)).Message);
    }

    [Fact]
    public void ParseRefusesNoFeedAndOneOver16KiB()
    {
        Assert.Equal(Invalid, Assert.Throws<InvalidDataException>(() => Package.Parse(null, X64)).Message);
        // The padding is only spaces, so the 16 KiB limit counts the raw text, not its meaningful
        // content.
        Assert.Equal(Invalid, Assert.Throws<InvalidDataException>(() => Package.Parse(Valid + new string(' ', 16 * 1024), X64)).Message);
    }

    [Fact]
    public void VerifyHashChecksSizeFirstThenTheSha256FromTheStart()
    {
        var data = new byte[3000]; new System.Random(1).NextBytes(data);
        string hash; using (var sha = SHA256.Create()) hash = System.BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        // After Write the stream sits at its end, so the passing check shows VerifyHash reads from
        // the start; the later calls show it rewinds again each time.
        var stream = new MemoryStream(); stream.Write(data, 0, data.Length);
        Package.VerifyHash(stream, 3000, hash);
        // With both size and hash wrong, the size message wins, so length is checked before
        // hashing.
        Assert.Equal("حجم ملف التثبيت غير مطابق. أعد المحاولة.", Assert.Throws<InvalidDataException>(() => Package.VerifyHash(stream, 3001, Hash)).Message);
        Assert.Equal("فشل التحقق من سلامة الملف. لم يتم تشغيله.", Assert.Throws<InvalidDataException>(() => Package.VerifyHash(stream, 3000, Hash)).Message);
    }
}
