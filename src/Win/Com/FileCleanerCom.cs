using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;

using Microsoft.Win32;

namespace BrowsersExtensions.Com
{
    /// <summary>
    /// Does the work on the registry, the processes and the files that needs administrator rights.
    /// </summary>
    public class FileCleanerCom
    {
        public static readonly FileCleanerCom Instance = new FileCleanerCom();

        /// <summary>
        /// Determines if the current process runs without administrator rights.
        /// </summary>
        public static bool IsNeedAdminRights()
        {
            return !new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <param name="rootKeyName">A root key name such as "HKEY_CLASSES_ROOT" or a hive name such as "LocalMachine".</param>
        public void DeleteRegistrySubKeyTree(string rootKeyName, string subKey, bool registry32)
        {
            using (RegistryKey rootKey = OpenRootKey(rootKeyName, registry32))
            {
                rootKey.DeleteSubKeyTree(subKey, false);
            }
        }

        public void DeleteRegistryValue(string rootKeyName, string subKey, string valueName, bool registry32)
        {
            using (RegistryKey rootKey = OpenRootKey(rootKeyName, registry32))
            using (RegistryKey key = rootKey.OpenSubKey(subKey, true))
            {
                key?.DeleteValue(valueName, false);
            }
        }

        /// <summary>
        /// Ends the processes started from the .exe file with that name.
        /// </summary>
        public void TerminateProcessById(string exeFile)
        {
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeFile)))
            {
                process.Kill();
            }
        }

        public void DeleteFolder(string path)
        {
            Directory.Delete(path, true);
        }

        /// <summary>
        /// Gets the keys "hive\path" of the user hives under HKEY_USERS that hold the path, joined with '\n'.
        /// </summary>
        public string GetUsersRegistryKeysByPath(string path)
        {
            using (RegistryKey usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
            {
                return string.Join("\n", usersKey.GetSubKeyNames().Select(hive => hive + @"\" + path).Where(key =>
                {
                    using (RegistryKey subKey = usersKey.OpenSubKey(key)) return subKey != null;
                }));
            }
        }

        private static RegistryKey OpenRootKey(string rootKeyName, bool registry32)
        {
            var hive = (RegistryHive)Enum.Parse(typeof(RegistryHive), rootKeyName.Replace("HKEY_", string.Empty).Replace("_", string.Empty), true);
            return RegistryKey.OpenBaseKey(hive, registry32 ? RegistryView.Registry32 : RegistryView.Default);
        }
    }
}
