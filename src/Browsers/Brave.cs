/*
 * Describes the Brave installation as a ChromiumBrowserInfo and exposes static process and
 * extension operations that each hand that descriptor to the shared Chromium routines, so Brave
 * adds no logic of its own.
 */
using System.Collections.Generic;

namespace BrowsersExtensions.Browsers
{
    public static class Brave
    {
        /// <summary>
        /// Profile folders under UserData count only if they contain ProfileRecognitionFile.
        /// JsonSettings names the key under "extensions" in the preference files from which removed
        /// extensions are dropped.
        /// </summary>
        public static readonly ChromiumBrowserInfo BraveBrowser = new ChromiumBrowserInfo()
        {
            Browser = BrowserType.Brave,
            BrowserName = "Brave",
            ProcessName = "brave",
            JsonSettings = "settings",
            ProfileRecognitionFile = "Google Profile.ico",
            UserData = System.IO.Path.Combine(Helper.LocalAppData, @"BraveSoftware\Brave-Browser\User Data"),
        };

        public static string GetProcessInfo()
        {
            return Chromium.GetProcessInfo(BraveBrowser);
        }

        public static bool IsProcessExist()
        {
            return Chromium.IsProcessExist(BraveBrowser);
        }

        public static void KillProcess()
        {
            Chromium.KillProcess(BraveBrowser);
        }

        public static IEnumerable<BrowserExtension> GetExtensions()
        {
            return Chromium.GetExtensions(BraveBrowser);
        }

        public static void RemoveExtension(BrowserExtension browserExtension)
        {
            Chromium.RemoveExtension(BraveBrowser, browserExtension);
        }
    }
}
