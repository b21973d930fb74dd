/*
 * Turns start-at-logon for this application on or off by registering or deleting a named Windows
 * Task Scheduler task through the Microsoft.Win32.TaskScheduler wrapper, and reports whether it is
 * on. Enabling resolves the running executable's path and deletes any task of the same name. It
 * then registers a fresh definition that runs the executable with highest privileges in the
 * logged-on user's session 25 seconds after logon. The state check counts auto-start as on only
 * when the task exists, is enabled and has a logon trigger. GetAutoStartDebugInfo gathers the path
 * candidates and the stored task's settings into a text report.
 */
using System;
using System.IO;
using System.Diagnostics;
using Microsoft.Win32.TaskScheduler;
using System.Reflection;
using System.Security;
using System.Text;

namespace JALRELIX.V2.Services
{
    /// <summary>
    /// 基于任务计划程序的开机自启动管理器
    /// 实现无UAC弹窗的管理员权限自启动
    /// </summary>
    public class TaskSchedulerAutoStartManager
    {
        /// <summary>
        /// Ties every create, check and delete to the same task in the scheduler's root folder;
        /// renaming it leaves tasks registered under the old name untouched.
        /// </summary>
        private const string TaskName = "JALRELIX.V2 AutoStart";
        private const string TaskDescription = "JALRELIX.V2 应用程序开机自启动任务";

