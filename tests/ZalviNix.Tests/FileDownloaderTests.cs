/*
 * Tests a static file downloader against the local test server. A plain download must write the
 * served bytes to the given path. Downloads into the launcher folder must keep only the last
 * segment of the name and write through a ".download" file. On a 404 or a broken connection they
 * must remove that file and leave any existing target untouched. All launcher-folder tests share
 * one folder beside the test binaries, so each one deletes its file in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ZalviNix.Tests {

  public class FileDownloaderTests
  {
    private static readonly string LauncherDir = Path.Combine(AppContext.BaseDirectory, "launcher");

    [Fact]
    public async Task DownloadAsyncWritesServedBytes()
    {
        var body = Encoding.UTF8.GetBytes("содержимое файла");
        // GetTempFileName creates an empty file, so the download has to overwrite an existing
        // file.
        string path = Path.GetTempFileName();
        try
        {
            using var server = new TestServer(new Dictionary<string, byte[]> { ["file.bin"] = body });

            await FileDownloader.DownloadAsync(server.BaseUrl + "file.bin", path, CancellationToken.None);

            Assert.Equal(body, File.ReadAllBytes(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task DownloadToLauncherDropsFolderPartOfName()
    {
        var body = Encoding.UTF8.GetBytes("инструмент");
        string finalPath = Path.Combine(LauncherDir, "tool.bin");
        try
        {
            using var server = new TestServer(new Dictionary<string, byte[]> { ["tool.bin"] = body });

            // The folder parts "sub/dir/" must be dropped: the file lands as launcher/tool.bin,
            // and no "sub" folder is created.
            await FileDownloader.DownloadToLauncherAsync(server.BaseUrl + "tool.bin", "sub/dir/tool.bin");

            Assert.Equal(body, File.ReadAllBytes(finalPath));
            Assert.False(File.Exists(finalPath + ".download"));
            Assert.False(Directory.Exists(Path.Combine(LauncherDir, "sub")));
        }
        finally
        {
            File.Delete(finalPath);
        }
    }

    [Fact]
    public async Task FailedDownloadToLauncherLeavesNoTempAndKeepsExistingFile()
    {
        // The folder may not exist yet, and the old file is written before any download creates
        // it.
        Directory.CreateDirectory(LauncherDir);
        string finalPath = Path.Combine(LauncherDir, "kept.bin");
        File.WriteAllText(finalPath, "старый файл");
        try
        {
            // 404: ошибка до начала записи
            using (var server = new TestServer(new Dictionary<string, byte[]>()))
            {
                // The 404 arrives before any body bytes, so the test checks that failure happens
                // before the existing file is touched.
                await Assert.ThrowsAsync<HttpRequestException>(
                    () => FileDownloader.DownloadToLauncherAsync(server.BaseUrl + "kept.bin", "kept.bin"));
            }
            Assert.False(File.Exists(finalPath + ".download"));
            Assert.Equal("старый файл", File.ReadAllText(finalPath));

            // обрыв посреди файла: частично скачанный .download удаляется
            var body = new byte[300_000];
            // With truncate, the server sends 150,000 of the 300,000 bytes and aborts.
            // ThrowsAnyAsync accepts any IOException subtype the broken read raises.
            using (var server = new TestServer(new Dictionary<string, byte[]> { ["kept.bin"] = body }, truncate: true))
            {
                await Assert.ThrowsAnyAsync<IOException>(
                    () => FileDownloader.DownloadToLauncherAsync(server.BaseUrl + "kept.bin", "kept.bin"));
            }
            Assert.False(File.Exists(finalPath + ".download"));
            Assert.Equal("старый файл", File.ReadAllText(finalPath));
        }
        finally
        {
            File.Delete(finalPath);
        }
    }
  }
}
