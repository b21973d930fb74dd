/*
 * Reads and updates device firmware by launching one of four updater executables placed beside the
 * running assembly. CheckFirmwareVersionAsync runs them with "/c" in a fixed order until one
 * succeeds and parses the "Chip F/W version" line from its output; the version prefix picks which
 * family's latest-version constant applies. UpdateFirmwareAsync checks the version again, chooses
 * the updater for that family, runs it elevated with "/s /p", and then polls the version until it
 * reports latest. All process launching goes through ExecuteUpdateCommandAsync, which throws on a
 * missing file, a timeout or a non-zero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Reflection;
using System.Security.Principal;

namespace JALRELIX.V2.Services
{
    public class FirmwareUpdateService
    {
        /// <summary>
        /// Relative file names, resolved against the assembly directory in
        /// ExecuteUpdateCommandAsync.
        /// </summary>
        private const string POSITIVE_UPDATE_EXE_PATH = "PositiveUpdate.exe";
        private const string REVERSE_UPDATE_EXE_PATH = "ReverseUpdate.exe";
        private const string AX07_UPDATE_EXE_PATH = "AX07Update.exe";
        private const string AX06_UPDATE_EXE_PATH = "AX06Update.exe";
        /// <summary>
        /// Newest version for each family, compared as strings in ParseFirmwareInfo.
        /// </summary>
        private const string FORWARD_LATEST_VERSION = "V1014";
        private const string REVERSE_LATEST_VERSION = "V1110";
        private const string AX07_LATEST_VERSION = "V2016";
        private const string AX06_LATEST_VERSION = "V2005";

        private static string GetApplicationDirectory()
        {
            // Uses the executing assembly's file location, so the updaters must sit in the same
            // directory as the assembly.
            return System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Any failure while reading the current identity counts as not elevated, which sends
        /// commands that need admin through the runas path.
        /// </summary>
        private static bool IsRunningAsAdministrator()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        public async Task<FirmwareInfo> CheckFirmwareVersionAsync()
        {
            try
            {
                string result;
                // The updaters are tried in order, and any exception moves on to the next one. If
                // the last one also fails, the outer catch returns the unknown result, so failures
                // of these calls never escape this method.
                try
                {
                    result = await ExecuteUpdateCommandAsync(POSITIVE_UPDATE_EXE_PATH, "/c");
                }
                catch
                {
                    try
                    {
                        result = await ExecuteUpdateCommandAsync(REVERSE_UPDATE_EXE_PATH, "/c");
                    }
                    catch
                    {
                        try
                        {
                            result = await ExecuteUpdateCommandAsync(AX07_UPDATE_EXE_PATH, "/c");
                        }
                        catch
                        {
                            result = await ExecuteUpdateCommandAsync(AX06_UPDATE_EXE_PATH, "/c");
                        }
                    }
                }
                return ParseFirmwareInfo(result);
            }
            catch (Exception)
            {
                // Fallback for every failure: current and latest versions are unknown, and the
                // result is neither updatable nor latest.
                return new FirmwareInfo
                {
                    CurrentVersion = "未知",
                    CanUpdate = false,
                    IsLatest = false,
                    LatestVersion = "未知"
                };
            }
        }

        public async Task<bool> UpdateFirmwareAsync()
        {
            try
            {
                var currentInfo = await CheckFirmwareVersionAsync();
                
                string updateExePath;
                // The prefix tests mirror ParseFirmwareInfo, and an unknown or unrecognized
                // version falls back to the first updater. Example: current "V2012" starts with
                // "V201", so the third updater is used.
                if (currentInfo.CurrentVersion.StartsWith("V10"))
                {
                    updateExePath = POSITIVE_UPDATE_EXE_PATH;
                }
                else if (currentInfo.CurrentVersion.StartsWith("V11"))
                {
                    updateExePath = REVERSE_UPDATE_EXE_PATH;
                }
                else if (currentInfo.CurrentVersion.StartsWith("V201"))
                {
                    updateExePath = AX07_UPDATE_EXE_PATH;
                }
                else if (currentInfo.CurrentVersion.StartsWith("V200"))
                {
                    updateExePath = AX06_UPDATE_EXE_PATH;
                }
                else
                {
                    updateExePath = POSITIVE_UPDATE_EXE_PATH;
                }

                // The fixed waits mean at least 13 seconds pass before the first version query (3
                // + 5 + 5), and up to three queries run at least 5 seconds apart.
                await Task.Delay(3000);
                
                // Run with requiresAdmin, so a non-elevated process shows an elevation prompt; a
                // cancel, timeout or non-zero exit throws, and the method returns false.
                await ExecuteUpdateCommandAsync(updateExePath, "/s /p", true);
                
                await Task.Delay(5000);

                const int maxRetries = 3;
                for (int retry = 0; retry < maxRetries; retry++)
                {
                    try
                    {
                        await Task.Delay(5000);
                        var newInfo = await CheckFirmwareVersionAsync();
                        // Returns true on the first check that reports latest; after three checks
                        // that do not, the loop ends and false is returned.
                        if (newInfo.IsLatest)
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Wrapped in Task.Run because WaitForExit blocks the thread; exceptions thrown inside
        /// fault the returned task and reach the caller's await.
        /// </summary>
        private async Task<string> ExecuteUpdateCommandAsync(string exePath, string arguments, bool requiresAdmin = false)
        {
            return await Task.Run(() =>
            {
                var appDir = GetApplicationDirectory();
                var fullExePath = Path.Combine(appDir, exePath);

                if (!File.Exists(fullExePath))
                {
                    throw new Exception($"找不到更新程序: {exePath}");
                }

                bool isCurrentlyAdmin = IsRunningAsAdministrator();
                
                var processStartInfo = new ProcessStartInfo
                {
                    FileName = fullExePath,
                    Arguments = arguments,
                    WorkingDirectory = appDir,
                    CreateNoWindow = true
                };

                // Elevation through the runas verb needs shell execute, which cannot redirect
                // streams, so this path captures no output and returns an empty string. The other
                // path redirects both streams so the version text can be parsed.
                if (requiresAdmin && !isCurrentlyAdmin)
                {
                    processStartInfo.UseShellExecute = true;
                    processStartInfo.Verb = "runas";
                    processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
                else
                {
                    processStartInfo.UseShellExecute = false;
                    processStartInfo.RedirectStandardOutput = true;
                    processStartInfo.RedirectStandardError = true;
                }

                using (var process = new Process { StartInfo = processStartInfo })
                {
                    try
                    {
                        process.Start();
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        // The code treats 1223 as a declined elevation prompt and gives it its own
                        // message; any other start failure is rethrown with the system message.
                        if (ex.NativeErrorCode == 1223)
                        {
                            throw new Exception("用户取消了管理员权限提升");
                        }
                        throw new Exception($"启动进程失败: {ex.Message}");
                    }

                    string output = "";
                    string error = "";

                    if (!processStartInfo.UseShellExecute)
                    {
                        // Both streams are read asynchronously before waiting, so a child that
                        // writes a lot cannot stall on a full pipe while this thread waits for it
                        // to exit.
                        var outputTask = process.StandardOutput.ReadToEndAsync();
                        var errorTask = process.StandardError.ReadToEndAsync();

                        // Calls that need admin get 30 seconds and others 15; on timeout the
                        // process is killed and the call throws.
                        var timeout = requiresAdmin ? 30000 : 15000;
                        if (!process.WaitForExit(timeout))
                        {
                            try { process.Kill(); } catch { }
                            throw new Exception($"执行{exePath}超时");
                        }

                        output = outputTask.Result;
                        error = errorTask.Result;

                        if (process.ExitCode != 0)
                        {
                            // A non-zero exit throws with the stderr text, or with a generic
                            // message when stderr is empty.
                            var errorMsg = !string.IsNullOrEmpty(error) ? error : "未知错误";
                            throw new Exception($"执行{exePath}失败，退出代码: {process.ExitCode}。错误: {errorMsg}");
                        }
                    }
                    else
                    {
                        if (!process.WaitForExit(30000))
                        {
                            try { process.Kill(); } catch { }
                            throw new Exception($"执行{exePath}超时");
                        }

                        if (process.ExitCode != 0)
                        {
                            throw new Exception($"执行{exePath}失败，退出代码: {process.ExitCode}。请确保以管理员权限运行程序。");
                        }
                    }

                    return output;
                }
            });
        }

        /// <summary>
        /// The pattern takes "V" and the digits after "Chip F/W version:", ignoring case, so "Chip
        /// F/W version: V1012" gives "V1012". The first matching prefix selects the family, and
        /// string.Compare then orders the versions: V1012 is below V1014 and not latest, while
        /// V1014 or a later value of the same length is latest.
        /// </summary>
        private FirmwareInfo ParseFirmwareInfo(string output)
        {
            var info = new FirmwareInfo();
            
            var versionMatch = Regex.Match(output, @"Chip F/W version:\s*(V\d+)", RegexOptions.IgnoreCase);
            if (versionMatch.Success)
            {
                info.CurrentVersion = versionMatch.Groups[1].Value;
                
                if (info.CurrentVersion.StartsWith("V10"))
                {
                    info.LatestVersion = FORWARD_LATEST_VERSION;
                    info.IsLatest = string.Compare(info.CurrentVersion, FORWARD_LATEST_VERSION) >= 0;
                }
                else if (info.CurrentVersion.StartsWith("V11"))
                {
                    info.LatestVersion = REVERSE_LATEST_VERSION;
                    info.IsLatest = string.Compare(info.CurrentVersion, REVERSE_LATEST_VERSION) >= 0;
                }
                else if (info.CurrentVersion.StartsWith("V201"))
                {
                    info.LatestVersion = AX07_LATEST_VERSION;
                    info.IsLatest = string.Compare(info.CurrentVersion, AX07_LATEST_VERSION) >= 0;
                }
                else if (info.CurrentVersion.StartsWith("V200"))
                {
                    info.LatestVersion = AX06_LATEST_VERSION;
                    info.IsLatest = string.Compare(info.CurrentVersion, AX06_LATEST_VERSION) >= 0;
                }
                else
                {
                    // A version with an unrecognized prefix is reported as not latest, so
                    // CanUpdate becomes true for it.
                    info.LatestVersion = "未知";
                    info.IsLatest = false;
                }
                
                info.CanUpdate = !info.IsLatest;
            }
            else
            {
                // Without a version line CanUpdate stays false, so no update is offered.
                info.CurrentVersion = "未知";
                info.CanUpdate = false;
                info.IsLatest = false;
                info.LatestVersion = "未知";
            }

            return info;
        }

        /// <summary>
        /// Result of a version check; CanUpdate is the inverse of IsLatest only when a version was
        /// parsed.
        /// </summary>
        public class FirmwareInfo
        {
            public string CurrentVersion { get; set; }
            public bool CanUpdate { get; set; }
            public bool IsLatest { get; set; }
            public string LatestVersion { get; set; }
        }
    }
}
