/*
 * Tests the update path without a network. It covers parsing the release instructions JSON,
 * reading the version resource out of an installer through ranged reads, and deciding when a check
 * or a mandatory retry is due. It also covers a source that finds candidates by ranges and
 * downloads only an installer whose hash matches. Installer builds a minimal PE32 image in memory
 * and Ranges serves slices of it, so the reader gets the same bytes it would get over HTTP. Server
 * plays the update hosts.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using RalviTia.Updates;

namespace RalviTia.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("ralvitia-update-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    // A PE32 file with one .rsrc section holding a version resource, padded to 4 KiB.
    private static byte[] Installer(Version version, string product)
    {
        // At 0x3C sits the offset 0x40 of the PE header. That header gives machine 0x14C, one
        // section and a 224-byte optional header, which starts at 0x58 with the PE32 magic 0x10B.
        var pe = new byte[4096];
        "MZ"u8.CopyTo(pe);
        BitConverter.TryWriteBytes(pe.AsSpan(0x3C), 0x40);
        "PE\0\0"u8.CopyTo(pe.AsSpan(0x40));
        BitConverter.TryWriteBytes(pe.AsSpan(0x44), (ushort)0x14C);
        BitConverter.TryWriteBytes(pe.AsSpan(0x46), (ushort)1);
        BitConverter.TryWriteBytes(pe.AsSpan(0x54), (ushort)224);
        BitConverter.TryWriteBytes(pe.AsSpan(0x58), (ushort)0x10B);
        // Builds VS_VERSION_INFO: a 6-byte header left zero, its key, 2 bytes of padding to a
        // 4-byte boundary, then the fixed info. The fixed-info signature therefore sits 40 bytes
        // into info.
        var info = new List<byte>();
        info.AddRange(new byte[6]);
        info.AddRange(Encoding.Unicode.GetBytes("VS_VERSION_INFO\0"));
        info.AddRange(new byte[2]);
        var fixedInfo = new byte[52];
        BitConverter.TryWriteBytes(fixedInfo.AsSpan(0), 0xFEEF04BD);
        // For 3.9.5 the two file-version words become 0x00030009 and 0x00050000, with revision
        // zero.
        BitConverter.TryWriteBytes(fixedInfo.AsSpan(8), (uint)(version.Major << 16 | version.Minor));
        BitConverter.TryWriteBytes(fixedInfo.AsSpan(12), (uint)(version.Build << 16));
        info.AddRange(fixedInfo);
        // A string entry with its own zeroed header follows, holding ProductName and the product
        // text.
        info.AddRange(new byte[6]);
        info.AddRange(Encoding.Unicode.GetBytes("ProductName\0"));
        info.AddRange(new byte[2]);
        info.AddRange(Encoding.Unicode.GetBytes(product + "\0"));
        var resources = new byte[0x58 + info.Count];
        // Writes a resource directory with one id entry: a 16-byte header and an 8-byte entry, 24
        // bytes in all, so the next directories sit at 0x18 and 0x30. The high bit of target marks
        // a subdirectory.
        void Directory(int at, uint id, uint target)
        {
            BitConverter.TryWriteBytes(resources.AsSpan(at + 14), (ushort)1);
            BitConverter.TryWriteBytes(resources.AsSpan(at + 16), id);
            BitConverter.TryWriteBytes(resources.AsSpan(at + 20), target);
        }
        // The tree runs type 16 (version), id 1, language 0x409 to a data entry at 0x48. Its RVA
        // 0x1058 is the section's 0x1000 plus the 0x58 where info is copied.
        Directory(0, 16, 0x80000018);
        Directory(0x18, 1, 0x80000030);
        Directory(0x30, 0x409, 0x48);
        BitConverter.TryWriteBytes(resources.AsSpan(0x48), 0x1058u);
        BitConverter.TryWriteBytes(resources.AsSpan(0x4C), (uint)info.Count);
        info.CopyTo(resources, 0x58);
        // The resource entry of the data directories sits 112 bytes into the optional header. The
        // section header follows that header and maps RVA 0x1000 to file offset 0x200, where the
        // resources are copied.
        BitConverter.TryWriteBytes(pe.AsSpan(0x58 + 112), 0x1000u);
        BitConverter.TryWriteBytes(pe.AsSpan(0x58 + 116), (uint)resources.Length);
        int section = 0x58 + 224;
        ".rsrc"u8.CopyTo(pe.AsSpan(section));
        BitConverter.TryWriteBytes(pe.AsSpan(section + 8), (uint)resources.Length);
        BitConverter.TryWriteBytes(pe.AsSpan(section + 12), 0x1000u);
        BitConverter.TryWriteBytes(pe.AsSpan(section + 16), (uint)resources.Length);
        BitConverter.TryWriteBytes(pe.AsSpan(section + 20), 0x200u);
        resources.CopyTo(pe, 0x200);
        return pe;
    }

    /// <summary>
    /// Returns count bytes from offset, cut short at the end of the file; the token is ignored.
    /// </summary>
    private static Func<long, int, CancellationToken, Task<byte[]>> Ranges(byte[] file)
        => (offset, count, _) => Task.FromResult(file.AsSpan((int)offset, (int)Math.Min(count, file.Length - offset)).ToArray());

    /// <summary>
    /// Mandatory is inserted as raw JSON, so a test can pass a string token instead of a boolean.
    /// </summary>
    private static byte[] Release(string version, long length, string sha, string mandatory = "true")
        => Encoding.UTF8.GetBytes($"{{\"Version\":\"{version}\",\"Length\":{length},\"Sha256\":\"{sha}\",\"Mandatory\":{mandatory}}}");

    [Fact]
    public void ReleaseInstructionsAreParsedOrRefused()
    {
        var sha = new string('a', 64);
        // The hash comes back upper-cased, and Mandatory is false when absent. Refused are a
        // two-part version, a length of 10, a short hash, a string Mandatory, an array, truncated
        // JSON and one byte over MaximumSize.
        var release = UpdateRelease.Parse(Release("3.9.5", 4096, sha));
        Assert.Equal((new Version(3, 9, 5), 4096L, sha.ToUpperInvariant(), true), (release.Version, release.Length, release.Sha256, release.Mandatory));
        Assert.False(UpdateRelease.Parse(Encoding.UTF8.GetBytes($"{{\"Version\":\"3.9.5\",\"Length\":4096,\"Sha256\":\"{sha}\"}}")).Mandatory);
        foreach (var bad in new[] { Release("3.9", 4096, sha), Release("3.9.5", 10, sha), Release("3.9.5", 4096, "abc"),
                     Release("3.9.5", 4096, sha, "\"sim\""), "[]"u8.ToArray(), "{"u8.ToArray(), new byte[UpdateRelease.MaximumSize + 1] })
            Assert.Throws<InvalidDataException>(() => UpdateRelease.Parse(bad));
    }

    [Fact]
    public async Task VersionIsReadFromTheInstallersResource()
    {
        var file = Installer(new Version(3, 9, 5), "RalviTia WinFsp");
        var version = await InstallerVersionReader.ReadAsync(Ranges(file), default);
        Assert.Equal((new Version(3, 9, 5), "RalviTia WinFsp"), (version.Version, version.ProductName));
        // Info starts 0x58 into the resources at file offset 0x200, so this zeroes the first byte
        // of the 0xFEEF04BD signature and reading fails. A blank file has no PE header at all.
        file[0x200 + 0x58 + 40] = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => InstallerVersionReader.ReadAsync(Ranges(file), default));
        await Assert.ThrowsAsync<InvalidDataException>(() => InstallerVersionReader.ReadAsync(Ranges(new byte[4096]), default));
    }

    [Fact]
    public void ChecksAreDueByFrequencyRetryAndMandatorySpacing()
    {
        // Manual is never due on its own. OnStartup is due right after a check only when the
        // fourth argument is true. Daily is due when never checked or after 24 hours, but not
        // after 23. Weekly is not due after 6 days even with that flag, and a last check in the
        // future makes Monthly due.
        var now = DateTimeOffset.UtcNow;
        Assert.False(UpdateSchedule.Due(UpdateFrequency.Manual, null, now, true));
        Assert.True(UpdateSchedule.Due(UpdateFrequency.OnStartup, now, now, true));
        Assert.False(UpdateSchedule.Due(UpdateFrequency.OnStartup, null, now, false));
        Assert.True(UpdateSchedule.Due(UpdateFrequency.Daily, null, now, false));
        Assert.False(UpdateSchedule.Due(UpdateFrequency.Daily, now.AddHours(-23), now, false));
        Assert.True(UpdateSchedule.Due(UpdateFrequency.Daily, now.AddHours(-24), now, false));
        Assert.False(UpdateSchedule.Due(UpdateFrequency.Weekly, now.AddDays(-6), now, true));
        Assert.True(UpdateSchedule.Due(UpdateFrequency.Monthly, now.AddDays(1), now, false));
        // From a 31st, 27 days is too soon and 28 days is due because the next month is shorter. A
        // check on the first of a month is not yet due on the 31st of that month.
        var january31 = new DateTimeOffset(2026, 1, 31, 12, 0, 0, TimeSpan.Zero);
        Assert.False(UpdateSchedule.Due(UpdateFrequency.Monthly, january31, january31.AddDays(27), false));
        Assert.True(UpdateSchedule.Due(UpdateFrequency.Monthly, january31, january31.AddDays(28), false));
        Assert.False(UpdateSchedule.Due(UpdateFrequency.Monthly, january31.AddMonths(1).AddDays(1), january31.AddMonths(2), false));
        // A failure under an hour old blocks a check that is otherwise due. One an hour old makes
        // Daily due even right after a check, but never makes Manual due. A pending mandatory
        // update makes even Manual due after an hour but not after 30 minutes. Mandatory attempts
        // are due at once and then 30 minutes apart.
        Assert.False(UpdateSchedule.Due(UpdateFrequency.Daily, null, now, true, failed: now.AddMinutes(-59)));
        Assert.True(UpdateSchedule.Due(UpdateFrequency.Daily, now, now, false, failed: now.AddHours(-1)));
        Assert.False(UpdateSchedule.Due(UpdateFrequency.Manual, now.AddDays(-9), now, false, failed: now.AddHours(-2)));
        Assert.True(UpdateSchedule.Due(UpdateFrequency.Manual, now.AddHours(-1), now, false, mandatoryPending: true));
        Assert.False(UpdateSchedule.Due(UpdateFrequency.Manual, now.AddMinutes(-30), now, false, mandatoryPending: true));
        Assert.True(UpdateSchedule.MandatoryAttemptDue(null, now));
        Assert.False(UpdateSchedule.MandatoryAttemptDue(now.AddMinutes(-29), now));
        Assert.True(UpdateSchedule.MandatoryAttemptDue(now.AddMinutes(-30), now));
    }

    [Fact]
    public async Task SourceChecksByRangesAndDownloadsOnlyTheVerifiedInstaller()
    {
        // The metadata carries the installer's real length and hash, so the first source is
        // consistent.
        var file = Installer(new Version(3, 9, 5), "RalviTia WinFsp");
        var handler = new Server(file, Release("3.9.5", file.Length, Convert.ToHexString(SHA256.HashData(file))));
        using var source = new InstallerUpdateSource(handler, root);
        var probe = await source.CheckAsync(new Version(3, 9, 4), default);
        // One source responds and one fails, the second being redirected off the allowed hosts.
        // The candidate was read by ranges, and a current version of 3.9.5 gets no candidate.
        Assert.Equal((1, 1), (probe.Responding, probe.Failed));
        Assert.Equal((new Version(3, 9, 5), file.Length, true), (probe.Candidate!.Version, probe.Candidate.Length, probe.Candidate.Mandatory));
        Assert.True(handler.Ranges > 0);
        Assert.Null((await source.CheckAsync(new Version(3, 9, 5), default)).Candidate);

        var downloaded = await source.DownloadAsync(probe.Candidate, null, default);
        Assert.Equal(file, File.ReadAllBytes(downloaded.Path));

        // With a wrong hash the check still offers a candidate, but the download throws
        // IOException. Metadata announcing 3.9.6 while the installer's resource says 3.9.5 makes
        // the check itself throw.
        handler.Metadata = Release("3.9.5", file.Length, new string('0', 64));
        var tampered = (await source.CheckAsync(new Version(3, 9, 4), default)).Candidate!;
        await Assert.ThrowsAsync<IOException>(() => source.DownloadAsync(tampered, null, default));
        handler.Metadata = Release("3.9.6", file.Length, new string('0', 64));
        await Assert.ThrowsAsync<HttpRequestException>(() => source.CheckAsync(new Version(3, 9, 4), default));
    }

    // The first source serves byte ranges and its instructions; the second redirects off the allowed hosts.
    private sealed class Server(byte[] file, byte[] metadata) : HttpMessageHandler
    {
        public byte[] Metadata = metadata;
        public int Ranges;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Any host except the first source is answered with a redirect to an outside host.
            var uri = request.RequestUri!;
            if (uri.Host != InstallerUpdateSource.Sources[0].Host)
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Redirect) { Headers = { Location = new Uri("https://elsewhere.example/setup.exe") } });
            if (uri.AbsolutePath.EndsWith(".json"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Metadata) });
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(file) };
            // Only a single range with both ends is served as partial content. The end is
            // inclusive, hence to + 1, and Content-Range reports the full length. Other file
            // requests get the whole file.
            if (request.Headers.Range?.Ranges.Single() is { From: long from, To: long to })
            {
                Ranges++;
                response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(file[(int)from..(int)(to + 1)]) };
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, file.Length);
            }
            // Every installer response carries the same ETag, whole or partial.
            response.Headers.ETag = new EntityTagHeaderValue("\"v1\"");
            return Task.FromResult(response);
        }
    }
}
