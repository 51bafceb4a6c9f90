/*
 * Runs as a helper process that replaces application files and refreshes configuration while the
 * application's processes are stopped, and picks its mode from the first argument. "Elevated"
 * reads its parameters from the registry, stops the service, copies the listed files, restarts the
 * service and re-registers the shell extension; "Portable" takes its parameters from the command
 * line and only waits for processes to exit before copying; "Install" only rewrites configuration;
 * any other argument is treated as a UI executable to wait for and relaunch. Elevated and Portable
 * share one named mutex, so only one of these runs proceeds at a time. Each step catches its own
 * exceptions and logs or shows them, then folds the failure into a nonzero return code instead of
 * aborting the whole run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;
using MelreLin;


namespace MelreLin.Update
{
    public class Program
    {
        // ReSharper disable InconsistentNaming
        private const string UpdateArgumentsSubKey = @"Update\Arguments";
        private WMIHelpers wmi = new WMIHelpers();
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide namespace, so a run in another
        /// session also blocks this one.
        /// </summary>
        private const string MutexName = @"Global\UpdateApp";
        private const string ShellExtensionDll = "MelreLin.ShellExtension.dll";
        /// <summary>
        /// Manifest names of the default config files embedded in this assembly, which
        /// UpdateConfigFiles writes over the installed configs.
        /// </summary>
        private const string ConfigResourceName = "MelreLin.Update.Resources.MelreLin.Service.exe.config";
        private const string UIConfigResourceName = "MelreLin.Update.Resources.MelreLin.TrayIcon.exe.config";
        /// <summary>
        /// Root node of the older configuration layout, used to read values saved in that layout.
        /// </summary>
        private const string OldRootNode = "MelreLin";
        // ReSharper restore InconsistentNaming

        static int Main(string[] args)
        {
            // With no arguments the program only prints a notice and returns 400.
            if (args == null || args.Length < 1)
            {
                Console.WriteLine("This program is used internally by melreLin. It should not be executed directly.");
                return 400;
            }

            if (args != null && args.Length > 0)
            {
                // Mode keywords are compared case-insensitively, so "install" and "INSTALL" both
                // match.
                if (string.Compare(args[0], "Elevated", true) == 0)
                {
                    return RunElevated();
                }
                else if (string.Compare(args[0], "Install", true) == 0)
                {
                    return RunInstall();
                }
                else if (string.Compare(args[0], "Portable", true) == 0)
                {
                    return RunPortable(args);
                }
                // Any other first argument is taken as a UI executable path; if it resolves to
                // null or empty, Main falls through and returns 1000.
                string uiExecutablePath = FileUtils.GetAbsolutePath(args[0]);
                if (!string.IsNullOrEmpty(uiExecutablePath))
                {
                    return RunUI(uiExecutablePath);
                }
            }
            return 1000;
        }

        /// <summary>
        /// Install mode only rewrites configuration, and any failure is logged and returned as 100.
        /// </summary>
        private static int RunInstall()
        {
            try
            {
                UpdateConfigFiles();
                return 0;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return 100;
            }
        }

        /// <summary>
        /// Waits for the UI processes, then for those the parameterless overload waits on, then
        /// starts the UI again even if a wait failed. A failed wait is shown in a message box and
        /// sets 2 or 4, so a failure in the second wait overwrites the code from the first.
        /// </summary>
        private static int RunUI(string uiExecutablePath)
        {
            try
            {
                int returnCode = 0;

                try
                {
                    ProcessUtils.WaitForProcessesExit(uiExecutablePath);
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                    returnCode = 2;
                }

                try
                {
                    ProcessUtils.WaitForProcessesExit();
                }
                catch (Exception ex)
                {
                    ShowError(ex);
                    returnCode = 4;
                }

                ProcessUtils.ShellExecute(uiExecutablePath, null, null);

                return returnCode;
            }
            catch (Exception ex)
            {
                ShowError(ex);
                return 100;
            }
        }

        /// <summary>
        /// Expects args[1] as the file list path, args[2] as the UI executable name and args[3] as
        /// the service executable name, and an empty name skips that wait.
        /// </summary>
        private static int RunPortable(string[] args)
        {
            System.Threading.Mutex mutex;
            try
            {
                bool createdNew;
                // If the mutex already exists, another update is running, so this run returns 101
                // without touching any files.
                mutex = SystemUtils.CreateMutex(MutexName, out createdNew);
                if (!createdNew)
                {
                    return 101;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                return 101;
            }

            try
            {
                // Fewer than four arguments returns 1, and the finally block still releases the
                // mutex.
                if (args.Length < 4)
                {
                    return 1;
                }

                string lastUpdateFile = args[1];
                string uiExecutableName = args[2];
                bool waitForUIExit = !string.IsNullOrEmpty(uiExecutableName);
                string serviceExecutableName = args[3];
                bool waitForServiceExit = !string.IsNullOrEmpty(serviceExecutableName);

                int returnCode = 0;

                try
                {
                    if (waitForUIExit)
                    {
                        ProcessUtils.WaitForProcessesExit(uiExecutableName);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    returnCode = 2;
                }

                try
                {
                    if (waitForServiceExit)
                    {
                        ProcessUtils.WaitForProcessesExit(serviceExecutableName);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    returnCode = 2;
                }

                try
                {
                    // The list is read in full and deleted before any copy starts, so a copy that
                    // fails partway does not leave the list behind.
                    string[] lines = File.ReadAllLines(lastUpdateFile);
                    File.Delete(lastUpdateFile);

                    int length = lines.Length - 1;
                    for (int i = 0; i < length; i += 2)
                    {
                        string source = lines[i];
                        string target = lines[i + 1];
                        FileUtils.CopyAndDeleteFile(source, target, 10);
                    }

                    // Configs are refreshed only after every pair has been copied without an
                    // exception, and any failure in this block gives return code 3.
                    UpdateConfigFiles();
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    returnCode = 3;
                }

                return returnCode;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return 100;
            }
            finally
            {
                // Reached only when this run created the mutex, because the earlier returns leave
                // before this try block.
                mutex.ReleaseMutex();
                mutex.Close();
            }
        }

        /// <summary>
        /// Takes its parameters from registry values under the options root's Update\Arguments
        /// subkey (ServiceName, TempFile, UIExecutablePath, IsRestartUIRequired and LastUpdate)
        /// instead of the command line.
        /// </summary>
        private static int RunElevated()
        {
            System.Threading.Mutex mutex;
            try
            {
                bool createdNew;
                mutex = SystemUtils.CreateMutex(MutexName, out createdNew);
                if (!createdNew)
                {
                    return 101;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                return 101;
            }

            try
            {
                // ReSharper disable InconsistentNaming
                string updateArgumentsPath = Path.Combine(Constants.OptionsRoot, UpdateArgumentsSubKey);
                IDictionary values = SystemUtils.RegistryGetValues(updateArgumentsPath);
                // An empty subkey means no update was requested, so the method returns 1.
                if (values.Count == 0)
                {
                    return 1;
                }

                string ServiceName = Convert.ToString(values["ServiceName"]);
                string TempFile = Convert.ToString(values["TempFile"]);
                string UIExecutablePath = Convert.ToString(values["UIExecutablePath"]);
                // The value is true only when the stored text equals "True", ignoring case.
                bool IsRestartUIRequired = string.Compare(Convert.ToString(values["IsRestartUIRequired"]), bool.TrueString, true) == 0;

                // LastUpdate holds UTC ticks, and a run within two minutes of the stored start
                // returns 102; for example, a start stored 90 seconds ago plus 2 minutes is still
                // later than now, so the run stops here.
                DateTime updateStartedAt = new DateTime(Convert.ToInt64(values["LastUpdate"]));
                if (updateStartedAt.AddMinutes(2) > DateTime.UtcNow)
                {
                    return 102;
                }
                // The new start time is stored before any work is done, so a second launch inside
                // the window is refused even if this run fails later.
                SystemUtils.RegistrySetValue(updateArgumentsPath, "LastUpdate", DateTime.UtcNow.Ticks.ToString());
                // ReSharper restore InconsistentNaming

                int returnCode = 0;

                try
                {
                    if (IsRestartUIRequired)
                    {
                        ProcessUtils.WaitForProcessesExit(UIExecutablePath); //must not continue with UI running
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    returnCode = 2;
                }

                try
                {
                    // Failures to stop or start the service are only logged and leave the return
                    // code unchanged.
                    ServiceUtils.StopService(ServiceName, TimeSpan.FromSeconds(30));
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }

                try
                {
                    // Any process still running from the service's image path is killed, with a 5
                    // second timeout, before the files are copied.
                    string serviceExecutablePath = ServiceUtils.GetServiceImagePath(ServiceName);
                    ProcessUtils.KillProcesses(serviceExecutablePath, TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }

                try
                {
                    // Uses the same pair-wise copy as portable mode: the temp file is read in full
                    // and deleted before copying.
                    string[] lines = File.ReadAllLines(TempFile);
                    File.Delete(TempFile);

                    int length = lines.Length - 1;
                    for (int i = 0; i < length; i += 2)
                    {
                        string source = lines[i];
                        string target = lines[i + 1];
                        FileUtils.CopyAndDeleteFile(source, target, 10);
                    }

                    UpdateConfigFiles();
                }
                catch (Exception ex)
                {
                    LogError(ex);
                    returnCode = 3;
                }

                try
                {
                    // The service is started again whether or not the file copy succeeded.
                    ServiceUtils.StartService(ServiceName, TimeSpan.FromSeconds(30));
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }

                try
                {
                    // The shell extension DLL next to the entry file is loaded and registered for
                    // COM, and SetCodeBase records the file's location in the registration.
                    Assembly assembly = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(FileUtils.EntryFile), ShellExtensionDll));
                    var registrationServices = new System.Runtime.InteropServices.RegistrationServices();
                    registrationServices.RegisterAssembly(assembly,System.Runtime.InteropServices.AssemblyRegistrationFlags.SetCodeBase);
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }

                return returnCode;
            }
            catch (Exception ex)
            {
                LogError(ex);
                return 100;
            }
            finally
            {
                mutex.ReleaseMutex();
                mutex.Close();
            }
        }

        /// <summary>
        /// For each service config in the entry file's directory, reads values in both the old and
        /// the current layout, overwrites the file with the embedded default, and then copies the
        /// chosen values back in. UI configs are simply replaced by their embedded default, so
        /// their earlier values are not kept.
        /// </summary>
        private static void UpdateConfigFiles()
        {
            foreach (string configPath in Directory.GetFiles(Path.GetDirectoryName(FileUtils.EntryFile), Constants.ServiceConfigFile))
            {
                //load current configuration
                ConfigDataModelBase oldConfig = new ConfigDataModelBase(configPath, OldRootNode); // < 1.2 config data destination
                oldConfig.ReadConfigFile();
                ConfigDataModelBase newConfig = new ConfigDataModelBase(configPath);             // >= 1.2 config data destination
                newConfig.ReadConfigFile();

                // Current-layout values are used only when the old layout has no Username (or,
                // failing that, no LogFile) and the current layout has one; otherwise the
                // old-layout values are carried over.
                if (string.IsNullOrEmpty(oldConfig.Username) && !string.IsNullOrEmpty(newConfig.Username))
                {
                    oldConfig = newConfig;
                }
                else if (string.IsNullOrEmpty(oldConfig.LogFile) && !string.IsNullOrEmpty(newConfig.LogFile))
                {
                    oldConfig = newConfig;
                }

                //save default configuration
                string defaultConfigData = ResourceHelper.GetResourceString(ConfigResourceName);
                File.WriteAllText(configPath, defaultConfigData);
                ConfigDataModelBase newDefaultConfig = new ConfigDataModelBase(configPath);

                //update configuration with old values
                oldConfig.CopyTo(newDefaultConfig);
                newDefaultConfig.SaveConfigFile(false);
            }

            foreach (string uiConfigPath in Directory.GetFiles(Path.GetDirectoryName(FileUtils.EntryFile), Constants.UIConfigFile))
            {
                //save default UI configuration
                string defaultConfigData = ResourceHelper.GetResourceString(UIConfigResourceName);
                File.WriteAllText(uiConfigPath, defaultConfigData);
            }
        }

        private static void ShowError(Exception ex)
        {
            // Shows the stack trace as the text and the message as the caption, and
            // DefaultDesktopOnly places the box on the active desktop.
            MessageBox.Show(ex.StackTrace, ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
        }

        private static void LogError(Exception ex)
        {
            // Any failure while logging is swallowed, so LogError never throws out of the catch
            // blocks that call it.
            try
            {
                string logFile = Path.ChangeExtension(FileUtils.EntryFile, ".log");
                // Appends one line per error to a .log file named after the entry file.
                File.AppendAllText(logFile, string.Format("Update Error: {0}:{1}, StackTrace: {2}\r\n", ex.GetType().Name, ex.Message, ex.StackTrace));
            }
            catch // ReSharper disable once EmptyGeneralCatchClause
            {            
            }
        }
    }
}
