using System;
using System.Diagnostics;
using System.Linq;

namespace BrowsersExtensions
{
    public static class Helper
    {
        /// <summary>
        /// The Local Application Data folder of the current user.
        /// </summary>
        public static string LocalAppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        /// <summary>
        /// Gets the info about work the proccesses of the browser.
        /// </summary>
        public static string GetProcessInfo(string processName, string browserName)
        {
            var ids = Process.GetProcessesByName(processName).Select(p => p.Id).ToList();
            return ids.Count == 0
                ? $"{browserName} is not running."
                : $"{browserName} is running (processes: {string.Join(", ", ids)}).";
        }

        /// <summary>
        /// Gets the path of the executable file at the start of a command line.
        /// </summary>
        public static string PrepareExePath(string command)
        {
            command = command.Trim();
            if (command.StartsWith("\"")) return command.Split('"')[1];
            var exeEnd = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exeEnd < 0 ? command : command.Substring(0, exeEnd + 4);
        }
    }
}
