using System;
using System.Collections;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace MelreLin
{
    internal static class SystemUtils
    {
        // Holds the lock file that stands in for a named mutex under Mono until the process exits.
        private static FileStream mutexLockFile;

        /// <summary>
        /// Returns the named mutex owned by the caller when createdNew is true.
        /// </summary>
        public static Mutex CreateMutex(string name, out bool createdNew)
        {
            var mutex = new Mutex(true, name, out createdNew);
            if (createdNew && Type.GetType("Mono.Runtime") != null)
            {
                // Mono shares named mutexes only within one process; a file lock extends it to other processes.
                var lockFile = new FileStream(Path.Combine(Path.GetTempPath(), name.Replace('\\', '_') + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                try
                {
                    lockFile.Lock(0, 1);
                    mutexLockFile = lockFile;
                }
                catch (IOException)
                {
                    lockFile.Close();
                    mutex.ReleaseMutex();
                    createdNew = false;
                }
            }
            return mutex;
        }

        /// <summary>
        /// The values of a key under HKEY_LOCAL_MACHINE; empty when the key is missing.
        /// </summary>
        public static IDictionary RegistryGetValues(string subKey)
        {
            var values = new Hashtable();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
            {
                if (key != null)
                {
                    foreach (string name in key.GetValueNames())
                        values[name] = key.GetValue(name);
                }
            }
            return values;
        }

        public static void RegistrySetValue(string subKey, string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(subKey))
                key.SetValue(name, value);
        }
    }
}
