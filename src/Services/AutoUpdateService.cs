/*
 * Checks for a newer build of the running executable and, if the user agrees, replaces that
 * executable and restarts it. The latest version is read first from a web version.txt, then from a
 * local publish folder, and is compared with the current product version. If it is newer, the new
 * executable is taken from the web or, failing that, from the same local folder, and saved beside
 * the running one with a ".new" suffix. A generated batch script then waits for this process to
 * exit, copies the file over the executable, and relaunches it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace caldaTix.Services
{
    public static class AutoUpdateService
    {
        /// <summary>
        /// Set for the whole duration of a check and cleared in its finally block, so calls made
        /// while a check is running return early.
        /// </summary>
        private static bool _isChecking = false;

        /// <summary>
        /// Both the remote URLs and the local publish subfolder are chosen by process bitness, so
        /// each build only ever sees its own variant.
        /// </summary>
        private static string ArchSubPath
        {
            get { return Environment.Is64BitProcess ? "x64" : "x86"; }
        }

        private static string ExeFileName
        {
            get { return "caldaTix_ipat.exe"; }
        }

        private static string WebVersionUrl
        {
            get { return "https://updates.example/update/caldaTix_IPAT/" + ArchSubPath + "/version.txt"; }
        }

        private static string WebExeUrl
        {
            get { return "https://updates.example/update/caldaTix_IPAT/" + ArchSubPath + "/" + ExeFileName; }
        }

        private static string LocalPublishPath
        {
            get
            {
                return @"R:\MyTools\caldaTix_IPAT\publish";
            }
        }

        /// <summary>
        /// Starts the check on the thread pool and returns at once. isManual makes the "could not
        /// get info" and "already latest" messages appear; automatic checks show only the update
        /// prompt and errors.
        /// </summary>
        public static void CheckForUpdates(bool isManual = false)
        {
            if (_isChecking) return;
            Task.Run(async () => await CheckForUpdatesAsync(isManual));
        }

        private static async Task CheckForUpdatesAsync(bool isManual)
        {
            if (_isChecking) return;
            _isChecking = true;

            try
            {
                // The version is normalised before comparison. For example, "32.1.5+abc" in a
                // 64-bit process becomes "32.1.5" after the split, then "64.1.5".
                string currentVersion = Application.ProductVersion;
                if (currentVersion.Contains("+")) currentVersion = currentVersion.Split('+')[0];
                if (Environment.Is64BitProcess && currentVersion.StartsWith("32.")) currentVersion = "64." + currentVersion.Substring(3);

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string exeName = Path.GetFileName(Application.ExecutablePath);
                string latestVersion = "";
                byte[] downloadedExeBytes = null;

                // The web lookup has a 5-second timeout. Any failure is swallowed and leaves
                // latestVersion empty, which triggers the local fallback below.
                try
                {
                    using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                    {
                        string rawVersion = await client.GetStringAsync(WebVersionUrl);
                        latestVersion = CleanVersion(rawVersion);
                    }
                }
                catch { }

                // The arch subfolder's version.txt is preferred over the root one. A version is
                // accepted only if the executable sits in the same folder, so an update is never
                // offered without a file to copy.
                if (string.IsNullOrEmpty(latestVersion))
                {
                    string basePath = LocalPublishPath;
                    string archVersionTxt = Path.Combine(basePath, ArchSubPath, "version.txt");
                    if (!File.Exists(archVersionTxt))
                    {
                        archVersionTxt = Path.Combine(basePath, "version.txt");
                    }

                    string archExePath = Path.Combine(Path.GetDirectoryName(archVersionTxt), ExeFileName);
                    if (File.Exists(archVersionTxt) && File.Exists(archExePath))
                    {
                        string rawTxt = File.ReadAllText(archVersionTxt, Encoding.UTF8);
                        latestVersion = CleanVersion(rawTxt);
                    }
                }

                if (string.IsNullOrEmpty(latestVersion))
                {
                    if (isManual) ShowMessage("最新バージョンの情報を取得できませんでした。", "バージョン確認", MessageBoxIcon.Information);
                    return;
                }

                // Declining the prompt ends the check without changing anything.
                if (IsNewerVersion(latestVersion, currentVersion))
                {
                    DialogResult result = MessageBox.Show(
                        $"【かみのつうち】の新しいバージョン ({latestVersion}) が配信されています。\n" +
                        $"現在のバージョン: ({currentVersion})\n\n" +
                        "バージョンアップしますか？\n（[はい] を押すと自動更新して再起動します）",
                        "バージョンアップ確認", MessageBoxButtons.YesNo, MessageBoxIcon.Information);

                    if (result == DialogResult.Yes)
                    {
                        // The new file goes next to the running executable because the batch
                        // script refers to both files by bare name from baseDir.
                        string tempExe = Path.Combine(baseDir, exeName + ".new");

                        try
                        {
                            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                            {
                                downloadedExeBytes = await client.GetByteArrayAsync(WebExeUrl);
                            }
                        }
                        catch { }

                        if (downloadedExeBytes != null && downloadedExeBytes.Length > 1000)
                        {
                            File.WriteAllBytes(tempExe, downloadedExeBytes);
                        }
                        else
                        {
                            string srcExe = Path.Combine(LocalPublishPath, File.Exists(Path.Combine(LocalPublishPath, ArchSubPath, "version.txt")) ? ArchSubPath : "", ExeFileName);
                            if (File.Exists(srcExe))
                            {
                                File.Copy(srcExe, tempExe, true);
                            }
                        }

                        // Reached when neither the download nor the local copy produced the ".new"
                        // file.
                        if (!File.Exists(tempExe))
                        {
                            ShowMessage("最新プログラムの取得に失敗しました。", "エラー", MessageBoxIcon.Error);
                            return;
                        }

                        string batPath = Path.Combine(baseDir, "update.bat");
                        int pid = Process.GetCurrentProcess().Id;

                        // The script polls tasklist once a second until this PID is gone. It then
                        // retries the copy up to 10 times, a second apart, while the executable
                        // may still be locked. Finally it deletes the ".new" file, starts the
                        // executable, and deletes itself.
                        string batContent =
$@"@echo off
set currentPid={pid}
set exeName={exeName}
set tempExe={exeName}.new

:loop
tasklist /fi ""PID eq %currentPid%"" 2>nul | find ""%currentPid%"" >nul
if %errorlevel%==0 (
    timeout /t 1 /nobreak > nul
    goto loop
)

set retry=0
:copy_loop
copy /y ""%tempExe%"" ""%exeName%"" >nul 2>&1
if %errorlevel% neq 0 (
    set /a retry+=1
    if %retry% lss 10 (
        timeout /t 1 /nobreak > nul
        goto copy_loop
    )
)

del ""%tempExe%"" >nul 2>&1
start """" ""%exeName%""
del ""%~f0""
";
                        // The file is written in Shift_JIS, so any non-ASCII characters in the
                        // executable name are encoded that way in the script.
                        File.WriteAllText(batPath, batContent, Encoding.GetEncoding("shift_jis"));

                        var psi = new ProcessStartInfo
                        {
                            FileName = batPath,
                            WorkingDirectory = baseDir,
                            CreateNoWindow = true,
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                        // The process exits immediately, which ends the script's wait loop and
                        // frees the executable for overwriting.
                        Environment.Exit(0);
                    }
                }
                else
                {
                    if (isManual) ShowMessage("お使いのバージョン (" + currentVersion + ") は最新です。", "バージョン確認", MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure during the check or the update preparation is reported
                // here, including its exception message.
                ShowMessage("バージョンアップに失敗しました。\n" + ex.Message, "エラー", MessageBoxIcon.Error);
            }
            finally
            {
                // This also runs on the early returns, so a later call can check again.
                _isChecking = false;
            }
        }

        /// <summary>
        /// Returns true only when both strings parse as Version and latest is greater. Components
        /// compare numerically, so "64.1.10" beats "64.1.9". Unparsable input gives false.
        /// </summary>
        private static bool IsNewerVersion(string latest, string current)
        {
            try
            {
                latest = CleanVersion(latest);
                current = CleanVersion(current);
                
                if (Version.TryParse(latest, out Version lv) && Version.TryParse(current, out Version cv))
                {
                    return lv > cv;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Null or empty input gives "". Otherwise a leading BOM and whitespace are trimmed and
        /// anything from the first '+' onward is dropped.
        /// </summary>
        private static string CleanVersion(string ver)
        {
            if (string.IsNullOrEmpty(ver)) return "";
            ver = ver.Trim(new[] { '\uFEFF', ' ', '\r', '\n', '\t' });
            if (ver.Contains("+")) ver = ver.Split('+')[0];
            return ver.Trim();
        }

        /// <summary>
        /// Errors from showing the dialog are swallowed, so reporting a message never throws out of
        /// the check.
        /// </summary>
        private static void ShowMessage(string msg, string title, MessageBoxIcon icon)
        {
            try { MessageBox.Show(msg, title, MessageBoxButtons.OK, icon); } catch { }
        }
    }
}