        /// <summary>
        /// 设置开机自启动状态
        /// </summary>
        /// <param name="enable">是否启用自启动</param>
        public static void SetAutoStart(bool enable)
        {
            try
            {
                // A scheduler connection is opened per call and disposed at the end; any error,
                // such as lacking rights to register a highest-level task, reaches the caller.
                using (TaskService taskService = new TaskService())
                {
                    if (enable)
                    {
                        CreateAutoStartTask(taskService);
                    }
                    else
                    {
                        RemoveAutoStartTask(taskService);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 检查开机自启动状态
        /// </summary>
        /// <returns>是否已设置开机自启动</returns>
        public static bool IsAutoStartEnabled()
        {
            try
            {
                using (TaskService taskService = new TaskService())
                {
                    // GetTask returns null when no task of this name exists, which is read as
                    // disabled.
                    Microsoft.Win32.TaskScheduler.Task task = taskService.GetTask(TaskName);
                    if (task == null)
                    {
                        return false;
                    }
                    
                    // 检查任务是否启用且有正确的触发器
                    return task.Enabled && HasLogonTrigger(task);
                }
            }
            catch (Exception)
            {
                // Any failure querying the scheduler is reported as not enabled rather than
                // thrown.
                return false;
            }
        }

        /// <summary>
        /// 创建开机自启动任务
        /// </summary>
        /// <param name="taskService">任务服务实例</param>
        private static void CreateAutoStartTask(TaskService taskService)
        {
            string appPath = GetApplicationPath();

            // Refuses to register a task whose action would name a missing file; the message shows
            // the path, which is empty when no candidate was found.
            if (string.IsNullOrEmpty(appPath) || !File.Exists(appPath))
            {
                throw new InvalidOperationException($"无法找到有效的应用程序路径: {appPath}");
            }

            // 先删除现有任务（如果存在）
            RemoveAutoStartTask(taskService);

            // 创建任务定义
            TaskDefinition taskDefinition = taskService.NewTask();
            // Description and author are informational only; IsAutoStartEnabled looks at the name,
            // enabled state and triggers.
            taskDefinition.RegistrationInfo.Description = TaskDescription;
            taskDefinition.RegistrationInfo.Author = "JALRELIX.V2";

            // 设置安全选项 - 以最高权限运行
            taskDefinition.Principal.RunLevel = TaskRunLevel.Highest;
            
            // 设置为当前交互式用户账户运行，只在用户登录时启动
            taskDefinition.Principal.LogonType = TaskLogonType.InteractiveToken;

            // 创建登录触发器 - 只在用户登录时启动，注销后不重新启动
            LogonTrigger logonTrigger = new LogonTrigger();
            logonTrigger.Delay = TimeSpan.FromSeconds(25); // 延迟25秒启动
            taskDefinition.Triggers.Add(logonTrigger);

            // 创建执行操作
            ExecAction execAction = new ExecAction(appPath, null, Path.GetDirectoryName(appPath));
            // No arguments are passed; the working directory is the executable's own folder, so
            // relative paths the program uses resolve there.
            taskDefinition.Actions.Add(execAction);

            // 设置任务选项
            taskDefinition.Settings.AllowDemandStart = true;
            taskDefinition.Settings.AllowHardTerminate = true;
            // Lets a start that was missed run as soon as possible afterwards.
            taskDefinition.Settings.StartWhenAvailable = true;
            // Both battery settings are off, so the task neither refuses to start nor is stopped
            // on battery power.
            taskDefinition.Settings.StopIfGoingOnBatteries = false;
            taskDefinition.Settings.DisallowStartIfOnBatteries = false;
            taskDefinition.Settings.ExecutionTimeLimit = TimeSpan.Zero; // 无执行时间限制

            // 注册任务
            taskService.RootFolder.RegisterTaskDefinition(TaskName, taskDefinition);
        }

        /// <summary>
        /// 删除开机自启动任务
        /// </summary>
        /// <param name="taskService">任务服务实例</param>
        private static void RemoveAutoStartTask(TaskService taskService)
        {
            try
            {
                // Looks the task up first, so disabling when nothing is registered does nothing
                // instead of failing.
                Microsoft.Win32.TaskScheduler.Task existingTask = taskService.GetTask(TaskName);
                if (existingTask != null)
                {
                    taskService.RootFolder.DeleteTask(TaskName, true);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 检查任务是否包含登录触发器
        /// </summary>
        /// <param name="task">任务实例</param>
        /// <returns>是否包含登录触发器</returns>
        private static bool HasLogonTrigger(Microsoft.Win32.TaskScheduler.Task task)
        {
            try
            {
                // Returns on the first LogonTrigger found; other trigger kinds are ignored, and a
                // task with no triggers counts as lacking one.
                foreach (Microsoft.Win32.TaskScheduler.Trigger trigger in task.Definition.Triggers)
                {
                    if (trigger is LogonTrigger)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                // A definition that cannot be read is treated as having no logon trigger.
                return false;
            }
        }

        /// <summary>
        /// 获取应用程序的完整路径
        /// </summary>
        /// <returns>应用程序路径</returns>
        private static string GetApplicationPath()
        {
            try
            {
                // 方法1: 通过当前进程获取
                using Process currentProcess = Process.GetCurrentProcess();
                // Tries three sources in order and returns the first that names an existing file
                // ending in .exe, compared case-insensitively; a path ending in another extension,
                // such as .dll, is passed over.
                string processPath = currentProcess.MainModule?.FileName;
                if (!string.IsNullOrEmpty(processPath) && File.Exists(processPath))
                {
                    if (processPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        return processPath;
                    }
                }

                // 方法2: 通过环境变量获取
                string environmentPath = Environment.ProcessPath;
                // Fallback used when the main module path is unavailable or not an .exe.
                if (!string.IsNullOrEmpty(environmentPath) && File.Exists(environmentPath))
                {
                    if (environmentPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        return environmentPath;
                    }
                }

                // 方法3: 通过程序集位置获取
                Assembly assembly = Assembly.GetEntryAssembly();
                if (assembly != null)
                {
                    // Location can be empty, for example for a single-file bundle, which is why it
                    // is checked before use.
                    string assemblyLocation = assembly.Location;
                    if (!string.IsNullOrEmpty(assemblyLocation) && File.Exists(assemblyLocation))
                    {
                        if (assemblyLocation.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            return assemblyLocation;
                        }
                    }
                }

                // No candidate qualified; CreateAutoStartTask turns this null into an
                // InvalidOperationException.
                return null;
            }
            catch (Exception)
            {
                // Any exception while probing, such as being denied access to MainModule, also
                // yields null.
                return null;
            }
        }

        /// <summary>
        /// 获取应用程序路径的详细调试信息
        /// </summary>
        /// <returns>调试信息字符串</returns>
        public static string GetAutoStartDebugInfo()
        {
            // Each section is appended as it is gathered, so if the scheduler query throws, the
            // report keeps the path section and ends with the error message.
            StringBuilder debugInfo = new StringBuilder();
            try
            {
                debugInfo.AppendLine("=== 任务计划程序开机自启动调试信息 ===");
                
                // 应用程序路径信息
                debugInfo.AppendLine("\n--- 应用程序路径信息 ---");
                using (Process currentProcess = Process.GetCurrentProcess())
                    debugInfo.AppendLine($"Process.MainModule路径: {currentProcess.MainModule?.FileName ?? "null"}");
                debugInfo.AppendLine($"Environment.ProcessPath: {Environment.ProcessPath ?? "null"}");
                debugInfo.AppendLine($"EntryAssembly路径: {Assembly.GetEntryAssembly()?.Location ?? "null"}");
                // Shows which of the three candidates above GetApplicationPath actually chose, or
                // nothing when it found none.
                debugInfo.AppendLine($"最终使用的应用程序路径: {GetApplicationPath()}");
                
                // 任务计划程序状态信息
                using (TaskService taskService = new TaskService())
                {
                    debugInfo.AppendLine("\n--- 任务计划程序状态 ---");
                    // Reads the stored task directly, so the report shows what is registered
                    // regardless of the current executable path.
                    Microsoft.Win32.TaskScheduler.Task existingTask = taskService.GetTask(TaskName);
                    if (existingTask == null)
                    {
                        debugInfo.AppendLine("任务状态: 未创建");
                    }
                    else
                    {
                        debugInfo.AppendLine($"任务状态: 已创建");
                        debugInfo.AppendLine($"任务启用状态: {(existingTask.Enabled ? "已启用" : "已禁用")}");
                        debugInfo.AppendLine($"任务描述: {existingTask.Definition.RegistrationInfo.Description}");
                        debugInfo.AppendLine($"运行级别: {existingTask.Definition.Principal.RunLevel}");
                        debugInfo.AppendLine($"登录类型: {existingTask.Definition.Principal.LogonType}");
                        debugInfo.AppendLine($"触发器数量: {existingTask.Definition.Triggers.Count}");
                        
                        foreach (Microsoft.Win32.TaskScheduler.Trigger trigger in existingTask.Definition.Triggers)
                        {
                            debugInfo.AppendLine($"  - 触发器类型: {trigger.TriggerType}");
                            if (trigger is LogonTrigger logonTrigger)
                            {
                                debugInfo.AppendLine($"    延迟时间: {logonTrigger.Delay}");
                            }
                        }
                        
                        debugInfo.AppendLine($"操作数量: {existingTask.Definition.Actions.Count}");
                        foreach (Microsoft.Win32.TaskScheduler.Action action in existingTask.Definition.Actions)
                        {
                            if (action is ExecAction execAction)
                            {
                                debugInfo.AppendLine($"  - 可执行文件: {execAction.Path}");
                                debugInfo.AppendLine($"    工作目录: {execAction.WorkingDirectory}");
                                debugInfo.AppendLine($"    参数: {execAction.Arguments}");
                            }
                        }
                        
                        debugInfo.AppendLine($"最后运行时间: {existingTask.LastRunTime}");
                        debugInfo.AppendLine($"最后运行结果: {existingTask.LastTaskResult}");
                        debugInfo.AppendLine($"下次运行时间: {existingTask.NextRunTime}");
                    }
                }

                // 检查自启动状态
                bool isEnabled = IsAutoStartEnabled();
                // IsAutoStartEnabled opens its own scheduler connection and applies the
                // enabled-plus-logon-trigger rule to the same task.
                debugInfo.AppendLine($"\n当前自启动状态: {(isEnabled ? "已启用" : "未启用")}");
            }
            catch (Exception ex)
            {
                debugInfo.AppendLine($"获取调试信息时出错: {ex.Message}");
            }
            
            return debugInfo.ToString();
        }
    }
}
