/*
 * Describes the Microsoft Edge installation as a ChromiumBrowserInfo and exposes static process
 * and extension operations that each pass that descriptor to the shared Chromium routines, adding
 * no Edge-specific logic.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace BrowsersExtensions.Browsers
{
    public static class MicrosoftEdge
    {
        /// <summary>
        /// Folders under UserData are treated as profiles only when they contain
        /// ProfileRecognitionFile. JsonSettings selects the object under "extensions" in
        /// Preferences and Secure Preferences whose entry is removed along with an extension.
        /// </summary>
        public static readonly ChromiumBrowserInfo MSEdge = new ChromiumBrowserInfo()
        {
            Browser = BrowserType.MSEdge,
            BrowserName = "Microsoft Edge", // Display name
            JsonSettings = "settings",
            ProcessName = "msedge", // Process name for Microsoft Edge
            ProfileRecognitionFile = "Edge Profile.ico",
            UserData = Path.Combine(Helper.LocalAppData, @"Microsoft\Edge\User Data"), // Path to user data
        };

        public static string GetProcessInfo()
        {
            return Chromium.GetProcessInfo(MSEdge);
        }

        public static bool IsProcessExist()
        {
            return Chromium.IsProcessExist(MSEdge);
        }

        public static void KillProcess()
        {
            Chromium.KillProcess(MSEdge);
        }

        public static IEnumerable<BrowserExtension> GetExtensions()
        {
            return Chromium.GetExtensions(MSEdge);
        }

        public static void RemoveExtension(BrowserExtension browserExtension)
        {
            Chromium.RemoveExtension(MSEdge, browserExtension);
        }
    }
}
