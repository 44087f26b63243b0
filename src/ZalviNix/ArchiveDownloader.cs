/*
 * Downloads a zip into the target directory as "update.zip", extracts it over the existing
 * contents and then deletes the archive. It reports progress through an optional callback. The
 * reported fraction runs from 0 to 0.9 during the download, is set to 0.9 before extraction and to
 * 1.0 after it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZalviNix {

  public class ArchiveDownloader
  {
    private readonly string url;
    private readonly string targetDirectory;
    private static readonly HttpClient Http = new HttpClient();

    /// <summary>
    /// Receives fractions from 0 to 1; every call is null-conditional, so leaving it unset is
    /// allowed.
    /// </summary>
    public Action<double>? progressCallback;

    public ArchiveDownloader(string url, string targetDirectory)
    {
        this.targetDirectory = targetDirectory;
        this.url = url;
    }

    public async Task DownloadAndExtractAsync(CancellationToken ct = default)
    {
        // Создаём папку, если её нет
        Directory.CreateDirectory(targetDirectory);

        // Путь временного zip-файла
        string tempZipPath = Path.Combine(targetDirectory, "update.zip");

        // Скачивание файла
        using (var response = await Http.GetAsync(
                   url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();

            // Null when the server sends no length; download progress is then not reported and the
            // value jumps to 0.9 after the loop.
            long? totalBytes = response.Content.Headers.ContentLength;

            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = new FileStream(
                tempZipPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                useAsync: true);

            var buffer = new byte[81920];
            long readBytes = 0;

            while (true)
            {
                int read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                // A read of 0 bytes marks the end of the response stream.
                if (read <= 0)
                    break;

                await output.WriteAsync(buffer.AsMemory(0, read), ct);

                readBytes += read;

                if (totalBytes.HasValue)
                {
                    // Example: 8192000 of 16384000 bytes gives 0.5, reported as 0.45.
                    double progress = (double)readBytes / totalBytes.Value;   // 0..1

                    progressCallback?.Invoke(progress * 0.9);                 // 0..0.9 под скачивание
                }
            }
        }

        // Распаковка архива
        progressCallback?.Invoke(0.9);

        // Runs after the using block has disposed the output stream, so the zip is flushed and no
        // longer locked when it is read.
        ZipFile.ExtractToDirectory(tempZipPath, targetDirectory, overwriteFiles: true);

        progressCallback?.Invoke(1.0);

        // Удаляем временный zip
        try
        {
            // A failed delete leaves update.zip behind, but the extracted files are already in
            // place.
            File.Delete(tempZipPath);
        }
        catch
        {
            // ignore
        }
    }

  }
}
