/*
 * Tests an archive downloader that fetches a zip from the local test server, unpacks it into a
 * per-test temporary directory and reports fractional progress. Each test builds its own server
 * and downloader. The first test requires that existing files are overwritten, the archive is not
 * left behind, and progress rises without dropping. The second requires a 404 to throw and leave
 * the directory empty. Dispose deletes the directory after each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ZalviNix.Tests {

  public class ArchiveDownloaderTests : IDisposable
  {
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own fresh directory name.
    /// </summary>
    private readonly string target = Path.Combine(Path.GetTempPath(), "zalvinix-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(target))
            Directory.Delete(target, recursive: true);
    }

    private static byte[] MakeZip(Dictionary<string, byte[]> entries)
    {
        using var memory = new MemoryStream();
        // The inner block must close the ZipArchive before ToArray, because disposing it is what
        // writes the zip's closing records to the stream.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                using var stream = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                stream.Write(content);
            }
        }
        return memory.ToArray();
    }

    [Fact]
    public async Task DownloadsUnpacksOverwritingAndReportsProgress()
    {
        // Seed 1 makes the content repeatable, and 300,000 bytes gives the download enough size
        // for the progress checks below.
        var launcher = new byte[300_000];
        new Random(1).NextBytes(launcher);
        var zip = MakeZip(new Dictionary<string, byte[]>
        {
            ["OBNOVELLauncher.exe"] = launcher,
            ["data/readme.txt"] = Encoding.UTF8.GetBytes("новая версия"),
        });
        Directory.CreateDirectory(target);
        // The old, different content must be replaced by the archive's bytes.
        File.WriteAllText(Path.Combine(target, "OBNOVELLauncher.exe"), "старая версия");

        using var server = new TestServer(new Dictionary<string, byte[]> { ["update.zip"] = zip });
        var progress = new List<double>();
        var dl = new ArchiveDownloader(server.BaseUrl + "update.zip", target);
        dl.progressCallback += progress.Add;

        await dl.DownloadAndExtractAsync();

        Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(target, "OBNOVELLauncher.exe")));
        Assert.Equal("новая версия", File.ReadAllText(Path.Combine(target, "data", "readme.txt")));
        Assert.False(File.Exists(Path.Combine(target, "update.zip")));

        // The progress rules: more than three reports, none lower than the one before, a first
        // value under 0.9, and a last pair of exactly 0.9 then 1.0.
        Assert.True(progress.Count > 3);
        for (int i = 1; i < progress.Count; i++)
            Assert.True(progress[i] >= progress[i - 1], $"прогресс уменьшился: {progress[i - 1]} → {progress[i]}");
        Assert.True(progress[0] < 0.9);
        Assert.Equal(new[] { 0.9, 1.0 }, progress.GetRange(progress.Count - 2, 2));
    }

    [Fact]
    public async Task MissingArchiveThrowsAndUnpacksNothing()
    {
        using var server = new TestServer(new Dictionary<string, byte[]>());
        var dl = new ArchiveDownloader(server.BaseUrl + "update.zip", target);

        await Assert.ThrowsAsync<HttpRequestException>(() => dl.DownloadAndExtractAsync());

        // GetFileSystemEntries throws if the directory does not exist, so this also requires
        // target to exist after the failed call.
        Assert.Empty(Directory.GetFileSystemEntries(target));
    }
  }
}
