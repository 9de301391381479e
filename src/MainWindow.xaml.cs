/*
 * Drives a single-window installer that installs or uninstalls a launcher and its updater under a
 * fixed Program Files root, with a button that switches between the two modes. The action button
 * sets the isInstalling latch and runs InstallCore or UninstallCore on a worker thread; both push
 * progress to the window through Report, which marshals onto the dispatcher. Install refuses to
 * start while processes from the root are running, downloads each zip into a fresh temp folder,
 * stages it beside its target and swaps it in with rollback, then checks the executables and
 * creates shortcuts. Uninstall turns each failure into a warning instead of stopping, and deletes
 * only paths that pass the root, data-folder or game-folder checks.
 */
using System.Diagnostics;
using System.Collections.Generic;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Installer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every install-side path is checked against this root by EnsureInsideInstallRoot, and the
    /// uninstall deletion check also starts from it, so changing it moves the whole boundary of
    /// what may be written or removed.
    /// </summary>
    private const string InstallRoot = @"C:\Program Files\DalredorLauncher";
    private const string ApiBaseUrl = "https://launcher-api.example/DalredorGamesLauncherApiRepo/";
    private const string PackageBaseUrl = "https://launcher-api.example/DalredorGamesLauncherApiRepo/Games/";
    private const string LauncherPackageUrl = PackageBaseUrl + "Launcher.zip";
    private const string UpdaterPackageUrl = PackageBaseUrl + "Updater.zip";
    /// <summary>
    /// Per-user local data folder. Uninstall deletes it as a whole, and the install-settings.json
    /// inside it is read to locate game folders.
    /// </summary>
    private static readonly string LauncherDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalredorGamesLauncher");
    /// <summary>
    /// The leading asterisk makes icacls read this as a SID rather than an account name, so the
    /// grant does not depend on the group's localized display name.
    /// </summary>
    private const string BuiltinUsersSid = "*S-1-5-32-545";
    /// <summary>
    /// Shared by the manifest request and the package download. The timeout applies to each request
    /// sent through this client.
    /// </summary>
    private static readonly HttpClient DownloadHttp = new()
    {
        Timeout = TimeSpan.FromMinutes(45)
    };
    private readonly string launcherDir = Path.Combine(InstallRoot, "Launcher");
    private readonly string updaterDir = Path.Combine(InstallRoot, "Updater");
    private readonly string gamesDir = Path.Combine(InstallRoot, "Games");
    private readonly string installSettingsPath = Path.Combine(LauncherDataDir, "install-settings.json");
    /// <summary>
    /// Latch set when an operation starts. It blocks re-entry, mode switching and closing, and it
    /// is cleared only on failure because success ends the application.
    /// </summary>
    private bool isInstalling;
    /// <summary>
    /// Selects which core routine the action button runs and which texts ApplyMode shows.
    /// </summary>
    private bool isUninstallMode;

    public MainWindow()
    {
        InitializeComponent();
        // Hooked here so that any close request, including Alt+F4 or Close(), is cancelled while
        // isInstalling is set.
        Closing += MainWindow_Closing;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        InstallPathText.Text = InstallRoot;
        ApplyMode();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove throws unless the left button is pressed, which is why other buttons are
            // filtered out.
            DragMove();
        }
    }

    /// <summary>
    /// Exceptions from the worker run are caught below, shown in the status area, and the button is
    /// relabelled so the user can retry.
    /// </summary>
    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (isInstalling)
        {
            return;
        }

        isInstalling = true;
        SetBusy(true);

        try
        {
            if (isUninstallMode)
            {
                // Runs on the thread pool so the window keeps repainting. The returned warnings
                // choose between the clean and the partial message, and at most five warnings are
                // shown.
                var result = await Task.Run(UninstallCore);
                Report(
                    100,
                    result.Warnings.Count == 0 ? "Uninstalled" : "Uninstalled with warnings",
                    result.Warnings.Count == 0
                        ? "Dalredor Games Launcher, updater, games, shortcuts, and local data were removed."
                        : "Uninstall finished with warnings:\n" + string.Join("\n", result.Warnings.Take(5)));
                // Short pause so the final message stays visible before shutdown.
                await Task.Delay(1600);
            }
            else
            {
                await Task.Run(InstallCore);
                Report(100, "Installed", "Starting Dalredor Games Launcher...");
                // Runs on the UI thread after InstallCore has returned, so ValidateInstalledFiles
                // has already confirmed the launcher executable exists.
                await Dispatcher.InvokeAsync(StartLauncher);
                await Task.Delay(900);
            }

            // Reached only on success. isInstalling stays true, so nothing can be clicked or
            // closed while the application shuts down.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Report(100, isUninstallMode ? "Uninstall failed" : "Install failed", ex.Message);
            InstallButton.Content = isUninstallMode ? "TRY UNINSTALL AGAIN" : "TRY AGAIN";
            // Re-enables the controls and clears the latch so the user can retry or switch mode.
            SetBusy(false);
            isInstalling = false;
        }
    }

    private void ModeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        if (isInstalling)
        {
            return;
        }

        isUninstallMode = !isUninstallMode;
        // ApplyMode rewrites every label and resets progress for the new mode.
        ApplyMode();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (!isInstalling)
        {
            Close();
        }
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (isInstalling)
        {
            // Cancels the close so the worker is not cut off in the middle of copying or deleting.
            e.Cancel = true;
        }
    }

    private void SetBusy(bool busy)
    {
        // The three controls that could start, switch or close are disabled together, and the
        // isInstalling checks in their handlers back this up.
        InstallButton.IsEnabled = !busy;
        CloseButton.IsEnabled = !busy;
        ModeToggleButton.IsEnabled = !busy;
    }

    private void ApplyMode()
    {
        if (isUninstallMode)
        {
            ModeBadgeText.Text = "UNINSTALLER";
            ModeToggleButton.Content = "INSTALL MODE";
            HeroTitleText.Text = "Uninstall Dalredor Games";
            HeroDescriptionText.Text = "Removes installed games first, then the launcher, updater, shortcuts, and local launcher data.";
            PathLabelText.Text = "Install root";
            InstallButton.Content = "UNINSTALL DALREDOR GAMES";
            StatusText.Text = "Ready to uninstall";
            ProgressText.Text = "The uninstaller will use launcher settings to find installed games before removing Dalredor files.";
            AdminHintText.Text = "Administrator permission is required because Dalredor Games is installed in Program Files.";
            Step1Text.Text = "1. Find installed games";
            Step2Text.Text = "2. Remove games";
            Step3Text.Text = "3. Remove launcher and updater";
            Step4Text.Text = "4. Remove shortcuts";
            Step5Text.Text = "5. Remove local launcher data";
        }
        else
        {
            ModeBadgeText.Text = "INSTALLER";
            ModeToggleButton.Content = "UNINSTALL MODE";
            HeroTitleText.Text = "Install Dalredor Games Launcher";
            HeroDescriptionText.Text = "Sets up the launcher, updater, and games folder in the official Program Files location.";
            PathLabelText.Text = "Install path";
            InstallButton.Content = "INSTALL LAUNCHER";
            StatusText.Text = "Ready to install";
            ProgressText.Text = "Launcher and updater will be downloaded from the Dalredor server.";
            AdminHintText.Text = "Administrator permission is required because the launcher installs into Program Files.";
            Step1Text.Text = "1. Create official folders";
            Step2Text.Text = "2. Install launcher";
            Step3Text.Text = "3. Install updater";
            Step4Text.Text = "4. Create shortcuts";
            Step5Text.Text = "5. Start launcher";
        }

        // Resets the bar so that a mode switch after a failed run starts from zero.
        InstallProgress.Value = 0;
        InstallPathText.Text = InstallRoot;
    }

    /// <summary>
    /// Runs on a worker thread, and any exception propagates to InstallButton_Click, which shows
    /// its message. Progress climbs through 5, 15, 25–48, 52–74, 82 and 94, and the click handler
    /// sets 100.
    /// </summary>
    private void InstallCore()
    {
        Report(5, "Preparing install", "Checking for running Dalredor apps...");
        // Any process whose executable lies under the install root blocks the install before a
        // single file is touched.
        var runningProcesses = FindRunningInstallProcesses();
        if (runningProcesses.Count > 0)
        {
            throw new InvalidOperationException($"Close these Dalredor apps before installing:\n{string.Join("\n", runningProcesses.Distinct())}");
        }

        Report(15, "Creating folders", "Preparing Program Files layout...");
        PrepareInstallFoldersAndPermissions();
        // Confirms that the three targets resolve under the root before anything is written into
        // them.
        EnsureInsideInstallRoot(launcherDir);
        EnsureInsideInstallRoot(updaterDir);
        EnsureInsideInstallRoot(gamesDir);

        // A GUID-named temp folder keeps this run apart from leftovers of earlier runs, and the
        // finally block removes it whether or not the install succeeded.
        var tempRoot = Path.Combine(Path.GetTempPath(), "DalredorInstaller-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempRoot);

        try
        {
            Report(25, "Downloading launcher", "Fetching latest launcher package...");
            // The launcher is installed before the updater. If the updater step fails, the
            // launcher swap has already been committed.
            InstallPackage("launcher", LauncherPackageUrl, "Launcher", launcherDir, tempRoot, 25, 48);

            Report(52, "Downloading updater", "Fetching latest updater package...");
            InstallPackage("updater", UpdaterPackageUrl, "Updater", updaterDir, tempRoot, 52, 74);

            // Both executables must exist before shortcuts are made, so a package with the wrong
            // layout stops the install here.
            ValidateInstalledFiles();

            // This second call re-creates any missing folders and re-applies the icacls grant to
            // the games folder after the packages are in place.
            PrepareInstallFoldersAndPermissions();

            Report(82, "Creating shortcuts", "Adding Desktop and Start Menu shortcuts...");
            CreateShortcuts();

            Report(94, "Finishing install", "Final checks are complete.");
        }
        finally
        {
            DeleteDirectoryIfExists(tempRoot);
        }
    }

    /// <summary>
    /// Unlike install, only the running-process check throws here. Each removal records a warning
    /// instead, so one locked file does not stop the rest.
    /// </summary>
    private UninstallResult UninstallCore()
    {
        var warnings = new List<string>();

        Report(5, "Preparing uninstall", "Finding installed games and checking running Dalredor apps...");
        // Game folders are resolved first because cached ones may lie outside the install root and
        // must also be checked for running processes.
        var gameTargets = ResolveGameUninstallTargets();
        // Both the install root and every resolved game folder are scanned for running
        // executables.
        var runningProcesses = FindRunningProcessesUnderRoots(new[] { InstallRoot }.Concat(gameTargets));
        if (runningProcesses.Count > 0)
        {
            throw new InvalidOperationException($"Close these Dalredor apps before uninstalling:\n{string.Join("\n", runningProcesses.Distinct())}");
        }

        Report(18, "Removing games", gameTargets.Count == 0
            ? "No installed game folder was found."
            : "Removing installed game folders...");
        foreach (var gameTarget in gameTargets)
        {
            TryDeleteDirectoryForUninstall(gameTarget, warnings);
        }

        Report(48, "Removing launcher", "Removing launcher and updater files...");
        TryDeleteDirectoryForUninstall(launcherDir, warnings);
        TryDeleteDirectoryForUninstall(updaterDir, warnings);
        // Staging and backup folders left by an interrupted InstallPackage are removed as well.
        TryDeleteDirectoryForUninstall(Path.Combine(InstallRoot, "Launcher.installing"), warnings);
        TryDeleteDirectoryForUninstall(Path.Combine(InstallRoot, "Launcher.previous"), warnings);
        TryDeleteDirectoryForUninstall(Path.Combine(InstallRoot, "Updater.installing"), warnings);
        TryDeleteDirectoryForUninstall(Path.Combine(InstallRoot, "Updater.previous"), warnings);

        Report(68, "Removing shortcuts", "Removing Desktop, Start Menu, and Startup shortcuts...");
        RemoveShortcuts(warnings);

        Report(82, "Removing local data", "Removing cached launcher account, install, and package data...");
        TryDeleteLauncherData(warnings);

        Report(92, "Cleaning folders", "Removing empty Dalredor install folders...");
        // The games folder is removed after its contents were handled as game targets, and the
        // root is removed only if nothing is left in it.
        TryDeleteDirectoryForUninstall(gamesDir, warnings);
        TryDeleteInstallRootIfEmpty(warnings);

        return new UninstallResult(warnings);
    }

    /// <summary>
    /// Downloads a zip, extracts it, copies its root folder into a staging directory beside the
    /// target, then swaps staging in and keeps the old install only until the swap succeeds.
    /// downloadStart and downloadEnd are the overall progress range for the download, for example
    /// 25 and 48 for the launcher.
    /// </summary>
    private void InstallPackage(string packageId, string packageUrl, string expectedRootFolder, string targetDir, string tempRoot, double downloadStart, double downloadEnd)
    {
        var extractedRoot = Path.Combine(tempRoot, expectedRootFolder);
        var packagePath = Path.Combine(tempRoot, expectedRootFolder + ".zip");
        // The temp root is new on every run, so this folder starts empty. ExtractToDirectory
        // without an overwrite flag throws if a file it would write already exists.
        var sourcePayloadDir = Path.Combine(extractedRoot, "extract");
        var stagingDir = Path.Combine(InstallRoot, expectedRootFolder + ".installing");
        var previousDir = Path.Combine(InstallRoot, expectedRootFolder + ".previous");

        Directory.CreateDirectory(extractedRoot);
        DownloadPackage(
            packageId,
            packageUrl,
            packagePath,
            expectedRootFolder,
            downloadStart,
            downloadEnd);

        // Sits two points past the download range, for example 50 for the launcher.
        Report(downloadEnd + 2, $"Installing {expectedRootFolder.ToLowerInvariant()}", $"Extracting {expectedRootFolder}.zip...");
        ZipFile.ExtractToDirectory(packagePath, sourcePayloadDir);

        // The zip must contain a top-level folder named after expectedRootFolder, such as
        // Launcher/, and only that folder's contents are installed.
        var sourceDir = Path.Combine(sourcePayloadDir, expectedRootFolder);
        if (!Directory.Exists(sourceDir))
        {
            throw new InvalidOperationException($"{expectedRootFolder}.zip is missing its root {expectedRootFolder} folder.");
        }

        EnsureInsideInstallRoot(targetDir);
        EnsureInsideInstallRoot(stagingDir);
        EnsureInsideInstallRoot(previousDir);

        // Clears any staging folder left by an earlier failed run so the copy does not merge with
        // stale files.
        DeleteDirectoryIfExists(stagingDir);
        CopyDirectory(sourceDir, stagingDir);

        var hadOldInstall = false;
        // The old backup is cleared first because Directory.Move fails when the destination
        // already exists.
        DeleteDirectoryIfExists(previousDir);
        try
        {
            if (Directory.Exists(targetDir))
            {
                Directory.Move(targetDir, previousDir);
                hadOldInstall = true;
            }

            // If this move fails after the old install was moved aside, the catch block moves the
            // backup back so the target is not left missing.
            Directory.Move(stagingDir, targetDir);
            // The backup is discarded only once the new folder is in place.
            DeleteDirectoryIfExists(previousDir);
        }
        catch
        {
            // hadOldInstall separates a fresh install, where there is nothing to restore, from an
            // update. The original exception is rethrown after the restore.
            if (hadOldInstall && Directory.Exists(previousDir))
            {
                DeleteDirectoryIfExists(targetDir);
                Directory.Move(previousDir, targetDir);
            }
            throw;
        }
    }

    /// <summary>
    /// Fetches an optional manifest, then blocks on the async downloader. This runs on a worker
    /// thread with no synchronization context, so waiting with GetResult does not lock the UI.
    /// </summary>
    private void DownloadPackage(string packageId, string packageUrl, string targetPath, string packageName, double progressStart, double progressEnd)
    {
        var manifest = TryGetDownloadManifest(packageId);
        // A Progress created on a worker thread posts its callbacks to the thread pool, and Report
        // then marshals them to the UI. For the launcher range 25–48, packageProgress 0.5 gives 25
        // + 23 × 0.5 = 36.5 on the bar and the text "50% downloaded".
        var progress = new Progress<double>(packageProgress =>
        {
            var overallProgress = progressStart + (progressEnd - progressStart) * Math.Clamp(packageProgress, 0, 1);
            Report(overallProgress, $"Downloading {packageName.ToLowerInvariant()}", $"{Math.Round(packageProgress * 100):0}% downloaded.");
        });

        ParallelPackageDownloader.DownloadAsync(
            DownloadHttp,
            manifest,
            packageUrl,
            targetPath,
            $"Could not download {packageName}.zip from the Dalredor server.",
            progress).GetAwaiter().GetResult();

        // A missing or zero-length file counts as a failed download even when the downloader
        // returned without error.
        if (!File.Exists(targetPath) || new FileInfo(targetPath).Length == 0)
        {
            throw new InvalidOperationException($"{packageName}.zip downloaded as an empty file.");
        }
    }

    /// <summary>
    /// Any failure gives null: a non-success status, a network error, bad JSON, or a manifest whose
    /// Ok is not true. The download then proceeds with a null manifest.
    /// </summary>
    private static DownloadManifestResult? TryGetDownloadManifest(string packageId)
    {
        try
        {
            using var response = DownloadHttp.GetAsync(ApiBaseUrl + "downloads/manifest?package=" + Uri.EscapeDataString(packageId)).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // Web defaults make property matching case-insensitive and expect camelCase names.
            var manifest = JsonSerializer.Deserialize<DownloadManifestResult>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return manifest?.Ok == true ? manifest : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies in two passes: first every directory, so empty folders are kept, then every file with
    /// overwrite on. Each path is rebuilt from its relative path, so source\a\b.txt becomes
    /// target\a\b.txt.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);

        foreach (var directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDir, directory);
            Directory.CreateDirectory(Path.Combine(targetDir, relativePath));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(sourceDir, file);
            var destinationPath = Path.Combine(targetDir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(file, destinationPath, overwrite: true);
        }
    }

    /// <summary>
    /// Creates the root, launcher, updater and games folders. It then grants the BuiltinUsersSid
    /// group modify rights on the games folder, inherited by new files (OI) and subfolders (CI),
    /// applied to existing children with /T, with /C continuing past per-file errors. A non-zero
    /// exit code still aborts the caller.
    /// </summary>
    private void PrepareInstallFoldersAndPermissions()
    {
        Directory.CreateDirectory(InstallRoot);
        Directory.CreateDirectory(launcherDir);
        Directory.CreateDirectory(updaterDir);
        Directory.CreateDirectory(gamesDir);

        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = "icacls.exe",
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { gamesDir, "/grant", $"{BuiltinUsersSid}:(OI)(CI)M", "/T", "/C" }
        });

        if (process is null)
        {
            throw new InvalidOperationException("Could not start icacls to prepare launcher folder permissions.");
        }

        // WaitForExit must finish before ExitCode can be read.
        process.WaitForExit();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"Could not prepare launcher folder permissions. icacls exited with {process.ExitCode}.");
        }
    }

    private IReadOnlyList<string> FindRunningInstallProcesses()
    {
        return FindRunningProcessesUnderRoots(new[] { InstallRoot });
    }

    /// <summary>
    /// Roots are normalized to full paths ending in one separator, so the prefix test cannot match
    /// a sibling with a longer name: root C:\A\ does not match C:\AB\x.exe. Blank roots are
    /// dropped, and if none remain the process scan is skipped.
    /// </summary>
    private static IReadOnlyList<string> FindRunningProcessesUnderRoots(IEnumerable<string> roots)
    {
        var normalizedRoots = roots
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(root => Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The installer's own process is skipped so that running it from inside the root does not
        // block itself.
        var currentProcessId = Environment.ProcessId;
        var running = new List<string>();

        if (normalizedRoots.Count == 0)
        {
            return running;
        }

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == currentProcessId)
                {
                    continue;
                }

                // Reading MainModule can throw for protected processes or processes of a different
                // bitness. The catch below skips those.
                var path = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                var fullPath = Path.GetFullPath(path);
                if (normalizedRoots.Any(root => fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
                {
                    running.Add($"{process.ProcessName} ({process.Id})");
                }
            }
            catch
            {
                // Some system processes cannot be inspected. They are not part of this installation.
            }
            finally
            {
                // Every Process object from GetProcesses is disposed, including the ones that were
                // skipped.
                process.Dispose();
            }
        }

        return running;
    }

    /// <summary>
    /// Always considers the games folder, then the cached game root from the launcher settings. A
    /// cached root of D:\Lib yields D:\Lib\AOG, while D:\Lib\AOG is used as it is. Only existing
    /// folders are returned, deduplicated case-insensitively.
    /// </summary>
    private IReadOnlyList<string> ResolveGameUninstallTargets()
    {
        var targets = new List<string>();
        AddUninstallTarget(targets, gamesDir);

        var cachedInstallRoot = ReadCachedAogInstallRoot();
        if (!string.IsNullOrWhiteSpace(cachedInstallRoot))
        {
            var normalizedRoot = Path.GetFullPath(cachedInstallRoot);
            var gameFolder = string.Equals(new DirectoryInfo(normalizedRoot).Name, "AOG", StringComparison.OrdinalIgnoreCase)
                ? normalizedRoot
                : Path.Combine(normalizedRoot, "AOG");

            AddUninstallTarget(targets, gameFolder);
            // A cached root that is the Games folder inside the install root becomes a target
            // itself.
            if (IsInsideInstallRoot(normalizedRoot) && string.Equals(new DirectoryInfo(normalizedRoot).Name, "Games", StringComparison.OrdinalIgnoreCase))
            {
                AddUninstallTarget(targets, normalizedRoot);
            }
        }

        return targets.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Stores full paths so that the later deduplication compares like with like.
    /// </summary>
    private static void AddUninstallTarget(List<string> targets, string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        targets.Add(Path.GetFullPath(path));
    }

    /// <summary>
    /// A missing file, an unreadable file or bad JSON gives null, and uninstall then falls back to
    /// the games folder alone.
    /// </summary>
    private string? ReadCachedAogInstallRoot()
    {
        try
        {
            if (!File.Exists(installSettingsPath))
            {
                return null;
            }

            var settings = JsonSerializer.Deserialize<AogInstallSettings>(File.ReadAllText(installSettingsPath));
            return string.IsNullOrWhiteSpace(settings?.InstallRoot) ? null : settings.InstallRoot;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes only when CanDeleteUninstallDirectory approves the full path. Refusals and
    /// exceptions both become warnings rather than errors.
    /// </summary>
    private void TryDeleteDirectoryForUninstall(string path, List<string> warnings)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            var fullPath = Path.GetFullPath(path);
            if (!CanDeleteUninstallDirectory(fullPath))
            {
                warnings.Add($"Skipped unsafe path: {fullPath}");
                return;
            }

            DeleteDirectoryIfExists(fullPath);
        }
        catch (Exception ex)
        {
            warnings.Add($"Could not remove {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// A directory may be deleted if it lies in or equals the install root, is exactly the local
    /// data folder, or is named AOG and holds one of the known game files. This check limits which
    /// paths taken from the settings file can be removed.
    /// </summary>
    private static bool CanDeleteUninstallDirectory(string path)
    {
        return IsInsideInstallRoot(path) || IsLauncherDataDirectory(path) || LooksLikeAogGameFolder(path);
    }

    private static bool IsInsideInstallRoot(string path)
    {
        return IsInsideRoot(InstallRoot, path);
    }

    private static bool IsLauncherDataDirectory(string path)
    {
        return string.Equals(
            Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(LauncherDataDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The folder name and at least one known executable or data folder must both match, so an
    /// arbitrary folder named AOG does not qualify.
    /// </summary>
    private static bool LooksLikeAogGameFolder(string path)
    {
        if (!string.Equals(new DirectoryInfo(path).Name, "AOG", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return File.Exists(Path.Combine(path, "Army of Genrals Danger Zone.exe"))
            || File.Exists(Path.Combine(path, "AOGLobby", "Army of Generals Lobby.exe"))
            || Directory.Exists(Path.Combine(path, "Army of Genrals Danger Zone_Data"));
    }

    /// <summary>
    /// Both sides get exactly one trailing separator before the prefix test. The root itself and
    /// any descendant count as inside, but with root C:\Root a sibling such as C:\Root2 does not.
    /// </summary>
    private static bool IsInsideRoot(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)
            || string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes the same three all-users shortcuts that CreateShortcuts writes.
    /// </summary>
    private static void RemoveShortcuts(List<string> warnings)
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        var startup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);

        TryDeleteFile(Path.Combine(desktop, "Dalredor Games Launcher.lnk"), warnings);
        TryDeleteFile(Path.Combine(startMenu, "Dalredor Games Launcher.lnk"), warnings);
        TryDeleteFile(Path.Combine(startup, "Dalredor Games Launcher.lnk"), warnings);
    }

    private static void TryDeleteFile(string path, List<string> warnings)
    {
        try
        {
            if (File.Exists(path))
            {
                // Clearing the attributes first lets File.Delete remove a read-only shortcut.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"Could not remove {path}: {ex.Message}");
        }
    }

    private static void TryDeleteLauncherData(List<string> warnings)
    {
        try
        {
            if (Directory.Exists(LauncherDataDir))
            {
                DeleteDirectoryIfExists(LauncherDataDir);
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"Could not remove launcher data: {ex.Message}");
        }
    }

    /// <summary>
    /// The non-recursive Directory.Delete is called only when the root has no entries. Any
    /// leftovers stay in place and add no warning.
    /// </summary>
    private static void TryDeleteInstallRootIfEmpty(List<string> warnings)
    {
        try
        {
            if (Directory.Exists(InstallRoot) && !Directory.EnumerateFileSystemEntries(InstallRoot).Any())
            {
                Directory.Delete(InstallRoot);
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"Could not remove empty install root: {ex.Message}");
        }
    }

    private void ValidateInstalledFiles()
    {
        var launcherExe = Path.Combine(launcherDir, "DalredorLauncher.exe");
        var updaterExe = Path.Combine(updaterDir, "DalredorUpdater.exe");

        if (!File.Exists(launcherExe))
        {
            throw new InvalidOperationException("Launcher install is missing DalredorLauncher.exe.");
        }

        if (!File.Exists(updaterExe))
        {
            throw new InvalidOperationException("Updater install is missing DalredorUpdater.exe.");
        }
    }

    /// <summary>
    /// Writes the same shortcut to the all-users Desktop, Start Menu and Startup folders, so the
    /// launcher also starts at sign-in. The first failure aborts the install.
    /// </summary>
    private void CreateShortcuts()
    {
        var launcherExe = Path.Combine(launcherDir, "DalredorLauncher.exe");
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
        var startup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);

        CreateShortcut(Path.Combine(desktop, "Dalredor Games Launcher.lnk"), launcherExe, launcherDir);
        CreateShortcut(Path.Combine(startMenu, "Dalredor Games Launcher.lnk"), launcherExe, launcherDir);
        CreateShortcut(Path.Combine(startup, "Dalredor Games Launcher.lnk"), launcherExe, launcherDir);
    }

    /// <summary>
    /// Late-bound COM through the WScript.Shell ProgID avoids a compile-time interop reference.
    /// CreateShortcut returns a shortcut object whose properties are set by reflection and written
    /// to disk by Save, and the icon is index 0 of the target executable.
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDirectory)
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host is required to create shortcuts.");

        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);
        var shell = Activator.CreateInstance(shellType)!;
        var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath })!;
        var shortcutType = shortcut.GetType();
        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { targetPath });
        shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { workingDirectory });
        shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { targetPath + ",0" });
        shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "Dalredor Games Launcher" });
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }

    private void StartLauncher()
    {
        var launcherExe = Path.Combine(launcherDir, "DalredorLauncher.exe");
        // With UseShellExecute the launcher starts as its own shell process, independent of the
        // installer, which exits shortly after.
        Process.Start(new ProcessStartInfo
        {
            FileName = launcherExe,
            WorkingDirectory = launcherDir,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Unlike IsInsideRoot, this check rejects the root itself, because only the root gets a
    /// trailing separator. The root path is refused, while root\Launcher passes.
    /// </summary>
    private static void EnsureInsideInstallRoot(string path)
    {
        var root = Path.GetFullPath(InstallRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Refusing to touch path outside install root: {fullPath}");
        }
    }

    private static void DeleteDirectoryIfExists(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        // Read-only attributes are cleared on every file first because a recursive
        // Directory.Delete fails on read-only files.
        foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        Directory.Delete(path, true);
    }

    /// <summary>
    /// Can be called from any thread. Dispatcher.Invoke runs the update synchronously on the UI
    /// thread, so the worker waits until the bar and the texts are set.
    /// </summary>
    private void Report(double progress, string status, string details)
    {
        Dispatcher.Invoke(() =>
        {
            InstallProgress.Value = progress;
            StatusText.Text = status;
            ProgressText.Text = details;
        });
    }
}
