/*
 * Turns launch-at-logon on or off for the running executable by writing or deleting a value under
 * the current user's Run key, and reports whether that value is present. Every public entry point
 * first resolves the executable through GetApplicationPath, which tries a chain of sources and
 * accepts only an existing file. Private helpers open the Run key, act on the AppName value and
 * dispose the key again. Failures are absorbed: setting returns silently, checks return false or
 * null, and GetAutoStartDebugInfo collects the path sources, resolved path and stored value into
 * one text report.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace JALRELIX.V2.Services
{
    /// <summary>
    /// 开机自启动管理器
    /// </summary>
    public class AutoStartManager
    {
        /// <summary>
        /// Subkey path opened relative to Registry.CurrentUser; Windows starts each command stored
        /// as a value here when that user logs on, and only the current user's hive is used in this
        /// class.
        /// </summary>
        private const string RegistryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Registry value name shared by setting, removing, checking and the debug report, so
        /// changing it leaves any value already written under the old name in place.
        /// </summary>
        private const string AppName = "JALRELIX.V2";

        /// <summary>
        /// 设置开机自启动
        /// </summary>
        /// <param name="enable">是否启用自启动</param>
        public static void SetAutoStart(bool enable)
        {
            // Any exception from path resolution or registry access ends here with no signal to
            // the caller; call IsAutoStartEnabled afterwards to learn the outcome.
            try
            {
                string appPath = GetApplicationPath();
                
                // Disabling passes through these checks too, so when no existing .exe path can be
                // resolved an existing Run value is not removed either.
                if (string.IsNullOrEmpty(appPath) || !File.Exists(appPath))
                {
                    return;
                }
                
                // Repeats the extension test so that only an .exe path is ever written as a
                // startup command, whatever GetApplicationPath returns.
                if (!appPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                
                if (enable)
                {
                    SetAutoStartInRegistry(Registry.CurrentUser, appPath);
                }
                else
                {
                    RemoveAutoStartFromRegistry(Registry.CurrentUser);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 在注册表中设置开机自启动
        /// </summary>
        /// <param name="baseKey">注册表根键</param>
        /// <param name="appPath">应用程序路径</param>
        private static void SetAutoStartInRegistry(RegistryKey baseKey, string appPath)
        {
            try
            {
                // Opened writable; OpenSubKey returns null rather than throwing when the Run key
                // is absent, and the key is not created here.
                using (RegistryKey key = baseKey.OpenSubKey(RegistryKey, true))
                {
                    if (key != null)
                    {
                        // The path is wrapped in double quotes so a location with spaces, such as
                        // C:\Program Files\App\JALRELIX.V2.exe, is read as one command instead of
                        // being split at the first space; an existing value of the same name is
                        // overwritten.
                        key.SetValue(AppName, $"\"{appPath}\"");
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 从注册表中移除开机自启动
        /// </summary>
        /// <param name="baseKey">注册表根键</param>
        private static void RemoveAutoStartFromRegistry(RegistryKey baseKey)
        {
            try
            {
                using (RegistryKey key = baseKey.OpenSubKey(RegistryKey, true))
                {
                    if (key != null)
                    {
                        // Passing false makes DeleteValue return quietly when the value does not
                        // exist, so disabling twice is harmless.
                        key.DeleteValue(AppName, false);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 检查是否已设置开机自启动
        /// </summary>
        /// <returns>是否已启用自启动</returns>
        public static bool IsAutoStartEnabled()
        {
            try
            {
                string appPath = GetApplicationPath();
                return IsAutoStartEnabledInRegistry(Registry.CurrentUser, appPath);
            }
            catch 
            {
                return false;
            }
        }

        /// <summary>
        /// 在注册表中检查是否已设置开机自启动
        /// </summary>
        /// <param name="baseKey">注册表根键</param>
        /// <param name="appPath">应用程序路径</param>
        /// <returns>是否已启用自启动</returns>
        private static bool IsAutoStartEnabledInRegistry(RegistryKey baseKey, string appPath)
        {
            try
            {
                using (RegistryKey key = baseKey.OpenSubKey(RegistryKey, false))
                {
                    if (key != null)
                    {
                        string value = key.GetValue(AppName) as string;
                        // Matching uses the file name only: a stored value of
                        // "C:\Old\JALRELIX.V2.exe" with its quotes counts as enabled for a process
                        // at D:\New\JALRELIX.V2.exe. When appPath is null, Path.GetFileName
                        // returns null and Contains throws, which the catch below turns into
                        // false.
                        return !string.IsNullOrEmpty(value) && value.Contains(Path.GetFileName(appPath));
                    }
                }
            }
            catch 
            {
            }
            
            return false;
        }

        /// <summary>
        /// 获取应用程序路径
        /// </summary>
        /// <returns>应用程序的完整路径</returns>
        private static string? GetApplicationPath()
        {
            // Sources are tried in order and the first hit wins; an exception in any step jumps to
            // the catch and returns null without trying the later ones.
            try
            {
                // 方法1：使用Process.GetCurrentProcess()获取当前进程路径
                Process? currentProcess = Process.GetCurrentProcess();
                string? processPath = currentProcess?.MainModule?.FileName;
                
                // Each of the first three sources must name an existing file ending in .exe to be
                // accepted.
                if (!string.IsNullOrEmpty(processPath) && 
                    File.Exists(processPath) && 
                    processPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return processPath;
                }
                
                // 方法2：使用Environment.ProcessPath
                string? envPath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(envPath) && 
                    File.Exists(envPath) && 
                    envPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return envPath;
                }
                
                // 方法3：尝试从EntryAssembly获取路径
                Assembly? entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly != null)
                {
                    string? assemblyPath = entryAssembly.Location;
                    if (!string.IsNullOrEmpty(assemblyPath) && 
                        File.Exists(assemblyPath) && 
                        assemblyPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        return assemblyPath;
                    }
                }
                
                // 方法4：尝试查找同目录下的可执行文件
                string? executingAssemblyPath = Assembly.GetExecutingAssembly().Location;
                // From here on, fixed candidate names are looked up beside the executing assembly,
                // with only an existence check.
                if (!string.IsNullOrEmpty(executingAssemblyPath) && File.Exists(executingAssemblyPath))
                {
                    string? directory = Path.GetDirectoryName(executingAssemblyPath);
                    string? possibleExecPath = Path.Combine(directory!, "JALRELIX.V2.exe");
                    
                    if (File.Exists(possibleExecPath))
                    {
                        return possibleExecPath;
                    }
                    
                    // 方法5：尝试查找与DLL同名的exe
                    string[] possibleExecNames = new[]
                    {
                        "JALRELIX.V2.dll.exe",
                        Path.GetFileNameWithoutExtension(executingAssemblyPath) + ".exe"
                    };
                    
                    foreach (string exeName in possibleExecNames)
                    {
                        string possiblePath = Path.Combine(directory!, exeName);
                        if (File.Exists(possiblePath))
                        {
                            return possiblePath;
                        }
                    }
                }
                
                // 方法6：在当前工作目录中查找
                string currentDir = Directory.GetCurrentDirectory();
                string defaultPath = Path.Combine(currentDir, "JALRELIX.V2.exe");
                if (File.Exists(defaultPath))
                {
                    return defaultPath;
                }

                // Null means no candidate existed; SetAutoStart then does nothing and
                // IsAutoStartEnabled reports false.
                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// 检查是否以管理员权限运行
        /// </summary>
        /// <returns>是否以管理员权限运行</returns>
        private static bool IsRunningAsAdministrator()
        {
            try
            {
                // Feeds only the debug report; no registry work in this class depends on
                // elevation.
                System.Security.Principal.WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取调试信息
        /// </summary>
        /// <returns>调试信息字符串</returns>
        public static string GetAutoStartDebugInfo()
        {
            // Every step appends to the same builder, so if one throws, for example while reading
            // MainModule, the returned text keeps all lines written before it plus the error
            // message.
            var sb = new System.Text.StringBuilder();
            
            try
            {
                sb.AppendLine("=== 开机自启动调试信息 ===");
                
                // 路径获取方法
                sb.AppendLine("\n--- 路径获取方法 ---");
                sb.AppendLine($"Process.MainModule路径: {Process.GetCurrentProcess().MainModule?.FileName ?? "null"}");
                sb.AppendLine($"Environment.ProcessPath: {Environment.ProcessPath ?? "null"}");
                sb.AppendLine($"EntryAssembly路径: {System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "null"}");
                sb.AppendLine($"ExecutingAssembly路径: {System.Reflection.Assembly.GetExecutingAssembly().Location}");
                sb.AppendLine($"当前工作目录: {Directory.GetCurrentDirectory()}");
                // Each call reruns the whole resolution chain, so this line, the status line and
                // the file-check section below come from separate calls.
                sb.AppendLine($"\n最终使用的应用程序路径: {GetApplicationPath()}");
                sb.AppendLine($"是否以管理员权限运行: {IsRunningAsAdministrator()}");
                
                // 注册表信息
                sb.AppendLine("\n--- HKEY_CURRENT_USER ---");
                string? currentUserValue = GetRegistryValue(Registry.CurrentUser);
                sb.AppendLine($"注册表值: {currentUserValue ?? "未设置"}");
                
                sb.AppendLine($"\n当前状态: {(IsAutoStartEnabled() ? "已启用" : "未启用")}");
                
                // 文件检查
                string? appPath = GetApplicationPath();
                sb.AppendLine("\n--- 文件检查 ---");
                sb.AppendLine($"应用程序路径: {appPath ?? "null"}");
                // File.Exists returns false for a null path instead of throwing, so this line is
                // written even when no path was found.
                sb.AppendLine($"应用程序文件是否存在: {File.Exists(appPath)}");
                if (!string.IsNullOrEmpty(appPath) && File.Exists(appPath))
                {
                    FileInfo fileInfo = new FileInfo(appPath);
                    sb.AppendLine($"文件大小: {fileInfo.Length} 字节");
                    sb.AppendLine($"文件扩展名: {fileInfo.Extension}");
                    sb.AppendLine($"是否为EXE文件: {appPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)}");
                }
                else
                {
                    sb.AppendLine("警告：无法找到有效的EXE文件路径！");
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine($"获取调试信息时出错: {ex.Message}");
            }
            
            return sb.ToString();
        }

        /// <summary>
        /// 获取注册表值
        /// </summary>
        /// <param name="baseKey">注册表根键</param>
        /// <returns>注册表值</returns>
        private static string? GetRegistryValue(RegistryKey baseKey)
        {
            try
            {
                using (RegistryKey key = baseKey.OpenSubKey(RegistryKey, false))
                {
                    if (key != null)
                    {
                        // Returns the raw stored string with its quotes, or null when the key or
                        // value is missing or the value is not a string.
                        return key.GetValue(AppName) as string;
                    }
                }
            }
            catch 
            {
            }
            
            return null;
        }
    }
}
