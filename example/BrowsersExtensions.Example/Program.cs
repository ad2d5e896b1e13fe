/*
 * Command-line entry point that lists browser extensions, removes one by id, or ends a browser's
 * processes. Main checks the argument count and the first word, then looks the browser name up in
 * Browsers and calls that browser's delegates. Exit code 0 means success. Exit code 1 means the id
 * was not found or the removal threw. Exit code 2 means the arguments matched no command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrowsersExtensions.Browsers;

namespace BrowsersExtensions.Example
{
    /// <summary>
    /// Usage: list | remove &lt;brave|edge|ie&gt; &lt;id&gt; | kill &lt;brave|edge|ie&gt;
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Bundles one browser's static operations as delegates, so Main can treat every browser
        /// the same way.
        /// </summary>
        private class Browser
        {
            public Func<string> GetProcessInfo;
            public Func<bool> IsProcessExist;
            public Action KillProcess;
            public Func<IEnumerable<BrowserExtension>> GetExtensions;
            public Action<BrowserExtension> RemoveExtension;
        }

#pragma warning disable 618 // InternetExplorer.GetExtensions is obsolete
        /// <summary>
        /// Keys are the browser names typed on the command line. The default string comparer is
        /// case-sensitive, so "Edge" matches no entry and the usage text is shown.
        /// </summary>
        private static readonly Dictionary<string, Browser> Browsers = new Dictionary<string, Browser>
        {
            ["brave"] = new Browser { GetProcessInfo = Brave.GetProcessInfo, IsProcessExist = Brave.IsProcessExist, KillProcess = Brave.KillProcess, GetExtensions = Brave.GetExtensions, RemoveExtension = Brave.RemoveExtension },
            ["edge"] = new Browser { GetProcessInfo = MicrosoftEdge.GetProcessInfo, IsProcessExist = MicrosoftEdge.IsProcessExist, KillProcess = MicrosoftEdge.KillProcess, GetExtensions = MicrosoftEdge.GetExtensions, RemoveExtension = MicrosoftEdge.RemoveExtension },
            ["ie"] = new Browser { GetProcessInfo = InternetExplorer.GetProcessInfo, IsProcessExist = InternetExplorer.IsProcessExist, KillProcess = InternetExplorer.KillProcess, GetExtensions = InternetExplorer.GetExtensions, RemoveExtension = InternetExplorer.RemoveExtension },
        };
#pragma warning restore 618

        public static int Main(string[] args)
        {
            Browser browser = null;
            if (args.Length == 1 && args[0] == "list")
            {
                // Prints the process status of every registered browser, each followed by its
                // extensions indented two spaces.
                foreach (var b in Browsers.Values)
                {
                    Console.WriteLine(b.GetProcessInfo());
                    foreach (var extension in b.GetExtensions())
                    {
                        Console.WriteLine($"  {extension.Id}  {extension.Name}  {extension.Descriptor}");
                    }
                }
            }
            else if (args.Length == 3 && args[0] == "remove" && Browsers.TryGetValue(args[1], out browser))
            {
                // Looks for an exact, case-sensitive id match and takes the first one if several
                // extensions share that id.
                var extension = browser.GetExtensions().FirstOrDefault(e => e.Id == args[2]);
                if (extension == null)
                {
                    Console.WriteLine($"No extension has the id {args[2]}.");
                    return 1;
                }
                // Any exception from the removal is reported only by its message and turns into
                // exit code 1, not a crash.
                try
                {
                    browser.RemoveExtension(extension);
                    Console.WriteLine($"Removed {extension.Name}.");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return 1;
                }
            }
            else if (args.Length == 2 && args[0] == "kill" && Browsers.TryGetValue(args[1], out browser))
            {
                // Checks again after killing, so the output reflects whether any process survived
                // the kill.
                browser.KillProcess();
                Console.WriteLine(browser.IsProcessExist() ? "Still running." : "Not running.");
            }
            else
            {
                // Also reached when the command is known but the browser is not, for example
                // "remove chrome x".
                Console.WriteLine("Usage: list | remove <brave|edge|ie> <id> | kill <brave|edge|ie>");
                return 2;
            }
            return 0;
        }
    }
}
