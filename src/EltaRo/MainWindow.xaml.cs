/*
 * Runs a patching launcher window. On load it first checks a version file on the server; when a
 * newer launcher is downloaded and its SHA-256 matches, it starts a hidden PowerShell script that
 * swaps the executable and restarts it, then exits. Otherwise it queries the status endpoint to
 * show the online state and player count. It then walks the patch manifest, downloading each file
 * whose local hash differs into the launcher's own folder. Play stays disabled until that manifest
 * pass ends, whether it succeeds or fails, and then launches the game executable from the same
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace CaltaDex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Base address for every endpoint. The ELTARO_SERVER environment variable overrides the
    /// built-in default, and the three URLs below are built from it once when the type initializes,
    /// so a changed variable only takes effect after a restart.
    /// </summary>
    private static readonly string ServerUrl =
        Environment.GetEnvironmentVariable("ELTARO_SERVER") ??
        "https://launcher-server.example";

    private static readonly string StatusUrl =
        ServerUrl + "/launcher-status.php";

    private static readonly string ManifestUrl =
        ServerUrl + "/launcher/manifest.json";

    private static readonly string LauncherVersionUrl =
        ServerUrl + "/launcher/launcher-version.json";

    /// <summary>
    /// One client is shared by every request. A request that runs past 30 seconds surfaces as
    /// TaskCanceledException, which CheckLauncherUpdate treats the same as "no update".
    /// </summary>
    private static readonly HttpClient httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    public MainWindow()
    {
        InitializeComponent();

        LauncherStatus.Text = "EltaRo Launcher hazırlanıyor...";
        ServerStatusText.Text = "Sunucu kontrol ediliyor...";
        OnlinePlayersText.Text = "Online Oyuncu: --";

        // Play stays disabled until CheckForUpdates finishes. The network work is deferred to
        // Loaded so the window appears before anything is awaited.
        PlayButton.IsEnabled = false;
        UpdateProgress.Value = 0;

        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// The launcher self-update runs first. When it returns true the application is already
    /// shutting down, so the status and manifest checks are skipped.
    /// </summary>
    private async void MainWindow_Loaded(
        object sender,
        RoutedEventArgs e)
    {
        var launcherUpdated =
            await CheckLauncherUpdate();

        if (launcherUpdated)
            return;

        await CheckServerStatus();
        await CheckForUpdates();
    }

    /// <summary>
    /// Returns true only when a newer launcher has been downloaded, hash-verified and handed to the
    /// updater. Every other path returns false so startup continues.
    /// </summary>
    private async Task<bool> CheckLauncherUpdate()
    {
        try
        {
            LauncherStatus.Text =
                "Launcher sürümü kontrol ediliyor...";

            var json = await httpClient.GetStringAsync(
                LauncherVersionUrl);

            var info =
                JsonSerializer.Deserialize<LauncherUpdateInfo>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

            // A missing or incomplete version file means no update is offered.
            if (info == null ||
                string.IsNullOrWhiteSpace(info.version) ||
                string.IsNullOrWhiteSpace(info.url))
            {
                return false;
            }

            var currentVersion =
                System.Reflection.Assembly
                    .GetExecutingAssembly()
                    .GetName()
                    .Version ?? new Version(1, 0, 0, 0);

            if (!Version.TryParse(
                    info.version,
                    out var availableVersion) ||
                availableVersion <= currentVersion)
            {
                return false;
            }

            // A newer version listed without a hash is refused with a warning instead of being
            // installed unchecked.
            if (string.IsNullOrWhiteSpace(info.sha256))
            {
                throw new Exception(
                    "Yeni launcher sürümünün SHA-256 değeri tanımlanmamış.");
            }

            var currentExe =
                Environment.ProcessPath;

            if (string.IsNullOrWhiteSpace(currentExe) ||
                !File.Exists(currentExe))
            {
                throw new Exception(
                    "Çalışan launcher EXE yolu bulunamadı.");
            }

            // The download lands beside the running executable with ".new" appended, because the
            // running file cannot be overwritten in place. The updater script moves it over the
            // old file later.
            var newExe =
                currentExe + ".new";

            PlayButton.IsEnabled = false;
            UpdateProgress.Value = 0;

            LauncherStatus.Text =
                $"Yeni launcher v{availableVersion} indiriliyor...";

            await DownloadLauncher(
                info.url,
                newExe);

            var actualSha256 =
                CalculateSHA256(newExe);

            // Convert.ToHexString yields uppercase hex, so the case-insensitive compare lets the
            // version file use lowercase. On a mismatch the downloaded file is deleted before
            // throwing.
            if (!actualSha256.Equals(
                    info.sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(newExe))
                    File.Delete(newExe);

                throw new Exception(
                    "Yeni launcher dosyasının SHA-256 doğrulaması başarısız.");
            }

            UpdateProgress.Value = 100;
            LauncherStatus.Text =
                "Launcher güncelleniyor...";

            // The updater has to start before Shutdown. It waits for this process id to exit
            // before it replaces the file.
            StartLauncherUpdater(
                currentExe,
                newExe);

            Application.Current.Shutdown();

            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Launcher güncellemesi sırasında bir sorun oluştu.\n\n" +
                ex.Message,
                "EltaRo Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }
    }

    /// <summary>
    /// Streams the response to destination in 80 KB chunks. ResponseHeadersRead lets copying start
    /// once the headers arrive rather than after buffering the whole body.
    /// </summary>
    private async Task DownloadLauncher(
        string url,
        string destination)
    {
        using var response =
            await httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead);

        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;

        await using var input =
            await response.Content.ReadAsStreamAsync();

        await using var output =
            new FileStream(
                destination,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                true);

        var buffer = new byte[81920];
        long downloaded = 0;
        int read;

        while ((read = await input.ReadAsync(
                    buffer.AsMemory(0, buffer.Length))) > 0)
        {
            await output.WriteAsync(
                buffer.AsMemory(0, read));

            downloaded += read;

            // Progress is shown only when the server sends a positive Content-Length. For example,
            // 40,960,000 of 81,920,000 bytes gives 50. Without that header the bar keeps its
            // previous value.
            if (total.HasValue && total.Value > 0)
            {
                var percent =
                    (double)downloaded /
                    total.Value * 100;

                UpdateProgress.Value = percent;
                LauncherStatus.Text =
                    $"Launcher indiriliyor... %{percent:0}";
            }
        }
    }

    private void StartLauncherUpdater(
        string currentExe,
        string newExe)
    {
        var pid = Environment.ProcessId;

        // Both paths go inside single-quoted PowerShell literals, where a quote is written as two
        // quotes; for example, C:\It's\a.exe becomes C:\It''s\a.exe.
        var escapedCurrent =
            currentExe.Replace("'", "''");

        var escapedNew =
            newExe.Replace("'", "''");

        // The script waits for this process to exit, pauses briefly, force-moves the .new file
        // over the old executable, then launches it. Wait-Process errors are silenced in case the
        // process has already gone.
        var script =
            $"Wait-Process -Id {pid} -ErrorAction SilentlyContinue; " +
            "Start-Sleep -Milliseconds 700; " +
            $"Move-Item -LiteralPath '{escapedNew}' -Destination '{escapedCurrent}' -Force; " +
            $"Start-Process -FilePath '{escapedCurrent}'";

        // Double quotes in the script are backslash-escaped so the whole script stays a single
        // -Command argument. PowerShell runs hidden, with no console window.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments =
                "-NoProfile -WindowStyle Hidden -ExecutionPolicy Bypass -Command \"" +
                script.Replace("\"", "\\\"") +
                "\"",
            UseShellExecute = false,
            CreateNoWindow = true
        };

        Process.Start(psi);
    }

    /// <summary>
    /// Any failure, whether network, bad JSON or a reply with online false, falls through to the
    /// offline display.
    /// </summary>
    private async Task CheckServerStatus()
    {
        try
        {
            var json = await httpClient.GetStringAsync(
                StatusUrl);

            var info =
                JsonSerializer.Deserialize<ServerInfo>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

            if (info != null && info.online)
            {
                ServerStatusText.Text =
                    "EltaRo Online";

                OnlinePlayersText.Text =
                    $"Online Oyuncu: {info.players}";

                ServerStatusDot.Fill =
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(
                            70, 210, 100));
            }
            else
            {
                SetOffline();
            }
        }
        catch
        {
            SetOffline();
        }
    }

    /// <summary>
    /// Shared by both failure paths of CheckServerStatus. It sets the player count to 0 and turns
    /// the dot red.
    /// </summary>
    private void SetOffline()
    {
        ServerStatusText.Text =
            "EltaRo Offline";

        OnlinePlayersText.Text =
            "Online Oyuncu: 0";

        ServerStatusDot.Fill =
            new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(
                    220, 60, 60));
    }

    /// <summary>
    /// Fetches the manifest and reconciles each listed file under the launcher's folder. Play is
    /// enabled at the end on every path, including the catch, so a failed check does not prevent
    /// launching.
    /// </summary>
    private async Task CheckForUpdates()
    {
        try
        {
            LauncherStatus.Text =
                "Güncellemeler kontrol ediliyor...";

            PlayButton.IsEnabled = false;
            UpdateProgress.Value = 0;

            var json = await httpClient.GetStringAsync(
                ManifestUrl);

            var manifest =
                JsonSerializer.Deserialize<Manifest>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

            // A missing or empty manifest counts as already up to date.
            if (manifest == null ||
                manifest.files == null ||
                manifest.files.Count == 0)
            {
                LauncherStatus.Text =
                    "Güncelleme bulunamadı.";

                UpdateProgress.Value = 100;
                PlayButton.IsEnabled = true;
                return;
            }

            var root = AppContext.BaseDirectory;
            var total = manifest.files.Count;
            var current = 0;

            foreach (var file in manifest.files)
            {
                current++;

                // Manifest paths use forward slashes and are resolved against the base directory.
                // GetFullPath collapses ".." segments, so "../x.dll" resolves outside the root and
                // the check below throws, ending the whole pass.
                var local = Path.GetFullPath(
                    Path.Combine(
                        root,
                        file.path.Replace('/', Path.DirectorySeparatorChar)));

                if (!IsInsideDirectory(root, local))
                {
                    throw new Exception(
                        $"{file.path} dosya yolu oyun klasörünün dışında.");
                }

                var dir = Path.GetDirectoryName(local);

                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                // A file is downloaded when it is missing or its hash differs. Entries without a
                // sha256 are downloaded on every run, since there is nothing to compare, and are
                // not verified afterwards.
                var needsDownload = true;

                if (File.Exists(local) &&
                    !string.IsNullOrWhiteSpace(file.sha256))
                {
                    var hash = CalculateSHA256(local);

                    needsDownload =
                        !hash.Equals(
                            file.sha256,
                            StringComparison.OrdinalIgnoreCase);
                }

                if (needsDownload)
                {
                    await DownloadFile(
                        file.url,
                        local,
                        current,
                        total);

                    // DownloadFile has already moved the file into place by this point. A mismatch
                    // throws, which ends the loop, and the catch below reports it.
                    if (!string.IsNullOrWhiteSpace(file.sha256) &&
                        !CalculateSHA256(local).Equals(
                            file.sha256,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception(
                            $"{file.path} dosyasının SHA-256 doğrulaması başarısız.");
                    }
                }
                else
                {
                    // Skipped files still advance the bar; for example, the 3rd of 4 files sets it
                    // to 75.
                    UpdateProgress.Value =
                        (double)current / total * 100;

                    LauncherStatus.Text =
                        "Dosya güncel: " + file.path;
                }
            }

            UpdateProgress.Value = 100;
            LauncherStatus.Text =
                "EltaRo güncel • Sürüm " +
                manifest.version;

            PlayButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            LauncherStatus.Text =
                "Güncelleme kontrolü başarısız.";

            PlayButton.IsEnabled = true;
            MessageBox.Show(
                "Güncelleme sırasında bir sorun oluştu.\n\n" +
                ex.Message,
                "EltaRo Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes to destination plus ".download" and replaces destination only once the copy
    /// completes, so an interrupted transfer leaves the existing file intact. fileNo is 1-based.
    /// </summary>
    private async Task DownloadFile(
        string url,
        string destination,
        int fileNo,
        int totalFiles)
    {
        using var response =
            await httpClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead);

        response.EnsureSuccessStatusCode();

        var total =
            response.Content.Headers.ContentLength;

        await using var input =
            await response.Content.ReadAsStreamAsync();

        var temp =
            destination + ".download";

        await using var output =
            new FileStream(
                temp,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                true);

        var buffer = new byte[81920];
        long downloaded = 0;
        int read;

        while ((read = await input.ReadAsync(
                    buffer.AsMemory(0, buffer.Length))) > 0)
        {
            await output.WriteAsync(
                buffer.AsMemory(0, read));

            downloaded += read;

            if (total.HasValue && total.Value > 0)
            {
                var filePercent =
                    (double)downloaded /
                    total.Value;

                // Overall progress counts finished files plus the fraction of the current one.
                // File 3 of 4, half done, gives ((3-1)+0.5)/4*100 = 62.5.
                var totalPercent =
                    ((fileNo - 1) + filePercent) /
                    totalFiles *
                    100;

                UpdateProgress.Value =
                    totalPercent;

                LauncherStatus.Text =
                    $"İndiriliyor: {Path.GetFileName(destination)} %{filePercent * 100:0}";
            }
        }

        // The stream is flushed and closed here because it holds the temp file with
        // FileShare.None. The await using would only dispose it at method end, which is after
        // File.Move.
        await output.FlushAsync();
        output.Close();

        // The true argument lets the move overwrite an existing destination.
        File.Move(
            temp,
            destination,
            true);
    }

    /// <summary>
    /// Appending a separator stops prefix matches on sibling folders. A base of C:\Game becomes
    /// C:\Game\, so C:\GameX\a.dll is rejected while C:\Game\a.dll passes. The comparison ignores
    /// case. fullPath must already be absolute and normalized, as CheckForUpdates ensures through
    /// GetFullPath.
    /// </summary>
    private static bool IsInsideDirectory(
        string baseDirectory,
        string fullPath)
    {
        var basePath =
            Path.GetFullPath(baseDirectory);

        if (!Path.EndsInDirectorySeparator(basePath))
            basePath += Path.DirectorySeparatorChar;

        return fullPath.StartsWith(
            basePath,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the whole file and returns its SHA-256 as 64 uppercase hex characters. It throws if
    /// the file cannot be opened.
    /// </summary>
    private string CalculateSHA256(string filePath)
    {
        using var sha =
            SHA256.Create();

        using var stream =
            File.OpenRead(filePath);

        var hash =
            sha.ComputeHash(stream);

        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Launches the game executable from the launcher's own folder, using that folder as the
    /// working directory, then exits. If the executable is missing it warns and stays open.
    /// </summary>
    private void PlayButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        try
        {
            var gameDirectory =
                AppContext.BaseDirectory;

            var wow =
                Path.Combine(
                    gameDirectory,
                    "Wow.exe");

            if (!File.Exists(wow))
            {
                MessageBox.Show(
                    "Wow.exe bulunamadı.\n\n" +
                    "EltaRo Launcher'ı WoW klasörünün içerisinde çalıştırmalısın.",
                    "EltaRo Launcher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            var psi = new ProcessStartInfo
            {
                FileName = wow,
                WorkingDirectory = gameDirectory,
                UseShellExecute = true
            };

            Process.Start(psi);

            // Shutdown runs only after Process.Start returns, so if the start throws, the catch
            // keeps the launcher open.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Oyun başlatılamadı:\n\n" + ex.Message,
                "EltaRo Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Each social button passes a fixed profile address to OpenUrl.
    /// </summary>
    private void YouTubeButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        OpenUrl(
            "https://www.youtube.com/@examplestreamer");
    }

    private void TikTokButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        OpenUrl(
            "https://www.tiktok.com/@examplestreamer");
    }

    private void KickButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        OpenUrl(
            "https://kick.com/examplestreamer");
    }

    /// <summary>
    /// UseShellExecute true hands the URL to the operating system, which opens it in the default
    /// browser. .NET Core defaults this to false, and a URL cannot be started that way. Failures
    /// are shown as a warning.
    /// </summary>
    private void OpenUrl(string url)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };

            Process.Start(psi);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Bağlantı açılamadı:\n\n" + ex.Message,
                "EltaRo Launcher",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void CloseButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Exits at once, without waiting for any download still in progress.
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Property names are lowercase to mirror the JSON keys, and deserialization is
    /// case-insensitive as well.
    /// </summary>
    public class ServerInfo
    {
        public bool online { get; set; }
        public int players { get; set; }
    }

    /// <summary>
    /// version is only used in the final status text. files defaults to an empty list, but a JSON
    /// null overrides that default, hence the null check in CheckForUpdates.
    /// </summary>
    public class Manifest
    {
        public string version { get; set; } = "";
        public List<PatchFile> files { get; set; } =
            new List<PatchFile>();
    }

    /// <summary>
    /// path is relative to the launcher's folder and uses forward slashes. An empty sha256 disables
    /// both the skip check and post-download verification.
    /// </summary>
    public class PatchFile
    {
        public string path { get; set; } = "";
        public string url { get; set; } = "";
        public string sha256 { get; set; } = "";
    }

    /// <summary>
    /// Read from the launcher version file. version must parse with Version.TryParse or no update
    /// is offered.
    /// </summary>
    public class LauncherUpdateInfo
    {
        public string version { get; set; } = "";
        public string url { get; set; } = "";
        public string sha256 { get; set; } = "";
    }
}
