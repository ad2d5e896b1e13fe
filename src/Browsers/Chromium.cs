/*
 * Implements process checks, extension listing and extension removal for any Chromium-based
 * browser described by a ChromiumBrowserInfo. Listing finds profile folders under UserData, then
 * reads the manifest of the newest version of each extension in each profile's Extensions folder,
 * resolving localized names. Removal refuses to run while a matching process exists. It then
 * deletes the extension folder in every profile and drops its entry from Preferences and Secure
 * Preferences. Most file and JSON errors are swallowed, so failures appear as missing results
 * rather than exceptions.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrowsersExtensions.Browsers
{
    public static class Chromium
    {
        public static string GetProcessInfo(ChromiumBrowserInfo bi)
        {
            return Helper.GetProcessInfo(bi.ProcessName, bi.BrowserName);
        }

        public static bool IsProcessExist(ChromiumBrowserInfo bi)
        {
            // Matching is by process name, ignoring case; Process.ProcessName carries no ".exe"
            // suffix, so ProcessName is compared without it.
            return System.Diagnostics.Process.GetProcesses().Any(p => p.ProcessName.Equals(bi.ProcessName, StringComparison.OrdinalIgnoreCase));
        }

        public static void KillProcess(ChromiumBrowserInfo bi)
        {
            foreach (var p in System.Diagnostics.Process.GetProcesses().Where(p => p.ProcessName.Equals(bi.ProcessName, StringComparison.OrdinalIgnoreCase)))
            {
                // An exception from Kill is not caught here, so it reaches the caller and ends the
                // loop.
                p.Kill();
            }
        }

        // Find all Chromium browser profiles (e.g., Default, Profile 1, ... in User Data folder)
        public static List<string> GetProfileFolders(ChromiumBrowserInfo bi)
        {
            List<string> profiles = new List<string>();
            try
            {
                // Only immediate subfolders are checked. A missing UserData folder or an access
                // error is caught below and yields an empty or partial list.
                foreach (string dir in Directory.GetDirectories(bi.UserData))
                {
                    if (File.Exists(Path.Combine(dir, bi.ProfileRecognitionFile))) profiles.Add(dir);
                }
            }
            catch { }
            return profiles;
        }

        private static string ResolveLocalizedString(string extensionVersionPath, string locale, string msgReference)
        {
            // msgReference is like "__MSG_appName__" → key is "appName"
            string key = msgReference.Trim('_').Replace("MSG_", "");
            string localeFile = Path.Combine(extensionVersionPath, "_locales", locale, "messages.json");
            if (!File.Exists(localeFile)) return msgReference; // can't resolve, return as-is
            try
            {
                var msgs = JObject.Parse(File.ReadAllText(localeFile));
                // Case-insensitive key lookup
                var prop = msgs.Properties().FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase));
                // A matching key without a non-empty "message" value falls back to the original
                // placeholder text.
                string message = prop?.Value?["message"]?.ToString();
                return string.IsNullOrEmpty(message) ? msgReference : message;
            }
            catch { return msgReference; }
        }

        // Find all extensions installed in a specific profile
        public static IEnumerable<BrowserExtension> FindExtensions(ChromiumBrowserInfo bi, string ProfilePath)
        {
            var exts = new List<BrowserExtension>();
            string extRoot = Path.Combine(ProfilePath, "Extensions");
            if (!Directory.Exists(extRoot)) return exts;

            foreach (string extDir in Directory.GetDirectories(extRoot))
            {
                string extId = Path.GetFileName(extDir);
                // Each extension may have multiple version folders, pick the latest
                var versionDirs = Directory.GetDirectories(extDir);
                if (versionDirs.Length == 0) continue;

                // Sort version folders and pick the highest one
                var latestVersionDir = versionDirs.OrderByDescending(p => Version.TryParse(Path.GetFileName(p).Split('_')[0], out var v) ? v : new Version()).ThenByDescending(p => p).First();
                var manifestPath = Path.Combine(latestVersionDir, "manifest.json");

                if (!File.Exists(manifestPath)) continue;

                try
                {
                    JObject manifest = JObject.Parse(File.ReadAllText(manifestPath));
                    string name = manifest["name"]?.ToString() ?? "";
                    string description = manifest["description"]?.ToString() ?? "";
                    string version = manifest["version"]?.ToString() ?? "";
                    // Extensions without default_locale are resolved against the "en" locale
                    // folder.
                    string defaultLocale = manifest["default_locale"]?.ToString() ?? "en";

                    // Resolve __MSG_ placeholders
                    if (name.StartsWith("__MSG_")) name = ResolveLocalizedString(latestVersionDir, defaultLocale, name);
                    if (description.StartsWith("__MSG_")) description = ResolveLocalizedString(latestVersionDir, defaultLocale, description);

                    // The version is appended to the description in parentheses with no space,
                    // e.g. "Blocks ads(1.2.3)".
                    exts.Add(new BrowserExtension(extId, name, bi.Browser, description + "(" + version + ")", latestVersionDir));
                }
                catch { continue; }
            }

            return exts;
        }

        public static IEnumerable<BrowserExtension> GetExtensions(ChromiumBrowserInfo bi)
        {
            List<BrowserExtension> list = new List<BrowserExtension>();

            // Get the list of all Chromium browser profile folders
            foreach (string dir in GetProfileFolders(bi)) // e.g., Default, Profile 1
            {
                // An extension installed in several profiles appears once per profile, each entry
                // with its own folder path.
                list.AddRange(FindExtensions(bi, dir));
            }

            return list;
        }

        public static void RemoveExtension(ChromiumBrowserInfo bi, BrowserExtension browserExtension)
        {
            // Checked before any profile is touched, so a running browser leaves every file
            // unchanged.
            if (IsProcessExist(bi))
            {
                throw new Exception($"{bi.BrowserName} is running. Please close the browser.");
            }
            foreach (String profilePath in GetProfileFolders(bi))
            {
                // Removal goes by Id across every recognised profile, not only the profile the
                // extension was listed from.
                RemoveExtensionFromProfile(profilePath, bi, browserExtension.Id);
            }
        }

        public static void RemoveExtensionFromProfile(string profilePath, ChromiumBrowserInfo bi, string extensionId)
        {
            if (string.IsNullOrWhiteSpace(profilePath) || !Directory.Exists(profilePath))
                return;
            if (string.IsNullOrWhiteSpace(extensionId))
                return;

            string extensionFolder = Path.Combine(profilePath, "Extensions", extensionId);
            string preferencesPath = Path.Combine(profilePath, "Preferences");
            string securePreferencesPath = Path.Combine(profilePath, "Secure Preferences");

            // Deletion errors are ignored, so the preference entries are still removed even if the
            // folder remains.
            if (Directory.Exists(extensionFolder))
            {
                try
                {
                    Directory.Delete(extensionFolder, true);
                }
                catch
                { }
            }

            if (File.Exists(preferencesPath))
            {
                RemoveExtensionFromJsonFile(preferencesPath, extensionId, bi.JsonSettings);
            }

            if (File.Exists(securePreferencesPath))
            {
                RemoveExtensionFromJsonFile(securePreferencesPath, extensionId, bi.JsonSettings);
            }
        }
        private static void RemoveExtensionFromJsonFile(string filePath, string extensionId, string jsonSettings)
        {
            try
            {
                var json = JObject.Parse(File.ReadAllText(filePath));
                // Looks up extensions.<jsonSettings>, the object keyed by extension id. A missing
                // or non-object level gives null, and the file is left untouched.
                JObject settings = (json["extensions"] as JObject)?[jsonSettings] as JObject;
                if (settings != null && settings.Property(extensionId) != null)
                {
                    settings.Property(extensionId)?.Remove();
                    // The file is rewritten only after an entry is removed. json.ToString() writes
                    // indented JSON, so the whole file is reformatted.
                    File.WriteAllText(filePath, json.ToString());
                }
            }
            catch
            {
            }
        }
    }
}
