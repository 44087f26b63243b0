/*
 * Updater window that, once loaded, compares a local version.txt with a remote XML manifest. It
 * either starts the launcher executable at once, or first downloads and extracts the new archive
 * into the launcher folder, saves the new version and then starts it. An exception anywhere in a
 * pass shows its message, waits five seconds and repeats the whole check. UI changes go through
 * helpers that marshal via Dispatcher.Invoke, so the download progress callback can call them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace ZalviNix
{
    public partial class MainWindow : Window
    {
        private readonly HttpClient _http = new HttpClient();

        public MainWindow()
        {
            InitializeComponent();
            // The update check starts only after the window has loaded, so the first status
            // message is visible.
            Loaded += async (_, __) => await OnLoaded();
        }

        private async Task OnLoaded()
        {
            var baseDir = AppContext.BaseDirectory;
            var launcherDir = Path.Combine(baseDir, "launcher");
            var versionFile = Path.Combine(baseDir, "version.txt");

            // Убедимся, что папка launcher есть
            Directory.CreateDirectory(launcherDir);

            // Each iteration is one full check-and-update attempt; only the two launch branches
            // break out, while errors fall to the catch and loop again.
            while (true)
            {
                try
                {
                    SetStatus("Подключение к серверу обновлений...");
                    SetIndeterminate(true);

                    // Читаем локальную версию
                    string currentVersion = "";
                    // A missing file leaves currentVersion empty, which never counts as up to
                    // date, so the first run always downloads.
                    if (File.Exists(versionFile))
                        currentVersion = File.ReadAllText(versionFile, Encoding.UTF8).Trim();

                    // Загружаем XML
                    var xmlContent = await _http.GetStringAsync(
                        "https://updates.example/releases/lastest/launcher-update.xml");

                    var doc = XDocument.Parse(xmlContent);
                    var item = doc.Root ?? throw new Exception("Некорректный XML: нет корневого элемента <item>");

                    // A missing child element makes the ! dereference throw, and bool.Parse throws
                    // on anything but true or false; the catch below handles both.
                    string version = item.Element("version")!.Value.Trim();
                    string url = item.Element("url")!.Value.Trim();
                    bool mandatory = bool.Parse(item.Element("mandatory")!.Value.Trim());
                    string changes = item.Element("changelog")!.Value.Trim();

                    SetUrl($"Версия: {currentVersion} → {version}");

                    // Проверяем актуальность
                    if (currentVersion == version && !string.IsNullOrWhiteSpace(currentVersion))
                    {
                        SetStatus("Последняя версия установлена. Запуск...");
                        SetIndeterminate(false);
                        SetProgress(100);
                        await Task.Delay(1000);
                        LaunchLauncherAndExit(launcherDir);
                        break;
                    }

                    // Скачиваем обновление
                    SetStatus("Скачивание обновления...");
                    SetIndeterminate(false);
                    SetProgress(0);

                    var cts = new System.Threading.CancellationTokenSource();

                    // Скачиваем и распаковываем в папку launcher
                    var dl = new ArchiveDownloader(url, launcherDir);

                    // The 0..1 fraction is scaled to percent, e.g. 0.45 becomes 45.
                    dl.progressCallback += (progress) =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            SetProgress(progress * 100);
                        });
                    };

                    // version.txt is written only after this returns, so an interrupted download
                    // or extraction is retried on the next start.
                    await dl.DownloadAndExtractAsync(cts.Token);

                    // Сохраняем новую версию
                    File.WriteAllText(versionFile, version, Encoding.UTF8);

                    SetStatus("Обновление завершено. Запуск...");
                    SetProgress(100);
                    await Task.Delay(800);

                    LaunchLauncherAndExit(launcherDir);
                    break;
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        SetIndeterminate(true);
                        SetStatus("Ошибка. Повторная попытка через 5 сек...");
                        // The exception text replaces the version line until the next pass
                        // rewrites it.
                        SetUrl(ex.Message);
                    });
                    // After the pause the loop reruns from the top, re-reading version.txt and the
                    // manifest.
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
        }

        // ---------- UI Helpers ----------

        private void SetStatus(string text)
        {
            Dispatcher.Invoke(() =>
            {
                // Status text is always shown upper-cased.
                StatusRun.Text = text.ToUpper();
            });
        }

        private void SetUrl(string text)
        {
            Dispatcher.Invoke(() =>
            {
                UrlText.Text = text;
            });
        }

        private void SetProgress(double value)
        {
            Dispatcher.Invoke(() =>
            {
                // Clamps to 0..100; e.g. 45 shows "45%" and a fill width of 0.45 * 1044 = 469.8.
                double v = Math.Max(0, Math.Min(100, value));
                PercentRun.Text = $"{v:F0}%";

                double maxWidth = 1044; // ширина контейнера для прогресса
                ProgressFill.Width = (v / 100.0) * maxWidth;
            });
        }

        private void SetIndeterminate(bool isIndeterminate)
        {
            // Only true has an effect, resetting the bar to 0; false keeps the current progress.
            if (isIndeterminate)
            {
                // Держим 0%
                SetProgress(0);
            }
        }

        // ---------- Launch launcher ----------

        private void LaunchLauncherAndExit(string launcherDir)
        {
            // OBNOVELLauncher.exe ожидается в корне папки launcher
            var exePath = Path.Combine(launcherDir, "OBNOVELLauncher.exe");

            // When the executable is missing, the method returns without shutting down, and the
            // caller's break then leaves the window open with no further retries.
            if (!File.Exists(exePath))
            {
                MessageBox.Show(this, $"Обновление выполнено, но файл OBNOVELLauncher.exe не найден.\nПроверьте содержимое папки launcher.",
                    "Ошибка запуска", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The working directory is the launcher folder, so relative paths used by the started
            // program resolve there.
            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = launcherDir,
                UseShellExecute = true
            });

            // ВАЖНО: закрываем Updater целиком
            System.Windows.Application.Current.Shutdown();
        }

        // ---------- Custom window buttons ----------

        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a left press starts dragging the borderless window.
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
                return;

            try
            {
                DragMove();
            }
            catch
            {
                // перетаскивание может упасть, если окно не в нормальном состоянии — игнорируем
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application, not just this window.
            System.Windows.Application.Current.Shutdown();
        }


    }
}
