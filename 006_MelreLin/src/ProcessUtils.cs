using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MelreLin
{
    internal static class ProcessUtils
    {
        /// <summary>
        /// Waits until no process runs the program, given as a full path or as a bare program name.
        /// </summary>
        public static void WaitForProcessesExit(string pathOrName)
        {
            foreach (Process process in GetProcesses(pathOrName))
            {
                // Polled: Mono cannot wait for a process that it did not start.
                using (process)
                {
                    while (!process.HasExited)
                        Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Waits until every other running instance of this program has exited.
        /// </summary>
        public static void WaitForProcessesExit()
        {
            WaitForProcessesExit(FileUtils.EntryFile);
        }

        public static void ShellExecute(string fileName, string arguments, string workingDirectory)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = true, WorkingDirectory = workingDirectory };
            using (Process.Start(startInfo))
            {
            }
        }

        public static void KillProcesses(string executablePath, TimeSpan timeout)
        {
            foreach (Process process in GetProcesses(executablePath))
            {
                using (process)
                {
                    process.Kill();
                    process.WaitForExit((int)timeout.TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// Processes other than this one that run the program.
        /// </summary>
        private static List<Process> GetProcesses(string pathOrName)
        {
            bool byName = Path.GetFileName(pathOrName) == pathOrName;
            int currentId = Process.GetCurrentProcess().Id;
            var result = new List<Process>();
            foreach (Process process in Process.GetProcesses())
            {
                string programPath = null;
                try
                {
                    if (process.Id != currentId)
                        programPath = GetProgramPath(process);
                }
                catch // the process has exited or belongs to another user
                {
                }

                bool matches = programPath != null && (byName
                    ? string.Compare(Path.GetFileName(programPath), pathOrName, true) == 0 || string.Compare(Path.GetFileNameWithoutExtension(programPath), pathOrName, true) == 0
                    : string.Compare(programPath, pathOrName, true) == 0);
                if (matches)
                    result.Add(process);
                else
                    process.Dispose();
            }
            return result;
        }

        private static string GetProgramPath(Process process)
        {
            string mainModule = process.MainModule.FileName;
            string procFolder = "/proc/" + process.Id;
            if (!Path.GetFileName(mainModule).StartsWith("mono") || !Directory.Exists(procFolder))
                return mainModule;

            // Under Mono the main module is the runtime; the program is the first .exe on its command
            // line, and the runtime maps that file, so the memory map gives its full path.
            foreach (string argument in File.ReadAllText(procFolder + "/cmdline").Split('\0'))
            {
                if (!argument.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (Path.IsPathRooted(argument))
                    return argument;
                string suffix = "/" + Path.GetFileName(argument);
                foreach (string line in File.ReadAllLines(procFolder + "/maps"))
                {
                    if (line.EndsWith(suffix))
                        return line.Substring(line.IndexOf('/'));
                }
                return argument;
            }
            return mainModule;
        }
    }
}
