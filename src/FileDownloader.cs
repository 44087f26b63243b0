/*
 * Streams an HTTP GET response to disk and places downloads in a "launcher" folder beside the
 * running executable. DownloadToLauncherAsync has DownloadAsync write to a ".download" temp path.
 * It renames that file to the final name only after the copy completes, so a failed or cancelled
 * transfer never leaves a partial file under the final name.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

public static class FileDownloader
{
    private static readonly HttpClient Http = new HttpClient();

    public static async Task DownloadAsync(string url, string outputPath, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);

        // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk rather
        // than buffered in memory.
        using var response = await Http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct);

        response.EnsureSuccessStatusCode();

        await using var input =
            await response.Content.ReadAsStreamAsync(ct);

        await using var output =
            new FileStream(
                outputPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true);

        await input.CopyToAsync(output, ct);
    }

    public static async Task DownloadToLauncherAsync(
        string url,
        string fileName,
        CancellationToken ct = default)
    {
        string baseDir = AppContext.BaseDirectory;
        string launcherDir = Path.Combine(baseDir, "launcher");
        Directory.CreateDirectory(launcherDir);

        // Keeps only the last path segment, so "x/y.exe" becomes "y.exe" inside the launcher
        // folder.
        fileName = Path.GetFileName(fileName);

        string finalPath = Path.Combine(launcherDir, fileName);
        string tempPath = finalPath + ".download";

        try
        {
            await DownloadAsync(url, tempPath, ct);

            // Защита от частично скачанного файла
            File.Move(tempPath, finalPath, overwrite: true);
        }
        catch
        {
            // The temp file is removed best-effort, and its delete error is swallowed so that the
            // original exception is what gets rethrown.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch { }
            }

            throw;
        }
    }
}
