using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BrowsersExtensions.Com;

using Microsoft.Win32;

namespace BrowsersExtensions.Browsers
{
    /// <summary>
    /// Work with InternetExplorer.
    /// </summary>
    public static class InternetExplorer
    {
        /// <summary>
        /// Compared case-insensitively with Process.ProcessName, which never includes the ".exe"
        /// suffix, so the bare name is what matches a running browser. IsProcessExist and
        /// KillProcess both use it, and GetProcessInfo passes it on to Helper.
        /// </summary>
        private const string ProcessName = "iexplore";
        /// <summary>
        /// Display name handed to Helper.GetProcessInfo together with ProcessName; nothing else in
        /// this class reads it.
        /// </summary>
        private const string BrowserName = "Internet Explorer";
        /// <summary>
        /// Tag written to CPUType on every entry that GetExtensionsForNineAndHigherVersions returns
        /// normally. These are the entries found under the Wow6432Node toolbar key and the per-user
        /// Ext\Settings key.
        /// </summary>
        private const string x64BitProcessor = "64bit";
        /// <summary>
        /// Tag for the entries that GetExtensionsWin8x86 returns normally. It is also the first
        /// part of the tag that GetExtensions gives to entries found through Ext\Stats.
        /// </summary>
        private const string x86BitProcessor = "32bit";
        /// <summary>
        /// Appended to x86BitProcessor with its leading space intact, giving "32bit For Old
        /// Version" for entries found through Ext\Stats.
        /// </summary>
        private const string forOldIE = " For Old Version";

        /// <summary>
        /// Filled by IsSpecialFolder on its first call and reused afterwards, so every later call
        /// compares against the same snapshot of folder paths. It stays null until then.
        /// </summary>
        private static List<string> _specialFolders;

        /// <summary>
        /// Gets the info about work the proccess of the browser.
        /// </summary>
        /// <returns></returns>
        public static string GetProcessInfo()
        {
            // Delegates to Helper with the bare process name and the display name. The content and
            // format of the returned text are decided by that helper, not here.
            return Helper.GetProcessInfo(ProcessName, BrowserName);
        }

        /// <summary>
        /// Determines if the proccess of the Internet Explorer is being executed or not.
        /// </summary>
        /// <returns></returns>
        public static bool IsProcessExist()
        {
            // Takes a snapshot of all processes at call time, so a browser started right after the
            // check is not seen. RemoveExtension uses this result as its guard before it changes
            // anything.
            return Process.GetProcesses().Any(p => p.ProcessName.Equals(ProcessName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Kills the process of the browser.
        /// </summary>
        public static void KillProcess()
        {
            // Each process named iexplore, in any letter case, is killed in turn. An exception
            // from Kill, for example when access is denied, leaves this method and ends the loop,
            // so later matches are not reached.
            foreach (var process in Process.GetProcesses().Where(p => p.ProcessName.Equals(ProcessName, StringComparison.OrdinalIgnoreCase)))
            {
                process.Kill();
            }
        }

        /// <summary>
        /// Gets the extensions of the Internet Explorer.
        /// </summary>
        /// <returns></returns>
        [Obsolete("This method is not working on IE 9.0 +")]
        public static IEnumerable<BrowserExtension> GetExtensions()
        {
            // Kept outside the try so that whatever was collected before a failure is still
            // filtered, sorted and returned. The catch below swallows every exception, so the
            // caller never sees an error from this listing.
            var extensions = new List<BrowserExtension>();
            try
            {
                // Under the current user, Ext\Stats has one subkey per CLSID. Each of these is
                // checked below for an iexplore child that carries a Type value.
                using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (var extStatsKey = rootKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Stats"))
                {
                    // A missing Stats key yields no entries here, but the other two sources are
                    // still added after this block.
                    if (extStatsKey != null)
                    {
                        // Subkey names are taken as CLSIDs exactly as stored. They are used both
                        // to open the iexplore child and to look up the InprocServer32 path.
                        foreach (var clsid in extStatsKey.GetSubKeyNames())
                        {
                            // Only CLSIDs with an iexplore child are considered; CLSIDs that have
                            // only other child keys are passed over.
                            using (var extStatsClsidKey = extStatsKey.OpenSubKey(clsid + @"\iexplore"))
                            {
                                if (extStatsClsidKey != null)
                                {
                                    // A missing Type value returns null and the CLSID is skipped
                                    // by the next check.
                                    var typeValue = extStatsClsidKey.GetValue("Type");
                                    if (typeValue != null)
                                    {
                                        // Only Type values whose text is "2" or "3" are listed.
                                        // Because the value is converted to text first, a DWORD 3
                                        // and a string "3" both pass, while "03" does not.
                                        if (typeValue.ToString() == "3" || typeValue.ToString() == "2")
                                        {
                                            // Resolves the CLSID to DLL paths through its
                                            // InprocServer32 registrations in up to four store and
                                            // view combinations. Paths containing the substring
                                            // "Microsoft" are dropped there, so such components
                                            // reach the next step with an empty list.
                                            var path = GetPathFromClsid(clsid);
                                            // GetExtensionName returns null for an empty path list
                                            // and an empty string when no source names the folder.
                                            // Either result makes the check below skip the add.
                                            var name = GetExtensionName(path);
                                            // De-duplication is by display name only. Two CLSIDs
                                            // that resolve to the same product name collapse to
                                            // the first one seen, and the second CLSID is not
                                            // listed.
                                            if (!string.IsNullOrEmpty(name) && extensions.All(extension => extension.Name != name))
                                            {
                                                // Here the CLSID is the first constructor argument
                                                // and the fourth is empty. The other two sources
                                                // instead pass a registry key path first and the
                                                // CLSID fourth, so RemoveExtension can receive
                                                // either layout.
                                                extensions.Add(new BrowserExtension(clsid, name, BrowserType.InternetExplorer, string.Empty));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Tags only the Ext\Stats entries gathered so far. The entries appended next get
                // their own tags inside their collectors and are not touched by this call.
                SetCPUTypeForBrowserExtentions(extensions, InternetExplorer.x86BitProcessor + forOldIE);
                // Appended without name de-duplication. The same add-on can therefore appear once
                // per source, each time with a different CPUType tag.
                extensions.AddRange(GetExtensionsForNineAndHigherVersions());
                // Both collectors catch their own registry exceptions and return what they had. A
                // failure inside one of them does not reach the catch of this method.
                extensions.AddRange(GetExtensionsWin8x86());
                // Drops null, empty and whitespace-only names, including entries whose CLSID key
                // had no default value. A Wow6432Node toolbar entry without a name still carries
                // the "(64 bit)" suffix and so is kept.
                extensions = extensions.Where(x => !String.IsNullOrWhiteSpace(x.Name)).ToList();
            }
            catch
            {
            }

            // The key is a string, so OrderBy uses the default culture-sensitive comparer. The
            // query is deferred and runs when the caller enumerates it, over the list captured at
            // this point.
            return extensions.OrderBy(r => r.Name);
        }

        /// <summary>
        /// Reads the default value of HKLM\Software\Classes\CLSID\{clsid} in the default view. A
        /// missing key gives an empty string, and Convert.ToString also turns a missing default
        /// value into an empty string, so the result is never null.
        /// </summary>
        private static string GetProductNameByClsidWin8x86(string clsid)
        {
            // Both keys are disposed when the using blocks end, also when the early conditional
            // returns.
            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey keyClsid = localMachineRoot.OpenSubKey(string.Format(@"Software\Classes\CLSID\{0}", clsid)))
            {
                return keyClsid == null ? string.Empty : Convert.ToString(keyClsid.GetValue(string.Empty));
            }
        }

        /// <summary>
        /// Builds entries from the HKLM Toolbar value names and the HKCU Ext\Settings subkey names.
        /// Each entry gets a key path as first argument and the CLSID as fourth, and entries that
        /// reach the end of the method are tagged x86BitProcessor.
        /// </summary>
        private static IEnumerable<BrowserExtension> GetExtensionsWin8x86()
        {
            var extensions = new List<BrowserExtension>();

            // Registry failures are swallowed. Execution then continues to the tagging at the end
            // with whatever had been added before the exception.
            try
            {
                using (RegistryKey rootLocalMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (
                    RegistryKey internetExplorerToolbar = rootLocalMachineKey.OpenSubKey(@"Software\Microsoft\Internet Explorer\Toolbar"))
                {
                    // With no Toolbar key the method returns the empty list at once and never
                    // reads Ext\Settings.
                    if (internetExplorerToolbar == null)
                    {
                        return extensions;
                    }

                    // Toolbar keeps each add-on as a value named by its CLSID, so value names are
                    // enumerated rather than subkeys. The lambda runs once per value during
                    // AddRange and opens one CLSID key each time to fetch the name.
                    extensions.AddRange(
                        internetExplorerToolbar.GetValueNames().Select(
                            clsid =>
                            new BrowserExtension(
                                @"Software\Microsoft\Internet Explorer\Toolbar",
                                GetProductNameByClsidWin8x86(clsid),
                                BrowserType.InternetExplorer,
                                clsid)));
                }

                // HKCU is opened separately from HKLM, and Ext\Settings lists add-ons the current
                // user has settings for, whether or not they appear in the Toolbar list.
                using (RegistryKey rootCurrentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (
                    RegistryKey internetExplorerCachedToolbar = rootCurrentUserKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Settings")
                    )
                {
                    // Returning here hands back the Toolbar entries without the CPUType assignment
                    // at the end of the method.
                    if (internetExplorerCachedToolbar == null)
                    {
                        return extensions;
                    }

                    // Ext\Settings has one subkey per CLSID, so subkey names are used.
                    // GetExtensionsForNineAndHigherVersions scans the same key, so these CLSIDs
                    // can appear twice in GetExtensions, once with each tag.
                    foreach (var subKeyName in internetExplorerCachedToolbar.GetSubKeyNames())
                    {
                        extensions.Add(
                            new BrowserExtension(
                                @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings",
                                GetProductNameByClsidWin8x86(subKeyName),
                                BrowserType.InternetExplorer,
                                subKeyName));
                    }
                }
            }
            catch
            {
            }

            // Reached after a normal finish or after a swallowed exception, but not after either
            // early return.
            SetCPUTypeForBrowserExtentions(extensions, InternetExplorer.x86BitProcessor);

            return extensions;
        }

        /// <summary>
        /// Same shape as GetExtensionsWin8x86, but it reads the Toolbar list under Wow6432Node,
        /// resolves names through the Wow6432Node class registrations, and tags the entries
        /// x64BitProcessor.
        /// </summary>
        private static IEnumerable<BrowserExtension> GetExtensionsForNineAndHigherVersions()
        {
            var extensions = new List<BrowserExtension>();

            try
            {
                // Wow6432Node is reached here by an explicit path in the default view, not through
                // RegistryView.Registry32.
                using (RegistryKey rootLocalMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (
                    RegistryKey internetExplorerToolbar = rootLocalMachineKey.OpenSubKey(@"Software\Wow6432Node\Microsoft\Internet Explorer\Toolbar"))
                {
                    // Without this toolbar key the method returns an empty list and Ext\Settings
                    // is not read here.
                    if (internetExplorerToolbar == null)
                    {
                        return extensions;
                    }

                    // Worked case: a CLSID with no registered name gives "" + "(64 bit)" = "(64
                    // bit)". That text is not blank, so the entry survives the blank-name filter
                    // in GetExtensions.
                    extensions.AddRange(
                        internetExplorerToolbar.GetValueNames().Select(
                            clsid =>
                            new BrowserExtension(
                                @"Software\Wow6432Node\Microsoft\Internet Explorer\Toolbar",
                                GetProductNameByClsid(clsid) + "(64 bit)",
                                BrowserType.InternetExplorer,
                                clsid)));
                }

                // The current-user Ext\Settings key is read again here, independently of the read
                // in GetExtensionsWin8x86.
                using (RegistryKey rootCurrentUserKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (
                    RegistryKey internetExplorerCachedToolbar = rootCurrentUserKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Settings")
                    )
                {
                    // Returning here passes back the toolbar entries without the x64BitProcessor
                    // tag set below.
                    if (internetExplorerCachedToolbar == null)
                    {
                        return extensions;
                    }

                    // Names come from GetProductNameByClsid without the suffix. A CLSID with no
                    // Wow6432Node class registration therefore gets an empty name and is later
                    // filtered out in GetExtensions.
                    foreach (var subKeyName in internetExplorerCachedToolbar.GetSubKeyNames())
                    {
                        extensions.Add(
                            new BrowserExtension(
                                @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings",
                                GetProductNameByClsid(subKeyName),
                                BrowserType.InternetExplorer,
                                subKeyName));
                    }
                }
            }
            catch
            {
            }

            // Overwrites the tag on every entry gathered in this call, the Ext\Settings entries
            // included.
            SetCPUTypeForBrowserExtentions(extensions, InternetExplorer.x64BitProcessor);

            return extensions;
        }

        /// <summary>
        /// Like GetProductNameByClsidWin8x86, but it reads under
        /// Software\Wow6432Node\Classes\CLSID. It returns an empty string when the key or its
        /// default value is absent.
        /// </summary>
        private static string GetProductNameByClsid(string clsid)
        {
            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey keyClsid = localMachineRoot.OpenSubKey(string.Format(@"Software\Wow6432Node\Classes\CLSID\{0}", clsid)))
            {
                return keyClsid == null ? string.Empty : Convert.ToString(keyClsid.GetValue(string.Empty));
            }
        }

        /// <summary>
        /// Removes the extension.
        /// </summary>
        /// <param name="browserExtension"></param>
        public static void RemoveExtension(BrowserExtension browserExtension)
        {
            // Guard against changes while the browser is open. The error is thrown as a plain
            // Exception, so callers can only catch the base type. The check is a snapshot, and the
            // browser could be started again while removal is running.
            if (IsProcessExist())
                throw new Exception("Internet Explorer is running. Need close the browser.");

            // Collects DLL paths from the id's InprocServer32 registrations, plus any Exec path
            // under the Internet Explorer Extensions key for the same id.
            var paths = GetPathExtensionFromId(browserExtension.Id);
            // If Id yields no path, the lookup is repeated with Descriptor. This covers entries
            // whose Id holds something other than a registered CLSID, such as a key path.
            if (paths.Count == 0)
            {
                paths = GetPathExtensionFromId(browserExtension.Descriptor);
            }

            // Finds installer product codes whose component records hold exactly one of these
            // paths. The comparison is a whole-string, case-sensitive match.
            var productIds = GetProductIds(paths);
            // Adds every file those products registered, so folders holding other parts of the
            // same product are cleaned too. Example: product P registered C:\Ext\bho.dll and
            // C:\Ext\Bin\helper.exe; starting from bho.dll, both C:\Ext and C:\Ext\Bin reach the
            // folder list.
            paths.AddRange(GetFilesByProductIds(productIds));

            // Distinct, existing folders that drive every later registry match, process kill and
            // deletion. Each one comes from Path.GetDirectoryName and so has no trailing
            // separator.
            var directories = new List<string>();

            // Paths may repeat here, since the two lookups above can return the same file. The
            // Contains test below keeps each folder once.
            foreach (var path in paths)
            {
                try
                {
                    // Example: C:\Ext\bho.dll gives C:\Ext. A path with characters that
                    // GetDirectoryName rejects throws, and the catch below skips just that path.
                    var directory = Path.GetDirectoryName(path);
                    // A folder is kept only if it exists now, is not itself one of the special
                    // folders (whole-path, case-insensitive comparison), does not contain
                    // MozillaFirefox.AppDataFolderPath in any letter case, and is not already
                    // listed. Subfolders of special folders, such as C:\Program Files\Ext, are
                    // allowed. The existence test is why this runs before any deletion.
                    if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory) && !IsSpecialFolder(directory) && directory.IndexOf(MozillaFirefox.AppDataFolderPath, StringComparison.OrdinalIgnoreCase) < 0 && !directories.Contains(directory)) directories.Add(directory);
                }
                catch
                {
                }
            }

            // Queues the CLSID keys whose InprocServer32 DLL sits directly in one of the folders.
            // Each item's Info carries the CLSID.
            var clsidsByDirectories = GetClsids(directories);

            // The CLSIDs found by folder are merged with the add-on's own Id, so the Id is
            // searched for in the later steps even when its DLL lies outside the kept folders.
            var ids = clsidsByDirectories.Select(registryKeyRemove => registryKeyRemove.Info).ToList();
            ids.Add(browserExtension.Id);
            // Distinct uses case-sensitive string equality, so ids that differ only in letter case
            // stay as separate entries.
            var idsWithoutDuplicates = ids.Distinct().ToList();

            // TypeLib keys whose name equals one of these ids. The items are built without Info,
            // so they feed no later step.
            var typeLibsByClsIds = GetTypeLibByClsIds(idsWithoutDuplicates);

            // Version 1.0, locale 0, win32 type-library registrations whose file sits directly in
            // one of the folders. Each item's Info carries the TypeLib id.
            var typeLibsByDirectories = GetTypeLibByDirectories(directories);

            // Only the TypeLib ids found by folder feed the interface search. The items from
            // GetTypeLibByClsIds have null Info and would match nothing there.
            var interfacesByTypeLibs = GetInterfacesByTypeLibs(typeLibsByDirectories.Select(registryKeyRemove => registryKeyRemove.Info).Distinct().ToList());

            // Settings, stats, approval, toolbar, command-mapping, compatibility and
            // elevation-policy entries for the ids, in HKCU, the user hives and HKLM. The folder
            // list is used only to match ElevationPolicy AppPath values.
            var extensionKeys = GetExtensionKeys(idsWithoutDuplicates, directories);

            // Installer and Uninstall records tied to the folders, or to product codes found from
            // the file paths.
            var uninstallKeys = GetUninstallKeys(directories, paths);

            // Everything is collected before anything is deleted. The collectors read keys that
            // removal would erase, and several of them need the folders still on disk.
            var allKeyRemove = new List<RegistryKeyRemove>();
            allKeyRemove.AddRange(clsidsByDirectories);
            allKeyRemove.AddRange(typeLibsByClsIds);
            allKeyRemove.AddRange(typeLibsByDirectories);
            allKeyRemove.AddRange(interfacesByTypeLibs);
            allKeyRemove.AddRange(extensionKeys);
            allKeyRemove.AddRange(uninstallKeys);

            // Runs before removal and deletion: it enumerates .exe files in the folders, which
            // must still exist, and stops the matching processes so their files are no longer in
            // use when the folders are deleted.
            KillExtensionProcesses(directories);

            foreach (var delete in allKeyRemove)
            {
                // Each Remove swallows its own errors, so one failing key does not stop the rest.
                // Keys already erased with a parent tree, or queued twice, are simply not found.
                delete.Remove();
            }

            // Recursively deletes each folder. On the non-admin path an exception from
            // Directory.Delete leaves RemoveExtension, and by then the registry has already been
            // changed.
            DeleteExtensionFiles(directories);

            // Runs only when both Descriptor and Id are non-blank. It asks FileCleanerCom to
            // delete the value named by Descriptor under the key named by Id, passing
            // "LocalMachine" as the hive text and Environment.Is64BitProcess as the flag. This
            // call is made whether or not admin rights are needed.
            if (!string.IsNullOrWhiteSpace(browserExtension.Descriptor) && !string.IsNullOrWhiteSpace(browserExtension.Id))
            {
                FileCleanerCom.Instance.DeleteRegistryValue(RegistryHive.LocalMachine.ToString(), browserExtension.Id, browserExtension.Descriptor, Environment.Is64BitProcess);
            }
        }

        /// <summary>
        /// Makes four passes over every CLSID: HKCR and HKLM\SOFTWARE\Classes, each in the default
        /// view and, from a 64-bit process, also in the 32-bit view. HKCR merges the machine and
        /// user class stores, so one CLSID can be queued several times; later removals of an erased
        /// key find nothing.
        /// </summary>
        private static IEnumerable<RegistryKeyRemove> GetClsids(IEnumerable<string> directories)
        {
            var keysToRemove = new List<RegistryKeyRemove>();

            // The default view is the 64-bit registry in a 64-bit process and the 32-bit registry
            // in a 32-bit one.
            using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            using (RegistryKey clsids = classesRoot.OpenSubKey("CLSID"))
            {
                if (clsids != null)
                {
                    foreach (var clsid in clsids.GetSubKeyNames())
                    {
                        // Only in-process servers are considered. A CLSID registered without an
                        // InprocServer32 child is not matched, whatever its other registrations
                        // say.
                        using (RegistryKey keyInprocServer32 = clsids.OpenSubKey(clsid + @"\InprocServer32"))
                        {
                            if (keyInprocServer32 != null)
                            {
                                var keyValue = keyInprocServer32.GetValue(string.Empty);
                                // Blank values are skipped, since they name no file to take a
                                // folder from.
                                if (keyValue != null && !string.IsNullOrEmpty(keyValue.ToString()))
                                {
                                    // GetDirectoryName throws on paths with invalid characters.
                                    // The catch skips only that CLSID and the scan goes on.
                                    try
                                    {
                                        // Matches whole folders, case-sensitively. C:\Ext\x.dll
                                        // matches folder C:\Ext, but C:\Ext\Sub\y.dll does not
                                        // match C:\Ext, and c:\ext\x.dll does not match it either.
                                        if (directories.Contains(Path.GetDirectoryName(keyValue.ToString())))
                                        {
                                            // Queues removal of the whole CLSID key tree. Info
                                            // keeps the CLSID so RemoveExtension can look up type
                                            // libraries and browser settings for it.
                                            keysToRemove.Add(
                                                new RegistryKeyRemove(
                                                    RegistryHive.ClassesRoot,
                                                    RegistryView.Default,
                                                    @"CLSID\" + clsid,
                                                    clsid));
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // In a 64-bit process the default view shows only 64-bit classes, and the explicit
            // 32-bit view reaches registrations made by 32-bit installers. In a 32-bit process the
            // default view already is the 32-bit one, so this pass is skipped.
            if (Environment.Is64BitProcess)
            {
                // Opens the 32-bit view of HKCR; it is the counterpart of the first pass.
                using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                using (RegistryKey clsids = classesRoot.OpenSubKey("CLSID"))
                {
                    if (clsids != null)
                    {
                        foreach (var clsid in clsids.GetSubKeyNames())
                        {
                            using (RegistryKey keyInprocServer32 = clsids.OpenSubKey(clsid + @"\InprocServer32"))
                            {
                                if (keyInprocServer32 != null)
                                {
                                    var keyValue = keyInprocServer32.GetValue(string.Empty);
                                    if (keyValue != null && !string.IsNullOrEmpty(keyValue.ToString()))
                                    {
                                        try
                                        {
                                            if (directories.Contains(Path.GetDirectoryName(keyValue.ToString())))
                                            {
                                                // The item records Registry32, so Remove reopens
                                                // that same view before it deletes.
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.ClassesRoot,
                                                        RegistryView.Registry32,
                                                        @"CLSID\" + clsid,
                                                        clsid));
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // HKLM\SOFTWARE\Classes is scanned directly as well, so machine-wide registrations are
            // also queued under HKLM, not only under the merged HKCR path.
            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey clsids = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\CLSID"))
            {
                if (clsids != null)
                {
                    foreach (var clsid in clsids.GetSubKeyNames())
                    {
                        using (RegistryKey keyInprocServer32 = clsids.OpenSubKey(clsid + @"\InprocServer32"))
                        {
                            if (keyInprocServer32 != null)
                            {
                                var keyValue = keyInprocServer32.GetValue(string.Empty);
                                if (keyValue != null && !string.IsNullOrEmpty(keyValue.ToString()))
                                {
                                    try
                                    {
                                        if (directories.Contains(Path.GetDirectoryName(keyValue.ToString())))
                                        {
                                            // The path is kept relative to HKLM, starting with
                                            // SOFTWARE\Classes\CLSID.
                                            keysToRemove.Add(
                                                new RegistryKeyRemove(
                                                    RegistryHive.LocalMachine,
                                                    RegistryView.Default,
                                                    @"SOFTWARE\Classes\CLSID\" + clsid,
                                                    clsid));
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Fourth pass: the machine-wide 32-bit class registrations, again only from a 64-bit
            // process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey clsids = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\CLSID"))
                {
                    if (clsids != null)
                    {
                        foreach (var clsid in clsids.GetSubKeyNames())
                        {
                            using (RegistryKey keyInprocServer32 = clsids.OpenSubKey(clsid + @"\InprocServer32"))
                            {
                                if (keyInprocServer32 != null)
                                {
                                    var keyValue = keyInprocServer32.GetValue(string.Empty);
                                    if (keyValue != null && !string.IsNullOrEmpty(keyValue.ToString()))
                                    {
                                        try
                                        {
                                            if (directories.Contains(Path.GetDirectoryName(keyValue.ToString())))
                                            {
                                                // Same path as the default-view HKLM item, but with
                                                // the Registry32 view recorded.
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.LocalMachine,
                                                        RegistryView.Registry32,
                                                        @"SOFTWARE\Classes\CLSID\" + clsid,
                                                        clsid));
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // May hold several items for one CLSID, one for each store and view where it was
            // found.
            return keysToRemove;
        }

        /// <summary>
        /// Queues TypeLib keys whose name equals one of the ids, across the same four store and
        /// view combinations as GetClsids. The items are built without Info.
        /// </summary>
        private static IEnumerable<RegistryKeyRemove> GetTypeLibByClsIds(IEnumerable<string> clsIds)
        {
            var keysToRemove = new List<RegistryKeyRemove>();

            // HKCR TypeLib in the default view; a missing TypeLib key skips this pass.
            using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            using (RegistryKey typeLibs = classesRoot.OpenSubKey("TypeLib"))
            {
                if (typeLibs != null)
                {
                    foreach (var subKeyName in typeLibs.GetSubKeyNames())
                    {
                        // Enumerable.Contains uses case-sensitive equality, so {abc...} does not
                        // match {ABC...}. A library is found here only when it is registered under
                        // exactly the same GUID text as one of the ids.
                        if (clsIds.Contains(subKeyName))
                        {
                            // Removes the whole TypeLib key for that GUID, including every version
                            // and locale under it.
                            keysToRemove.Add(
                                new RegistryKeyRemove(
                                    RegistryHive.ClassesRoot,
                                    RegistryView.Default,
                                    @"TypeLib\" + subKeyName));
                        }
                    }
                }
            }

            // 32-bit view of HKCR, only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                using (RegistryKey typeLibs = classesRoot.OpenSubKey("TypeLib"))
                {
                    if (typeLibs != null)
                    {
                        foreach (var subKeyName in typeLibs.GetSubKeyNames())
                        {
                            if (clsIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.ClassesRoot,
                                        RegistryView.Registry32,
                                        @"TypeLib\" + subKeyName));
                            }
                        }
                    }
                }
            }

            // Machine-wide TypeLib registrations, read directly under HKLM.
            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey typeLibs = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\TypeLib"))
            {
                if (typeLibs != null)
                {
                    foreach (var subKeyName in typeLibs.GetSubKeyNames())
                    {
                        if (clsIds.Contains(subKeyName))
                        {
                            keysToRemove.Add(
                                new RegistryKeyRemove(
                                    RegistryHive.LocalMachine,
                                    RegistryView.Default,
                                    @"SOFTWARE\Classes\TypeLib\" + subKeyName));
                        }
                    }
                }
            }

            // Machine-wide 32-bit TypeLib registrations, only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey typeLibs = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\TypeLib"))
                {
                    if (typeLibs != null)
                    {
                        foreach (var subKeyName in typeLibs.GetSubKeyNames())
                        {
                            if (clsIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.LocalMachine,
                                        RegistryView.Registry32,
                                        @"SOFTWARE\Classes\TypeLib\" + subKeyName));
                            }
                        }
                    }
                }
            }

            // Can hold the same TypeLib once per store and view where it was found.
            return keysToRemove;
        }

        /// <summary>
        /// Queues the TypeLib\{id}\1.0\0\win32 subkey of each type library whose file sits directly
        /// in one of the folders. Only version 1.0, locale 0 and the win32 platform are examined,
        /// so libraries registered under other versions or only under win64 are not matched.
        /// </summary>
        private static IEnumerable<RegistryKeyRemove> GetTypeLibByDirectories(IEnumerable<string> directories)
        {
            var keysToRemove = new List<RegistryKeyRemove>();

            using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            using (RegistryKey typeLibs = classesRoot.OpenSubKey("TypeLib"))
            {
                if (typeLibs != null)
                {
                    foreach (var subKeyName in typeLibs.GetSubKeyNames())
                    {
                        // Example: TypeLib\{L}\1.0\0\win32 holds C:\Ext\bho.dll and the folder
                        // list has C:\Ext. The win32 subkey is queued with Info {L}, and the
                        // parent {L} key and its other subkeys stay in place.
                        using (RegistryKey keyVersion = typeLibs.OpenSubKey(subKeyName + @"\1.0\0\win32"))
                        {
                            if (keyVersion != null)
                            {
                                var keyValue = keyVersion.GetValue(string.Empty);
                                // A missing or empty default value names no file and is skipped.
                                if (keyValue != null && !string.IsNullOrEmpty(keyValue.ToString()))
                                {
                                    try
                                    {
                                        // Whole-folder, case-sensitive match, as in GetClsids. A
                                        // file in a subfolder of a listed folder does not match.
                                        if (directories.Contains(Path.GetDirectoryName(keyValue.ToString())))
                                        {
                                            // Info carries the TypeLib id so RemoveExtension can
                                            // find the interfaces that point back to this library.
                                            keysToRemove.Add(
                                                new RegistryKeyRemove(
                                                    RegistryHive.ClassesRoot,
                                                    RegistryView.Default,
                                                    @"TypeLib\" + subKeyName + @"\1.0\0\win32",
                                                    subKeyName));
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Same search in the 32-bit HKCR view, only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                using (RegistryKey typeLibs = classesRoot.OpenSubKey("TypeLib"))
                {
                    if (typeLibs != null)
                    {
                        foreach (var subKeyName in typeLibs.GetSubKeyNames())
                        {
                            using (RegistryKey keyVersion = typeLibs.OpenSubKey(subKeyName + @"\1.0\0\win32"))
                            {
                                if (keyVersion != null)
                                {
                                    var keyValue = keyVersion.GetValue(string.Empty);
                                    if (keyValue != null && !string.IsNullOrEmpty(keyValue.ToString()))
                                    {
                                        try
                                        {
                                            if (directories.Contains(Path.GetDirectoryName(keyValue.ToString())))
                                            {
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.ClassesRoot,
                                                        RegistryView.Registry32,
                                                        @"TypeLib\" + subKeyName + @"\1.0\0\win32",
                                                        subKeyName));
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Machine-wide registrations read directly under HKLM\SOFTWARE\Classes\TypeLib.
            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey typeLibs = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\TypeLib"))
            {
                if (typeLibs != null)
                {
                    foreach (var subKeyName in typeLibs.GetSubKeyNames())
                    {
                        using (RegistryKey keyVersion = typeLibs.OpenSubKey(subKeyName + @"\1.0\0\win32"))
                        {
                            if (keyVersion != null)
                            {
                                var keyValue = keyVersion.GetValue(string.Empty);
                                if (keyValue != null && !string.IsNullOrEmpty(keyValue.ToString()))
                                {
                                    try
                                    {
                                        if (directories.Contains(Path.GetDirectoryName(keyValue.ToString())))
                                        {
                                            keysToRemove.Add(
                                                new RegistryKeyRemove(
                                                    RegistryHive.LocalMachine,
                                                    RegistryView.Default,
                                                    @"SOFTWARE\Classes\TypeLib\" + subKeyName + @"\1.0\0\win32",
                                                    subKeyName));
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Machine-wide 32-bit registrations, only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey typeLibs = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\TypeLib"))
                {
                    if (typeLibs != null)
                    {
                        foreach (var subKeyName in typeLibs.GetSubKeyNames())
                        {
                            using (RegistryKey keyVersion = typeLibs.OpenSubKey(subKeyName + @"\1.0\0\win32"))
                            {
                                if (keyVersion != null)
                                {
                                    var keyValue = keyVersion.GetValue(string.Empty);
                                    if (keyValue != null && !string.IsNullOrEmpty(keyValue.ToString()))
                                    {
                                        try
                                        {
                                            if (directories.Contains(Path.GetDirectoryName(keyValue.ToString())))
                                            {
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.LocalMachine,
                                                        RegistryView.Registry32,
                                                        @"SOFTWARE\Classes\TypeLib\" + subKeyName + @"\1.0\0\win32",
                                                        subKeyName));
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Several items can share one TypeLib id when it is registered in more than one store
            // or view.
            return keysToRemove;
        }

        /// <summary>
        /// Queues Interface\{iid} keys whose TypeLib default value is one of the given library ids.
        /// It makes six passes: HKCR, HKLM and HKCU class stores, each in the default view and,
        /// from a 64-bit process, the 32-bit view. The HKCU store is scanned only by this
        /// collector.
        /// </summary>
        private static IEnumerable<RegistryKeyRemove> GetInterfacesByTypeLibs(IEnumerable<string> typeLibs)
        {
            var keysToRemove = new List<RegistryKeyRemove>();

            // HKCR Interface in the default view; a missing key skips this pass.
            using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            using (RegistryKey interfaces = classesRoot.OpenSubKey("Interface"))
            {
                if (interfaces != null)
                {
                    foreach (var subKeyName in interfaces.GetSubKeyNames())
                    {
                        // Interfaces without a TypeLib subkey are skipped.
                        using (RegistryKey keyTypeLib = interfaces.OpenSubKey(subKeyName + @"\TypeLib"))
                        {
                            if (keyTypeLib != null)
                            {
                                var keyValue = keyTypeLib.GetValue(string.Empty);
                                // Exact, case-sensitive equality with a library id. A null entry
                                // in typeLibs never matches, because a null value is excluded
                                // first and a non-null one is compared as text.
                                if (keyValue != null && typeLibs.Contains(keyValue.ToString()))
                                {
                                    // Removes the whole interface key, not only its TypeLib child.
                                    keysToRemove.Add(
                                        new RegistryKeyRemove(
                                            RegistryHive.ClassesRoot,
                                            RegistryView.Default,
                                            @"Interface\" + subKeyName));
                                }
                            }
                        }
                    }
                }
            }

            // Same search in the 32-bit HKCR view.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32))
                using (RegistryKey interfaces = classesRoot.OpenSubKey("Interface"))
                {
                    if (interfaces != null)
                    {
                        foreach (var subKeyName in interfaces.GetSubKeyNames())
                        {
                            using (RegistryKey keyTypeLib = interfaces.OpenSubKey(subKeyName + @"\TypeLib"))
                            {
                                if (keyTypeLib != null)
                                {
                                    var keyValue = keyTypeLib.GetValue(string.Empty);
                                    if (keyValue != null && typeLibs.Contains(keyValue.ToString()))
                                    {
                                        keysToRemove.Add(
                                            new RegistryKeyRemove(
                                                RegistryHive.ClassesRoot,
                                                RegistryView.Registry32,
                                                @"Interface\" + subKeyName));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Machine-wide interface registrations under HKLM\SOFTWARE\Classes.
            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey interfaces = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\Interface"))
            {
                if (interfaces != null)
                {
                    foreach (var subKeyName in interfaces.GetSubKeyNames())
                    {
                        using (RegistryKey keyTypeLib = interfaces.OpenSubKey(subKeyName + @"\TypeLib"))
                        {
                            if (keyTypeLib != null)
                            {
                                var keyValue = keyTypeLib.GetValue(string.Empty);
                                if (keyValue != null && typeLibs.Contains(keyValue.ToString()))
                                {
                                    keysToRemove.Add(
                                        new RegistryKeyRemove(
                                            RegistryHive.LocalMachine,
                                            RegistryView.Default,
                                            @"SOFTWARE\Classes\Interface\" + subKeyName));
                                }
                            }
                        }
                    }
                }
            }

            // Machine-wide 32-bit interface registrations, only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey interfaces = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\Interface"))
                {
                    if (interfaces != null)
                    {
                        foreach (var subKeyName in interfaces.GetSubKeyNames())
                        {
                            using (RegistryKey keyTypeLib = interfaces.OpenSubKey(subKeyName + @"\TypeLib"))
                            {
                                if (keyTypeLib != null)
                                {
                                    var keyValue = keyTypeLib.GetValue(string.Empty);
                                    if (keyValue != null && typeLibs.Contains(keyValue.ToString()))
                                    {
                                        keysToRemove.Add(
                                            new RegistryKeyRemove(
                                                RegistryHive.LocalMachine,
                                                RegistryView.Registry32,
                                                @"SOFTWARE\Classes\Interface\" + subKeyName));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Per-user interface registrations under HKCU\SOFTWARE\Classes. These are also part of
            // the merged HKCR view, so the same interface can be queued twice.
            using (RegistryKey currentUserRoot = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
            using (RegistryKey interfaces = currentUserRoot.OpenSubKey(@"SOFTWARE\Classes\Interface"))
            {
                if (interfaces != null)
                {
                    foreach (var subKeyName in interfaces.GetSubKeyNames())
                    {
                        using (RegistryKey keyTypeLib = interfaces.OpenSubKey(subKeyName + @"\TypeLib"))
                        {
                            if (keyTypeLib != null)
                            {
                                var keyValue = keyTypeLib.GetValue(string.Empty);
                                if (keyValue != null && typeLibs.Contains(keyValue.ToString()))
                                {
                                    keysToRemove.Add(
                                        new RegistryKeyRemove(
                                            RegistryHive.CurrentUser,
                                            RegistryView.Default,
                                            @"SOFTWARE\Classes\Interface\" + subKeyName));
                                }
                            }
                        }
                    }
                }
            }

            // Per-user 32-bit interface registrations, only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey currentUserRoot = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                using (RegistryKey interfaces = currentUserRoot.OpenSubKey(@"SOFTWARE\Classes\Interface"))
                {
                    if (interfaces != null)
                    {
                        foreach (var subKeyName in interfaces.GetSubKeyNames())
                        {
                            using (RegistryKey keyTypeLib = interfaces.OpenSubKey(subKeyName + @"\TypeLib"))
                            {
                                if (keyTypeLib != null)
                                {
                                    var keyValue = keyTypeLib.GetValue(string.Empty);
                                    if (keyValue != null && typeLibs.Contains(keyValue.ToString()))
                                    {
                                        keysToRemove.Add(
                                            new RegistryKeyRemove(
                                                RegistryHive.CurrentUser,
                                                RegistryView.Registry32,
                                                @"SOFTWARE\Classes\Interface\" + subKeyName));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // May list the same interface once per store and view where it was found.
            return keysToRemove;
        }

        /// <summary>
        /// Collects browser records for the ids. These are settings and stats subkeys and approval,
        /// toolbar and command-mapping values in HKCU and in every user hive, plus compatibility,
        /// extension, toolbar and elevation-policy entries in HKLM. Subkeys are queued for tree
        /// removal; values are queued with the id as the value name and an empty Info.
        /// </summary>
        private static IEnumerable<RegistryKeyRemove> GetExtensionKeys(IEnumerable<string> clsIds, List<string> directories)
        {
            var keysToRemove = new List<RegistryKeyRemove>();

            // HKCU is opened once and shared by the five searches that follow.
            using (RegistryKey currentUserRoot = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
            {
                // Ext\Settings holds one subkey per CLSID.
                using (RegistryKey extSettingsKey = currentUserRoot.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Settings")
                    )
                {
                    if (extSettingsKey != null)
                    {
                        foreach (var subKeyName in extSettingsKey.GetSubKeyNames())
                        {
                            // Case-sensitive match of the subkey name against the ids.
                            if (clsIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.CurrentUser,
                                        RegistryView.Default,
                                        @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings\" + subKeyName));
                            }
                        }
                    }
                }

                // Ext\Stats holds one subkey per CLSID; this is the same key that GetExtensions
                // reads for old-style entries.
                using (RegistryKey extStatsKey = currentUserRoot.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Stats"))
                {
                    if (extStatsKey != null)
                    {
                        foreach (var subKeyName in extStatsKey.GetSubKeyNames())
                        {
                            if (clsIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.CurrentUser,
                                        RegistryView.Default,
                                        @"Software\Microsoft\Windows\CurrentVersion\Ext\Stats\" + subKeyName));
                            }
                        }
                    }
                }

                // Approved Extensions stores each CLSID as a value, so only the value is queued
                // for deletion and the key itself stays.
                using (RegistryKey approvedExtensionsKey = currentUserRoot.OpenSubKey(@"Software\Microsoft\Internet Explorer\Approved Extensions")
                    )
                {
                    if (approvedExtensionsKey != null)
                    {
                        foreach (var valueName in approvedExtensionsKey.GetValueNames())
                        {
                            if (clsIds.Contains(valueName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.CurrentUser,
                                        RegistryView.Default,
                                        @"Software\Microsoft\Internet Explorer\Approved Extensions",
                                        valueName,
                                        string.Empty));
                            }
                        }
                    }
                }

                // Toolbar\WebBrowser also stores CLSIDs as value names; only the matching values
                // are queued.
                using (RegistryKey toolbarExtensionsKey = currentUserRoot.OpenSubKey(@"Software\Microsoft\Internet Explorer\Toolbar\WebBrowser")
                    )
                {
                    if (toolbarExtensionsKey != null)
                    {
                        foreach (var valueName in toolbarExtensionsKey.GetValueNames())
                        {
                            if (clsIds.Contains(valueName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.CurrentUser,
                                        RegistryView.Default,
                                        @"Software\Microsoft\Internet Explorer\Toolbar\WebBrowser",
                                        valueName,
                                        string.Empty));
                            }
                        }
                    }
                }

                // LowRegistry CmdMapping entries are values named by CLSID; the matching values
                // are queued.
                using (
                    RegistryKey lowRegistryKey = currentUserRoot.OpenSubKey(@"Software\Microsoft\Internet Explorer\LowRegistry\Extensions\CmdMapping")
                    )
                {
                    if (lowRegistryKey != null)
                    {
                        foreach (var valueName in lowRegistryKey.GetValueNames())
                        {
                            if (clsIds.Contains(valueName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.CurrentUser,
                                        RegistryView.Default,
                                        @"Software\Microsoft\Internet Explorer\LowRegistry\Extensions\CmdMapping",
                                        valueName,
                                        string.Empty));
                            }
                        }
                    }
                }
            }

            // When FileCleanerCom.IsNeedAdminRights() is true, the user hives are searched through
            // FileCleanerCom instead of opening HKEY_USERS from this process.
            if (FileCleanerCom.IsNeedAdminRights())
            {
                // One round of six queries per id, so the number of calls grows with the id count.
                foreach (string clsId in clsIds)
                {
                    // GetUsersRegistryKeysByPath returns newline-separated key paths, which are
                    // treated as paths under HKEY_USERS. Empty lines are dropped, and each
                    // remaining path becomes a tree removal; a two-line result gives two items.
                    keysToRemove.AddRange(
                        FileCleanerCom.Instance.GetUsersRegistryKeysByPath(
                            @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings\" + clsId).Split(
                                new[] { '\n' },
                                StringSplitOptions.RemoveEmptyEntries).Select(
                                    usersKey => new RegistryKeyRemove(RegistryHive.Users, RegistryView.Default, usersKey)));

                    keysToRemove.AddRange(
                        FileCleanerCom.Instance.GetUsersRegistryKeysByPath(
                            @"Software\Microsoft\Windows\CurrentVersion\Ext\Stats\" + clsId).Split(
                                new[] { '\n' },
                                StringSplitOptions.RemoveEmptyEntries).Select(
                                    usersKey => new RegistryKeyRemove(RegistryHive.Users, RegistryView.Default, usersKey)));

                    // The per-user Internet Explorer\Extensions\{id} key is covered here and in
                    // the non-admin branch below.
                    keysToRemove.AddRange(
                        FileCleanerCom.Instance.GetUsersRegistryKeysByPath(
                            @"Software\Microsoft\Internet Explorer\Extensions\" + clsId).Split(
                                new[] { '\n' },
                                StringSplitOptions.RemoveEmptyEntries).Select(
                                    usersKey => new RegistryKeyRemove(RegistryHive.Users, RegistryView.Default, usersKey)));

                    // For value-holding keys the query asks for the container key, and the id is
                    // queued as the value to delete in every returned key, whether or not that
                    // user has such a value.
                    keysToRemove.AddRange(
                        FileCleanerCom.Instance.GetUsersRegistryKeysByPath(
                            @"Software\Microsoft\Internet Explorer\Approved Extensions").Split(
                                new[] { '\n' },
                                StringSplitOptions.RemoveEmptyEntries).Select(
                                    usersKey =>
                                    new RegistryKeyRemove(RegistryHive.Users, RegistryView.Default, usersKey, clsId, string.Empty)));

                    keysToRemove.AddRange(
                        FileCleanerCom.Instance.GetUsersRegistryKeysByPath(
                            @"Software\Microsoft\Internet Explorer\Toolbar\WebBrowser").Split(
                                new[] { '\n' },
                                StringSplitOptions.RemoveEmptyEntries).Select(
                                    usersKey =>
                                    new RegistryKeyRemove(RegistryHive.Users, RegistryView.Default, usersKey, clsId, string.Empty)));

                    keysToRemove.AddRange(
                        FileCleanerCom.Instance.GetUsersRegistryKeysByPath(
                            @"Software\Microsoft\Internet Explorer\LowRegistry\Extensions\CmdMapping").Split(
                                new[] { '\n' },
                                StringSplitOptions.RemoveEmptyEntries).Select(
                                    usersKey =>
                                    new RegistryKeyRemove(RegistryHive.Users, RegistryView.Default, usersKey, clsId, string.Empty)));
                }
            }
            else
            {
                // Non-admin branch: walks every subkey of HKEY_USERS, one per loaded hive, and
                // repeats the current-user searches with the hive name as a path prefix.
                using (RegistryKey usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                {
                    foreach (var subKeyName in usersKey.GetSubKeyNames())
                    {
                        // OpenSubKey returns null for a name that no longer exists, and that hive
                        // is skipped.
                        using (RegistryKey subKey = usersKey.OpenSubKey(subKeyName))
                        {
                            if (subKey != null)
                            {
                                using (
                                    RegistryKey extSettingsKey = subKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Settings")
                                    )
                                {
                                    if (extSettingsKey != null)
                                    {
                                        foreach (var extSettingsSubKeyName in extSettingsKey.GetSubKeyNames())
                                        {
                                            if (clsIds.Contains(extSettingsSubKeyName))
                                            {
                                                // The path is relative to HKEY_USERS and is built by
                                                // prefixing the hive's subkey name, for example
                                                // hiveName\Software\Microsoft\Windows\CurrentVersion\Ext\Settings\{id}.
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.Users,
                                                        RegistryView.Default,
                                                        subKeyName + @"\Software\Microsoft\Windows\CurrentVersion\Ext\Settings\"
                                                        + extSettingsSubKeyName));
                                            }
                                        }
                                    }
                                }

                                using (RegistryKey extStatsKey = subKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Ext\Stats"))
                                {
                                    if (extStatsKey != null)
                                    {
                                        foreach (var extStatsSubKeyName in extStatsKey.GetSubKeyNames())
                                        {
                                            if (clsIds.Contains(extStatsSubKeyName))
                                            {
                                                // Per-user Ext\Stats subkeys are queued whole, in
                                                // the same way as the settings subkeys.
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.Users,
                                                        RegistryView.Default,
                                                        subKeyName + @"\Software\Microsoft\Windows\CurrentVersion\Ext\Stats\"
                                                        + extStatsSubKeyName));
                                            }
                                        }
                                    }
                                }

                                using (
                                    RegistryKey approvedExtensionsKey = subKey.OpenSubKey(@"Software\Microsoft\Internet Explorer\Approved Extensions")
                                    )
                                {
                                    if (approvedExtensionsKey != null)
                                    {
                                        foreach (var valueName in approvedExtensionsKey.GetValueNames())
                                        {
                                            if (clsIds.Contains(valueName))
                                            {
                                                // Only the value named by the id is queued; the
                                                // Approved Extensions key stays.
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.Users,
                                                        RegistryView.Default,
                                                        subKeyName + @"\Software\Microsoft\Internet Explorer\Approved Extensions",
                                                        valueName,
                                                        string.Empty));
                                            }
                                        }
                                    }
                                }

                                using (
                                    RegistryKey toolbarExtensionsKey =
                                        subKey.OpenSubKey(@"Software\Microsoft\Internet Explorer\Toolbar\WebBrowser"))
                                {
                                    if (toolbarExtensionsKey != null)
                                    {
                                        foreach (var valueName in toolbarExtensionsKey.GetValueNames())
                                        {
                                            if (clsIds.Contains(valueName))
                                            {
                                                // Per-user toolbar values named by an id are queued
                                                // for value deletion.
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.Users,
                                                        RegistryView.Default,
                                                        subKeyName + @"\Software\Microsoft\Internet Explorer\Toolbar\WebBrowser",
                                                        valueName,
                                                        string.Empty));
                                            }
                                        }
                                    }
                                }

                                using (
                                    RegistryKey lowRegistryKey =
                                        subKey.OpenSubKey(@"Software\Microsoft\Internet Explorer\LowRegistry\Extensions\CmdMapping"))
                                {
                                    if (lowRegistryKey != null)
                                    {
                                        foreach (var valueName in lowRegistryKey.GetValueNames())
                                        {
                                            if (clsIds.Contains(valueName))
                                            {
                                                // Per-user command-mapping values named by an id are
                                                // queued for value deletion.
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.Users,
                                                        RegistryView.Default,
                                                        subKeyName
                                                        + @"\Software\Microsoft\Internet Explorer\LowRegistry\Extensions\CmdMapping",
                                                        valueName,
                                                        string.Empty));
                                            }
                                        }
                                    }
                                }

                                // Per-user Extensions subkeys named by an id are queued whole. The
                                // current user's copy is reached here through its hive under
                                // HKEY_USERS.
                                using (RegistryKey extensionsKey = subKey.OpenSubKey(@"Software\Microsoft\Internet Explorer\Extensions"))
                                {
                                    if (extensionsKey != null)
                                    {
                                        foreach (var extensionsSubKeyName in extensionsKey.GetSubKeyNames())
                                        {
                                            if (clsIds.Contains(extensionsSubKeyName))
                                            {
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.Users,
                                                        RegistryView.Default,
                                                        subKeyName + @"\Software\Microsoft\Internet Explorer\Extensions\"
                                                        + extensionsSubKeyName));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Machine-wide records in the default view; HKLM is opened once for the five searches
            // that follow.
            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (
                    RegistryKey extensionCompatibilityKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Extension Compatibility")
                    )
                {
                    // Extension Compatibility subkeys named by an id are removed whole.
                    if (extensionCompatibilityKey != null)
                    {
                        foreach (var subKeyName in extensionCompatibilityKey.GetSubKeyNames())
                        {
                            if (clsIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.LocalMachine,
                                        RegistryView.Default,
                                        @"SOFTWARE\Microsoft\Internet Explorer\Extension Compatibility\" + subKeyName));
                            }
                        }
                    }
                }

                // Extensions subkeys named by an id are removed whole. This is the same key that
                // GetPathExtensionFromId reads Exec paths from.
                using (RegistryKey extensionsKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Extensions"))
                {
                    if (extensionsKey != null)
                    {
                        foreach (var subKeyName in extensionsKey.GetSubKeyNames())
                        {
                            if (clsIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.LocalMachine,
                                        RegistryView.Default,
                                        @"SOFTWARE\Microsoft\Internet Explorer\Extensions\" + subKeyName));
                            }
                        }
                    }
                }

                // ActiveX Compatibility is read only in the default view; the 32-bit pass below
                // does not include it.
                using (RegistryKey activeXCompatibilityKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\ActiveX Compatibility")
                    )
                {
                    if (activeXCompatibilityKey != null)
                    {
                        foreach (var subKeyName in activeXCompatibilityKey.GetSubKeyNames())
                        {
                            if (clsIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.LocalMachine,
                                        RegistryView.Default,
                                        @"SOFTWARE\Microsoft\Internet Explorer\ActiveX Compatibility\" + subKeyName));
                            }
                        }
                    }
                }

                // Machine-wide Toolbar values named by an id are queued for value deletion, and
                // the key itself stays.
                using (RegistryKey toolbarExtensionsKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Toolbar")
                    )
                {
                    if (toolbarExtensionsKey != null)
                    {
                        foreach (var valueName in toolbarExtensionsKey.GetValueNames())
                        {
                            if (clsIds.Contains(valueName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.LocalMachine,
                                        RegistryView.Default,
                                        @"SOFTWARE\Microsoft\Internet Explorer\Toolbar",
                                        valueName,
                                        string.Empty));
                            }
                        }
                    }
                }

                // ElevationPolicy subkeys are matched by their AppPath value against the folder
                // list, not by id. The match is exact and case-sensitive, and the folders carry no
                // trailing separator, so AppPath C:\Ext matches while C:\Ext\ does not.
                using (RegistryKey elevationPolicyKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Low Rights\ElevationPolicy")
                    )
                {
                    if (elevationPolicyKey != null)
                    {
                        foreach (var subKeyName in elevationPolicyKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = elevationPolicyKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    var value = subKey.GetValue("AppPath");
                                    if (value != null)
                                    {
                                        if (directories.Contains(value.ToString()))
                                        {
                                            keysToRemove.Add(
                                                new RegistryKeyRemove(
                                                    RegistryHive.LocalMachine,
                                                    RegistryView.Default,
                                                    @"SOFTWARE\Microsoft\Internet Explorer\Low Rights\ElevationPolicy\" + subKeyName));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The same machine-wide searches in the 32-bit view, except ActiveX Compatibility,
            // only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (
                        RegistryKey extensionCompatibilityKey =
                            localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Extension Compatibility"))
                    {
                        if (extensionCompatibilityKey != null)
                        {
                            foreach (var subKeyName in extensionCompatibilityKey.GetSubKeyNames())
                            {
                                if (clsIds.Contains(subKeyName))
                                {
                                    keysToRemove.Add(
                                        new RegistryKeyRemove(
                                            RegistryHive.LocalMachine,
                                            RegistryView.Registry32,
                                            @"SOFTWARE\Microsoft\Internet Explorer\Extension Compatibility\" + subKeyName));
                                }
                            }
                        }
                    }

                    using (RegistryKey extensionsKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Extensions"))
                    {
                        if (extensionsKey != null)
                        {
                            foreach (var subKeyName in extensionsKey.GetSubKeyNames())
                            {
                                if (clsIds.Contains(subKeyName))
                                {
                                    keysToRemove.Add(
                                        new RegistryKeyRemove(
                                            RegistryHive.LocalMachine,
                                            RegistryView.Registry32,
                                            @"SOFTWARE\Microsoft\Internet Explorer\Extensions\" + subKeyName));
                                }
                            }
                        }
                    }

                    using (
                        RegistryKey toolbarExtensionsKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Toolbar")
                        )
                    {
                        if (toolbarExtensionsKey != null)
                        {
                            foreach (var valueName in toolbarExtensionsKey.GetValueNames())
                            {
                                if (clsIds.Contains(valueName))
                                {
                                    keysToRemove.Add(
                                        new RegistryKeyRemove(
                                            RegistryHive.LocalMachine,
                                            RegistryView.Registry32,
                                            @"SOFTWARE\Microsoft\Internet Explorer\Toolbar",
                                            valueName,
                                            string.Empty));
                                }
                            }
                        }
                    }

                    using (
                        RegistryKey elevationPolicyKey =
                            localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Low Rights\ElevationPolicy"))
                    {
                        if (elevationPolicyKey != null)
                        {
                            foreach (var subKeyName in elevationPolicyKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = elevationPolicyKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        var value = subKey.GetValue("AppPath");
                                        if (value != null)
                                        {
                                            if (directories.Contains(value.ToString()))
                                            {
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.LocalMachine,
                                                        RegistryView.Registry32,
                                                        @"SOFTWARE\Microsoft\Internet Explorer\Low Rights\ElevationPolicy\" + subKeyName));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // May hold duplicates across stores and views; removal tolerates keys that are already
            // gone.
            return keysToRemove;
        }

        /// <summary>
        /// Finds installer and Uninstall records tied to the add-on. It first takes products whose
        /// network source folder is one of the folders, then every record keyed by those product
        /// codes or by codes whose components point at the given files, then Uninstall entries
        /// pointing into the folders, and finally per-user installer records.
        /// </summary>
        private static IEnumerable<RegistryKeyRemove> GetUninstallKeys(IEnumerable<string> dirs, IEnumerable<string> files)
        {
            var keysToRemove = new List<RegistryKeyRemove>();

            // Each folder is listed with and without a trailing backslash, so a stored path in
            // either form matches exactly. Example: C:\Ext gives C:\Ext and C:\Ext\.
            var directories = new List<string>();
            foreach (var dir in dirs)
            {
                directories.AddRange(new[] { dir, dir + @"\" });
            }

            // HKCR Installer\Products: a product is taken when the value named "1" under
            // SourceList\Net equals one of the folders. Info carries the product code.
            using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            using (RegistryKey productsKey = classesRoot.OpenSubKey(@"Installer\Products"))
            {
                if (productsKey != null)
                {
                    foreach (var subKeyName in productsKey.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = productsKey.OpenSubKey(subKeyName))
                        {
                            if (subKey != null)
                            {
                                using (RegistryKey sourceListNetKey = subKey.OpenSubKey(@"SourceList\Net"))
                                {
                                    if (sourceListNetKey != null)
                                    {
                                        var value = sourceListNetKey.GetValue("1");
                                        if (value != null)
                                        {
                                            if (directories.Contains(value.ToString()))
                                            {
                                                // Removes the whole product key, with the product
                                                // code kept in Info for the searches below.
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.ClassesRoot,
                                                        RegistryView.Default,
                                                        @"Installer\Products\" + subKeyName,
                                                        subKeyName));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // At this point keysToRemove holds only the source-list items, so every Info is a
            // product code. Codes from component file paths are merged in, and the list is
            // de-duplicated.
            var productIds = keysToRemove.Select(r => r.Info).ToList();
            productIds.AddRange(GetProductIds(files));
            productIds = productIds.Distinct().ToList();

            using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
            {
                // Features subkeys named by a product code are removed whole.
                using (RegistryKey featuresKey = classesRoot.OpenSubKey(@"Installer\Features"))
                {
                    if (featuresKey != null)
                    {
                        foreach (var subKeyName in featuresKey.GetSubKeyNames())
                        {
                            if (productIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.ClassesRoot,
                                        RegistryView.Default,
                                        @"Installer\Features\" + subKeyName));
                            }
                        }
                    }
                }

                // UpgradeCodes subkeys list product codes as value names. In HKCR and HKCU only
                // the matching value is queued, and the upgrade-code key itself stays.
                using (RegistryKey upgradeCodesKey = classesRoot.OpenSubKey(@"Installer\UpgradeCodes"))
                {
                    if (upgradeCodesKey != null)
                    {
                        foreach (var subKeyName in upgradeCodesKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = upgradeCodesKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    foreach (var valueName in subKey.GetValueNames())
                                    {
                                        if (productIds.Contains(valueName))
                                        {
                                            keysToRemove.Add(
                                                new RegistryKeyRemove(
                                                    RegistryHive.ClassesRoot,
                                                    RegistryView.Default,
                                                    @"Installer\UpgradeCodes\" + subKeyName, valueName, string.Empty));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Per-user installer records under HKCU, matched by product code; HKCU is opened once
            // for the three searches.
            using (RegistryKey currentUserRoot = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
            {
                // Product subkeys named by a code are removed whole.
                using (RegistryKey productsKey = currentUserRoot.OpenSubKey(@"Software\Microsoft\Installer\Products"))
                {
                    if (productsKey != null)
                    {
                        foreach (var subKeyName in productsKey.GetSubKeyNames())
                        {
                            if (productIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.CurrentUser,
                                        RegistryView.Default,
                                        @"Software\Microsoft\Installer\Products\" + subKeyName));
                            }
                        }
                    }
                }

                // Feature subkeys named by a code are removed whole.
                using (RegistryKey featuresKey = currentUserRoot.OpenSubKey(@"Software\Microsoft\Installer\Features"))
                {
                    if (featuresKey != null)
                    {
                        foreach (var subKeyName in featuresKey.GetSubKeyNames())
                        {
                            if (productIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.CurrentUser,
                                        RegistryView.Default,
                                        @"Software\Microsoft\Installer\Features\" + subKeyName));
                            }
                        }
                    }
                }

                // Upgrade-code entries here lose only the matching value, as in HKCR.
                using (RegistryKey upgradeCodesKey = currentUserRoot.OpenSubKey(@"Software\Microsoft\Installer\UpgradeCodes"))
                {
                    if (upgradeCodesKey != null)
                    {
                        foreach (var subKeyName in upgradeCodesKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = upgradeCodesKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    foreach (var valueName in subKey.GetValueNames())
                                    {
                                        if (productIds.Contains(valueName))
                                        {
                                            keysToRemove.Add(
                                                new RegistryKeyRemove(
                                                    RegistryHive.CurrentUser,
                                                    RegistryView.Default,
                                                    @"Software\Microsoft\Installer\UpgradeCodes\" + subKeyName, valueName, string.Empty));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Machine-wide installer records in the default view; HKLM is opened once for the six
            // searches that follow.
            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (RegistryKey featuresKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\Installer\Features"))
                {
                    if (featuresKey != null)
                    {
                        foreach (var subKeyName in featuresKey.GetSubKeyNames())
                        {
                            if (productIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.LocalMachine,
                                        RegistryView.Default,
                                        @"SOFTWARE\Classes\Installer\Features\" + subKeyName));
                            }
                        }
                    }
                }

                using (RegistryKey productsKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\Installer\Products"))
                {
                    if (productsKey != null)
                    {
                        foreach (var subKeyName in productsKey.GetSubKeyNames())
                        {
                            if (productIds.Contains(subKeyName))
                            {
                                keysToRemove.Add(
                                    new RegistryKeyRemove(
                                        RegistryHive.LocalMachine,
                                        RegistryView.Default,
                                        @"SOFTWARE\Classes\Installer\Products\" + subKeyName));
                            }
                        }
                    }
                }

                // UserData\{sid}\Components\{component} lists product codes as value names. A
                // component key is removed whole when any of its values is named by one of the
                // product codes.
                using (RegistryKey userDataKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
                {
                    if (userDataKey != null)
                    {
                        foreach (var subKeyName in userDataKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = userDataKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    using (RegistryKey componentsKey = subKey.OpenSubKey(@"Components"))
                                    {
                                        if (componentsKey != null)
                                        {
                                            foreach (var componentsSubKeyName in componentsKey.GetSubKeyNames())
                                            {
                                                using (RegistryKey componentSubKey = componentsKey.OpenSubKey(componentsSubKeyName))
                                                {
                                                    if (componentSubKey != null)
                                                    {
                                                        foreach (var valueName in componentSubKey.GetValueNames())
                                                        {
                                                            if (productIds.Contains(valueName))
                                                            {
                                                                // Queued once per matching value, so a component
                                                                // naming two of the codes is queued twice.
                                                                keysToRemove.Add(
                                                                    new RegistryKeyRemove(
                                                                        RegistryHive.LocalMachine,
                                                                        RegistryView.Default,
                                                                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\"
                                                                        + subKeyName + @"\Components\" + componentsSubKeyName));
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Unlike the HKCR and HKCU passes, the entire upgrade-code subkey is queued here
                // when one of its values matches, once per matching value.
                using (RegistryKey upgradeCodesKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes"))
                {
                    if (upgradeCodesKey != null)
                    {
                        foreach (var subKeyName in upgradeCodesKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = upgradeCodesKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    foreach (var valueName in subKey.GetValueNames())
                                    {
                                        if (productIds.Contains(valueName))
                                        {
                                            keysToRemove.Add(
                                                new RegistryKeyRemove(
                                                    RegistryHive.LocalMachine,
                                                    RegistryView.Default,
                                                    @"SOFTWARE\Classes\Installer\UpgradeCodes\" + subKeyName));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Same whole-key rule for the UpgradeCodes list kept under
                // CurrentVersion\Installer.
                using (RegistryKey upgradeCodesKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes"))
                {
                    if (upgradeCodesKey != null)
                    {
                        foreach (var subKeyName in upgradeCodesKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = upgradeCodesKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    foreach (var valueName in subKey.GetValueNames())
                                    {
                                        if (productIds.Contains(valueName))
                                        {
                                            keysToRemove.Add(
                                                new RegistryKeyRemove(
                                                    RegistryHive.LocalMachine,
                                                    RegistryView.Default,
                                                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\" + subKeyName));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // UserData\{sid}\Products subkeys named by a code are removed whole.
                using (RegistryKey userDataKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
                {
                    if (userDataKey != null)
                    {
                        foreach (var subKeyName in userDataKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = userDataKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    using (RegistryKey productsKey = subKey.OpenSubKey(@"Products"))
                                    {
                                        if (productsKey != null)
                                        {
                                            foreach (var productsSubKeyName in productsKey.GetSubKeyNames())
                                            {
                                                if (productIds.Contains(productsSubKeyName))
                                                {
                                                    keysToRemove.Add(
                                                        new RegistryKeyRemove(
                                                            RegistryHive.LocalMachine,
                                                            RegistryView.Default,
                                                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\"
                                                            + subKeyName + @"\Products\" + productsSubKeyName));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The same machine-wide installer searches in the 32-bit view, only from a 64-bit
            // process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (RegistryKey featuresKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\Installer\Features"))
                    {
                        if (featuresKey != null)
                        {
                            foreach (var subKeyName in featuresKey.GetSubKeyNames())
                            {
                                if (productIds.Contains(subKeyName))
                                {
                                    keysToRemove.Add(
                                        new RegistryKeyRemove(
                                            RegistryHive.LocalMachine,
                                            RegistryView.Registry32,
                                            @"SOFTWARE\Classes\Installer\Features\" + subKeyName));
                                }
                            }
                        }
                    }

                    using (RegistryKey productsKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\Installer\Products"))
                    {
                        if (productsKey != null)
                        {
                            foreach (var subKeyName in productsKey.GetSubKeyNames())
                            {
                                if (productIds.Contains(subKeyName))
                                {
                                    keysToRemove.Add(
                                        new RegistryKeyRemove(
                                            RegistryHive.LocalMachine,
                                            RegistryView.Registry32,
                                            @"SOFTWARE\Classes\Installer\Products\" + subKeyName));
                                }
                            }
                        }
                    }

                    // 32-bit UserData components, with the same whole-key rule as the default-view
                    // pass.
                    using (
                        RegistryKey userDataKey =
                            localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
                    {
                        if (userDataKey != null)
                        {
                            foreach (var subKeyName in userDataKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = userDataKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        using (RegistryKey componentsKey = subKey.OpenSubKey(@"Components"))
                                        {
                                            if (componentsKey != null)
                                            {
                                                foreach (var componentsSubKeyName in componentsKey.GetSubKeyNames())
                                                {
                                                    using (RegistryKey componentSubKey = componentsKey.OpenSubKey(componentsSubKeyName))
                                                    {
                                                        if (componentSubKey != null)
                                                        {
                                                            foreach (var valueName in componentSubKey.GetValueNames())
                                                            {
                                                                if (productIds.Contains(valueName))
                                                                {
                                                                    keysToRemove.Add(
                                                                        new RegistryKeyRemove(
                                                                            RegistryHive.LocalMachine,
                                                                            RegistryView.Registry32,
                                                                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\"
                                                                            + subKeyName + @"\Components\" + componentsSubKeyName)
                                                                            );
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // 32-bit Classes\Installer\UpgradeCodes; matching subkeys are queued whole.
                    using (RegistryKey upgradeCodesKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Classes\Installer\UpgradeCodes"))
                    {
                        if (upgradeCodesKey != null)
                        {
                            foreach (var subKeyName in upgradeCodesKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = upgradeCodesKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        foreach (var valueName in subKey.GetValueNames())
                                        {
                                            if (productIds.Contains(valueName))
                                            {
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.LocalMachine,
                                                        RegistryView.Registry32,
                                                        @"SOFTWARE\Classes\Installer\UpgradeCodes\" + subKeyName));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // 32-bit CurrentVersion\Installer\UpgradeCodes; matching subkeys are queued
                    // whole.
                    using (
                        RegistryKey upgradeCodesKey =
                            localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes"))
                    {
                        if (upgradeCodesKey != null)
                        {
                            foreach (var subKeyName in upgradeCodesKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = upgradeCodesKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        foreach (var valueName in subKey.GetValueNames())
                                        {
                                            if (productIds.Contains(valueName))
                                            {
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.LocalMachine,
                                                        RegistryView.Registry32,
                                                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\"
                                                        + subKeyName));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // 32-bit UserData product subkeys named by a code are removed whole.
                    using (
                        RegistryKey userDataKey =
                            localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
                    {
                        if (userDataKey != null)
                        {
                            foreach (var subKeyName in userDataKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = userDataKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        using (RegistryKey productsKey = subKey.OpenSubKey(@"Products"))
                                        {
                                            if (productsKey != null)
                                            {
                                                foreach (var productsSubKeyName in productsKey.GetSubKeyNames())
                                                {
                                                    if (productIds.Contains(productsSubKeyName))
                                                    {
                                                        keysToRemove.Add(
                                                            new RegistryKeyRemove(
                                                                RegistryHive.LocalMachine,
                                                                RegistryView.Registry32,
                                                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\"
                                                                + subKeyName + @"\Products\" + productsSubKeyName));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Each Uninstall entry is tested on UninstallString, then InstallSource, then
            // InstallLocation. The first test that matches queues the key and moves on to the next
            // entry, so an entry is queued at most once per view.
            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (
                    RegistryKey uninstallKey =
                        localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstallKey != null)
                    {
                        foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    var value = subKey.GetValue("UninstallString");
                                    if (value != null)
                                    {
                                        var exePath = Helper.PrepareExePath(value.ToString());
                                        if (!string.IsNullOrEmpty(exePath))
                                        {
                                            try
                                            {
                                                if (directories.Contains(Path.GetDirectoryName(exePath)))
                                                {
                                                    keysToRemove.Add(
                                                        new RegistryKeyRemove(
                                                            RegistryHive.LocalMachine,
                                                            RegistryView.Default,
                                                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + subKeyName));
                                                    // Skips the remaining tests for this entry once it
                                                    // is queued.
                                                    continue;
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }

                                    value = subKey.GetValue("InstallSource");
                                    if (value != null)
                                    {
                                        var installSource = value.ToString();
                                        if (!string.IsNullOrEmpty(installSource))
                                        {
                                            try
                                            {
                                                // GetDirectoryName is applied to InstallSource as
                                                // well. A source of C:\Ext\ gives C:\Ext and
                                                // matches, while C:\Ext gives C:\ and matches only
                                                // if that parent folder is listed.
                                                if (directories.Contains(Path.GetDirectoryName(installSource)))
                                                {
                                                    keysToRemove.Add(
                                                        new RegistryKeyRemove(
                                                            RegistryHive.LocalMachine,
                                                            RegistryView.Default,
                                                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + subKeyName));
                                                    // Once the entry is queued, InstallLocation is not
                                                    // read for it.
                                                    continue;
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }

                                    value = subKey.GetValue("InstallLocation");
                                    if (value != null)
                                    {
                                        var installLocation = value.ToString();
                                        if (!string.IsNullOrEmpty(installLocation))
                                        {
                                            try
                                            {
                                                // Same rule for InstallLocation: only a value ending
                                                // in a separator, or one whose parent is listed,
                                                // matches.
                                                if (directories.Contains(Path.GetDirectoryName(installLocation)))
                                                {
                                                    keysToRemove.Add(
                                                        new RegistryKeyRemove(
                                                            RegistryHive.LocalMachine,
                                                            RegistryView.Default,
                                                            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + subKeyName));
                                                }
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The same three-step Uninstall test in the 32-bit view, only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                {
                    using (
                        RegistryKey uninstallKey =
                            localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstallKey != null)
                        {
                            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        var value = subKey.GetValue("UninstallString");
                                        if (value != null)
                                        {
                                            var exePath = Helper.PrepareExePath(value.ToString());
                                            if (!string.IsNullOrEmpty(exePath))
                                            {
                                                try
                                                {
                                                    if (directories.Contains(Path.GetDirectoryName(exePath)))
                                                    {
                                                        keysToRemove.Add(
                                                            new RegistryKeyRemove(
                                                                RegistryHive.LocalMachine,
                                                                RegistryView.Registry32,
                                                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + subKeyName));
                                                        continue;
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }

                                        value = subKey.GetValue("InstallSource");
                                        if (value != null)
                                        {
                                            var installSource = value.ToString();
                                            if (!string.IsNullOrEmpty(installSource))
                                            {
                                                try
                                                {
                                                    if (directories.Contains(Path.GetDirectoryName(installSource)))
                                                    {
                                                        keysToRemove.Add(
                                                            new RegistryKeyRemove(
                                                                RegistryHive.LocalMachine,
                                                                RegistryView.Registry32,
                                                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + subKeyName));
                                                        continue;
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }

                                        value = subKey.GetValue("InstallLocation");
                                        if (value != null)
                                        {
                                            var installLocation = value.ToString();
                                            if (!string.IsNullOrEmpty(installLocation))
                                            {
                                                try
                                                {
                                                    if (directories.Contains(Path.GetDirectoryName(installLocation)))
                                                    {
                                                        keysToRemove.Add(
                                                            new RegistryKeyRemove(
                                                                RegistryHive.LocalMachine,
                                                                RegistryView.Registry32,
                                                                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + subKeyName));
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // With admin rights the user hives are queried through FileCleanerCom for per-user
            // Features and Products keyed by each product code. The non-admin branch below also
            // covers per-user UpgradeCodes.
            if (FileCleanerCom.IsNeedAdminRights())
            {
                foreach (string productId in productIds)
                {
                    // Each returned path, one per line, becomes a tree removal under HKEY_USERS;
                    // empty lines are dropped.
                    keysToRemove.AddRange(
                        FileCleanerCom.Instance.GetUsersRegistryKeysByPath(
                            @"Software\Microsoft\Installer\Features\" + productId).Split(
                                new[] { '\n' },
                                StringSplitOptions.RemoveEmptyEntries).Select(
                                    usersKeys => new RegistryKeyRemove(RegistryHive.Users, RegistryView.Default, usersKeys)));
                    keysToRemove.AddRange(
                        FileCleanerCom.Instance.GetUsersRegistryKeysByPath(
                            @"Software\Microsoft\Installer\Products\" + productId).Split(
                                new[] { '\n' },
                                StringSplitOptions.RemoveEmptyEntries).Select(
                                    usersKeys => new RegistryKeyRemove(RegistryHive.Users, RegistryView.Default, usersKeys)));
                }
            }
            else
            {
                // Non-admin branch: walks each hive under HKEY_USERS and applies three per-user
                // installer searches.
                using (RegistryKey usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                {
                    foreach (var subKeyName in usersKey.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = usersKey.OpenSubKey(subKeyName))
                        {
                            if (subKey != null)
                            {
                                using (
                                    RegistryKey featuresKey = subKey.OpenSubKey(@"Software\Microsoft\Installer\Features")
                                    )
                                {
                                    if (featuresKey != null)
                                    {
                                        foreach (var featuresSubKeyName in featuresKey.GetSubKeyNames())
                                        {
                                            if (productIds.Contains(featuresSubKeyName))
                                            {
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.Users,
                                                        RegistryView.Default,
                                                        subKeyName + @"\Software\Microsoft\Installer\Features\"
                                                        + featuresSubKeyName));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The hive is reopened for each of the three searches, and each handle is
                        // disposed before the next one is opened.
                        using (RegistryKey subKey = usersKey.OpenSubKey(subKeyName))
                        {
                            if (subKey != null)
                            {
                                using (
                                    RegistryKey productsKey = subKey.OpenSubKey(@"Software\Microsoft\Installer\Products")
                                    )
                                {
                                    if (productsKey != null)
                                    {
                                        foreach (var productsSubKeyName in productsKey.GetSubKeyNames())
                                        {
                                            if (productIds.Contains(productsSubKeyName))
                                            {
                                                keysToRemove.Add(
                                                    new RegistryKeyRemove(
                                                        RegistryHive.Users,
                                                        RegistryView.Default,
                                                        subKeyName + @"\Software\Microsoft\Installer\Products\" + productsSubKeyName));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Per-user upgrade-code subkeys are queued whole when any of their values
                        // is named by a product code, once per matching value.
                        using (RegistryKey subKey = usersKey.OpenSubKey(subKeyName))
                        {
                            if (subKey != null)
                            {
                                using (
                                    RegistryKey upgradeCodesKey =
                                        subKey.OpenSubKey(@"Software\Microsoft\Installer\UpgradeCodes"))
                                {
                                    if (upgradeCodesKey != null)
                                    {
                                        foreach (var upgradeCodesSubKeyName in upgradeCodesKey.GetSubKeyNames())
                                        {
                                            using (RegistryKey upgradeCodeSubKey = upgradeCodesKey.OpenSubKey(upgradeCodesSubKeyName))
                                            {
                                                if (upgradeCodeSubKey != null)
                                                {
                                                    foreach (var valueName in upgradeCodeSubKey.GetValueNames())
                                                    {
                                                        if (productIds.Contains(valueName))
                                                        {
                                                            keysToRemove.Add(
                                                                new RegistryKeyRemove(
                                                                    RegistryHive.Users,
                                                                    RegistryView.Default,
                                                                    subKeyName + @"\Software\Microsoft\Installer\UpgradeCodes\"
                                                                    + upgradeCodesSubKeyName));
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // May contain repeated keys; each Remove tolerates a key that an earlier removal has
            // already erased.
            return keysToRemove;
        }

        /// <summary>
        /// Maps file paths to product codes. It scans every UserData\{sid}\Components\{component}
        /// key, in the default view and, from a 64-bit process, the 32-bit view, and returns the
        /// name of each value whose data equals one of the files exactly and case-sensitively.
        /// Duplicates are kept; GetUninstallKeys de-duplicates its own copy.
        /// </summary>
        private static IEnumerable<string> GetProductIds(IEnumerable<string> files)
        {
            var productIds = new List<string>();

            using (RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey userDataKey = rootKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
            {
                if (userDataKey != null)
                {
                    foreach (var userDataSubKeyName in userDataKey.GetSubKeyNames())
                    {
                        using (RegistryKey userDataSubKey = userDataKey.OpenSubKey(userDataSubKeyName))
                        {
                            if (userDataSubKey != null)
                            {
                                using (RegistryKey componentsKey = userDataSubKey.OpenSubKey("Components"))
                                {
                                    if (componentsKey != null)
                                    {
                                        foreach (var componentsSubKeyName in componentsKey.GetSubKeyNames())
                                        {
                                            using (
                                                RegistryKey componentSubKey = componentsKey.OpenSubKey(componentsSubKeyName))
                                            {
                                                if (componentSubKey != null)
                                                {
                                                    foreach (var valueName in componentSubKey.GetValueNames())
                                                    {
                                                        var value = componentSubKey.GetValue(valueName);
                                                        // Example: the value {P} holds C:\Ext\bho.dll, and
                                                        // files contains that exact string, so {P} is added.
                                                        if (value != null && files.Contains(value.ToString())) productIds.Add(valueName);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 32-bit UserData, only from a 64-bit process; the same matching rule applies.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (
                    RegistryKey userDataKey =
                        rootKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
                {
                    if (userDataKey != null)
                    {
                        foreach (var userDataSubKeyName in userDataKey.GetSubKeyNames())
                        {
                            using (RegistryKey userDataSubKey = userDataKey.OpenSubKey(userDataSubKeyName))
                            {
                                if (userDataSubKey != null)
                                {
                                    using (RegistryKey componentsKey = userDataSubKey.OpenSubKey("Components"))
                                    {
                                        if (componentsKey != null)
                                        {
                                            foreach (var componentsSubKeyName in componentsKey.GetSubKeyNames())
                                            {
                                                using (
                                                    RegistryKey componentSubKey = componentsKey.OpenSubKey(
                                                        componentsSubKeyName))
                                                {
                                                    if (componentSubKey != null)
                                                    {
                                                        foreach (var valueName in componentSubKey.GetValueNames())
                                                        {
                                                            var value = componentSubKey.GetValue(valueName);
                                                            if (value != null && files.Contains(value.ToString()))
                                                                productIds.Add(valueName);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return productIds;
        }

        /// <summary>
        /// Reverse of GetProductIds: returns the data of each component value named by one of the
        /// product codes, skipping empty data, across the same registry locations. The result may
        /// contain duplicates; RemoveExtension turns each entry into a folder and keeps only
        /// existing, distinct ones.
        /// </summary>
        private static IEnumerable<string> GetFilesByProductIds(IEnumerable<string> productIds)
        {
            var files = new List<string>();

            using (RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey userDataKey = rootKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
            {
                if (userDataKey != null)
                {
                    foreach (var userDataSubKeyName in userDataKey.GetSubKeyNames())
                    {
                        using (RegistryKey userDataSubKey = userDataKey.OpenSubKey(userDataSubKeyName))
                        {
                            if (userDataSubKey != null)
                            {
                                using (RegistryKey componentsKey = userDataSubKey.OpenSubKey("Components"))
                                {
                                    if (componentsKey != null)
                                    {
                                        foreach (var componentsSubKeyName in componentsKey.GetSubKeyNames())
                                        {
                                            using (
                                                RegistryKey componentSubKey = componentsKey.OpenSubKey(componentsSubKeyName))
                                            {
                                                if (componentSubKey != null)
                                                {
                                                    foreach (var valueName in componentSubKey.GetValueNames())
                                                    {
                                                        // Case-sensitive match of the value name against the
                                                        // codes; the data is read only after a match.
                                                        if (productIds.Contains(valueName))
                                                        {
                                                            var value = componentSubKey.GetValue(valueName);
                                                            if (value != null && !string.IsNullOrEmpty(value.ToString())) files.Add(value.ToString());
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // 32-bit UserData, only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (RegistryKey rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (
                    RegistryKey userDataKey =
                        rootKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
                {
                    if (userDataKey != null)
                    {
                        foreach (var userDataSubKeyName in userDataKey.GetSubKeyNames())
                        {
                            using (RegistryKey userDataSubKey = userDataKey.OpenSubKey(userDataSubKeyName))
                            {
                                if (userDataSubKey != null)
                                {
                                    using (RegistryKey componentsKey = userDataSubKey.OpenSubKey("Components"))
                                    {
                                        if (componentsKey != null)
                                        {
                                            foreach (var componentsSubKeyName in componentsKey.GetSubKeyNames())
                                            {
                                                using (
                                                    RegistryKey componentSubKey = componentsKey.OpenSubKey(
                                                        componentsSubKeyName))
                                                {
                                                    if (componentSubKey != null)
                                                    {
                                                        foreach (var valueName in componentSubKey.GetValueNames())
                                                        {
                                                            if (productIds.Contains(valueName))
                                                            {
                                                                var value = componentSubKey.GetValue(valueName);
                                                                if (value != null && !string.IsNullOrEmpty(value.ToString()))
                                                                    files.Add(value.ToString());
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Stops the processes named after any executable found in the folders, subfolders
        /// included. The executable names come from a recursive *.exe search and are de-duplicated.
        /// </summary>
        private static void KillExtensionProcesses(IEnumerable<string> directories)
        {
            var files = new List<string>();
            foreach (var directory in directories)
            {
                // A folder deleted or never present is skipped, so GetFiles is never called on a
                // missing path.
                if (Directory.Exists(directory))
                {
                    // Subfolders are included, so a helper in C:\Ext\Bin is found from folder
                    // C:\Ext.
                    files.AddRange(Directory.GetFiles(directory, "*.exe", SearchOption.AllDirectories));
                }
            }
            files = files.Distinct().ToList();

            var exeFiles = new List<string>();
            foreach (var file in files)
            {
                if (File.Exists(file))
                {
                    // FileInfo.Name keeps the extension: C:\Ext\Bin\helper.exe gives helper.exe.
                    var exeFile = (new FileInfo(file)).Name;
                    if (!string.IsNullOrEmpty(exeFile))
                    {
                        exeFiles.Add(exeFile);
                    }
                }
            }
            exeFiles = exeFiles.Distinct().ToList();

            // With admin rights each full file path is passed to TerminateProcessById; what
            // FileCleanerCom does with it is decided there.
            if (FileCleanerCom.IsNeedAdminRights())
            {
                foreach (var exeFile in files)
                {
                    if (File.Exists(exeFile))
                    {
                        FileCleanerCom.Instance.TerminateProcessById(exeFile);
                    }
                }
            }
            else
            {
                // Without admin rights names are matched against Process.ProcessName, which omits
                // the extension, so helper.exe becomes helper. EndsWith is case-sensitive here, so
                // a file named HELPER.EXE yields no name. Matching is by name only, so any process
                // of that name is stopped, wherever it was started from.
                var processNames = exeFiles.Where(exeFile => exeFile.EndsWith(".exe")).Select(exeFile => exeFile.Substring(0, exeFile.Length - 4)).ToList();

                foreach (var activeProcess in Process.GetProcesses())
                {
                    // List.Contains compares case-sensitively, so the process name must match the
                    // file name's letter case.
                    if (processNames.Contains(activeProcess.ProcessName))
                    {
                        // An exception from Kill, for example when access is denied, leaves this
                        // method and RemoveExtension before any registry key is removed.
                        activeProcess.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// Recursively deletes each still-existing folder. With admin rights
        /// FileCleanerCom.DeleteFolder is called instead of Directory.Delete.
        /// </summary>
        private static void DeleteExtensionFiles(IEnumerable<string> directories)
        {
            if (FileCleanerCom.IsNeedAdminRights())
            {
                foreach (var directory in directories)
                {
                    if (Directory.Exists(directory))
                    {
                        FileCleanerCom.Instance.DeleteFolder(directory);
                    }
                }
            }
            else
            {
                foreach (var directory in directories)
                {
                    if (Directory.Exists(directory))
                    {
                        // With recursive set to true, contents are removed before the folder. A
                        // locked or read-only file makes Directory.Delete throw, and nothing here
                        // catches the exception.
                        Directory.Delete(directory, true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the default value of InprocServer32 under subKeyPath, or an empty string when
        /// the key, its InprocServer32 child or the default value is missing. The caller opens
        /// rootKey, and this method does not dispose it.
        /// </summary>
        private static string GetPathFromClsid(RegistryKey rootKey, string subKeyPath)
        {
            var result = string.Empty;

            using (RegistryKey clsidKey = rootKey.OpenSubKey(subKeyPath))
            {
                if (clsidKey != null)
                {
                    using (RegistryKey inprocServerKey = clsidKey.OpenSubKey("InprocServer32"))
                    {
                        if (inprocServerKey != null)
                        {
                            var value = inprocServerKey.GetValue("");
                            if (value != null)
                            {
                                result = value.ToString();
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up the id's in-process server path in HKCR and HKLM\SOFTWARE\Classes, each in the
        /// default view and, from a 64-bit process, the 32-bit view. It keeps distinct, non-empty
        /// paths without the substring "Microsoft". Example: C:\Ext\bho.dll registered in two views
        /// is listed once.
        /// </summary>
        private static List<string> GetPathFromClsid(string id)
        {
            var paths = new List<string>();

            var path = GetPathFromClsid(RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default), @"CLSID\" + id);

            // The "Microsoft" test is a case-sensitive substring check on the whole path, so any
            // path with that text anywhere in it is dropped.
            if (!string.IsNullOrEmpty(path) && !path.Contains("Microsoft")) paths.Add(path);

            if (Environment.Is64BitProcess)
            {
                path = GetPathFromClsid(
                    RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry32),
                    @"CLSID\" + id);
                if (!string.IsNullOrEmpty(path) && !path.Contains("Microsoft") && !paths.Contains(path))
                    paths.Add(path);
            }

            path = GetPathFromClsid(
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default),
                @"SOFTWARE\Classes\CLSID\" + id);
            // Paths are compared exactly and case-sensitively before adding, so the same file
            // spelled in two letter cases is kept twice.
            if (!string.IsNullOrEmpty(path) && !path.Contains("Microsoft") && !paths.Contains(path)) paths.Add(path);

            if (Environment.Is64BitProcess)
            {
                path = GetPathFromClsid(
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
                    @"SOFTWARE\Classes\CLSID\" + id);
                if (!string.IsNullOrEmpty(path) && !path.Contains("Microsoft") && !paths.Contains(path))
                    paths.Add(path);
            }
            return paths;
        }

        /// <summary>
        /// Finds a display name for the add-on from the folders of its paths. It tries Uninstall
        /// entries whose executable sits in one of the folders (default view, then 32-bit), then
        /// installer products whose SourceList\Net folder matches, then installer components whose
        /// data equals one of the full paths. The first hit returns immediately.
        /// </summary>
        private static string GetExtensionName(List<string> paths)
        {
            // An empty list skips every search and returns null.
            if (paths.Count > 0)
            {
                var extensionName = string.Empty;

                var directories = new List<string>();

                foreach (var p in paths)
                {
                    try
                    {
                        // Both forms are listed so exact comparisons match stored folder strings
                        // with or without a trailing backslash. A path rejected by
                        // GetDirectoryName is skipped by the catch.
                        directories.Add(Path.GetDirectoryName(p));
                        directories.Add(Path.GetDirectoryName(p) + @"\");
                    }
                    catch
                    {
                    }
                }

                // Each search below returns directly on a hit, so reaching the next search means
                // the previous ones found nothing.
                if (string.IsNullOrEmpty(extensionName))
                {
                    using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                    using (RegistryKey uninstallKey = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uninstallKey != null)
                        {
                            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        var value = subKey.GetValue("UninstallString");
                                        if (value != null)
                                        {
                                            var exePath = Helper.PrepareExePath(value.ToString());
                                            if (!string.IsNullOrEmpty(exePath))
                                            {
                                                try
                                                {
                                                    if (directories.Contains(Path.GetDirectoryName(exePath)))
                                                    {
                                                        value = subKey.GetValue("DisplayName");
                                                        if (value != null) return value.ToString();
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // The same Uninstall search in the 32-bit view, only from a 64-bit process.
                    if (string.IsNullOrEmpty(extensionName) && Environment.Is64BitProcess)
                    {
                        using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                        using (RegistryKey uninstallKey = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall")
                            )
                        {
                            if (uninstallKey != null)
                            {
                                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                                {
                                    using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName))
                                    {
                                        if (subKey != null)
                                        {
                                            var value = subKey.GetValue("UninstallString");
                                            if (value != null)
                                            {
                                                var exePath = Helper.PrepareExePath(value.ToString());
                                                if (!string.IsNullOrEmpty(exePath))
                                                {
                                                    try
                                                    {
                                                        if (directories.Contains(Path.GetDirectoryName(exePath)))
                                                        {
                                                            value = subKey.GetValue("DisplayName");
                                                            if (value != null) return value.ToString();
                                                        }
                                                    }
                                                    catch
                                                    {
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(extensionName))
                {
                    // Installer products: the value "1" under SourceList\Net is compared with both
                    // folder forms, and ProductName is returned on a match.
                    using (RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
                    using (RegistryKey productsKey = classesRoot.OpenSubKey(@"Installer\Products"))
                    {
                        if (productsKey != null)
                        {
                            foreach (string subKeyName in productsKey.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = productsKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        using (RegistryKey sourceListNetKey = subKey.OpenSubKey(@"SourceList\Net"))
                                        {
                                            if (sourceListNetKey != null)
                                            {
                                                var sourceListNetKeyValue = sourceListNetKey.GetValue("1");
                                                if (sourceListNetKeyValue != null)
                                                {
                                                    if (directories.Contains(sourceListNetKeyValue.ToString()))
                                                    {
                                                        var productNameValue = subKey.GetValue("ProductName");
                                                        if (productNameValue != null)
                                                        {
                                                            return productNameValue.ToString();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Component search: a component value whose data equals one of the full paths
                // gives the product code that is used to look up the display name.
                using (RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    using (
                        RegistryKey userDataKey =
                            localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
                    {
                        if (userDataKey != null)
                        {
                            foreach (var userDataSubKeyName in userDataKey.GetSubKeyNames())
                            {
                                using (RegistryKey userDataSubKey = userDataKey.OpenSubKey(userDataSubKeyName))
                                {
                                    if (userDataSubKey != null)
                                    {
                                        using (RegistryKey componentsKey = userDataSubKey.OpenSubKey("Components"))
                                        {
                                            if (componentsKey != null)
                                            {
                                                foreach (var componentsSubKeyName in componentsKey.GetSubKeyNames())
                                                {
                                                    using (RegistryKey componentsSubKey = componentsKey.OpenSubKey(componentsSubKeyName))
                                                    {
                                                        if (componentsSubKey != null)
                                                        {
                                                            foreach (var componentsValueName in componentsSubKey.GetValueNames())
                                                            {
                                                                var value = componentsSubKey.GetValue(componentsValueName);
                                                                if (value != null && paths.Contains(value.ToString()))
                                                                {
                                                                    // InstallProperties of that product, in the same
                                                                    // UserData hive, is tried first.
                                                                    using (
                                                                        RegistryKey installPropertiesKey =
                                                                            userDataSubKey.OpenSubKey(@"Products\" + componentsValueName + @"\InstallProperties")
                                                                            )
                                                                    {
                                                                        if (installPropertiesKey != null)
                                                                        {
                                                                            var publisher =
                                                                                installPropertiesKey.GetValue(
                                                                                    "Publisher");
                                                                            // A product whose Publisher equals the string
                                                                            // compared here is skipped, and the scan moves on to
                                                                            // the next component value.
                                                                            if (publisher != null &&
                                                                                publisher.ToString() ==
                                                                                "Microsoft Corporation") continue;
                                                                            // Convert.ToString turns a missing DisplayName into
                                                                            // an empty string, and that empty result still ends
                                                                            // the search.
                                                                            return
                                                                                Convert.ToString(installPropertiesKey.GetValue(
                                                                                    "DisplayName"));
                                                                        }
                                                                    }

                                                                    // Without InstallProperties, HKCR
                                                                    // Installer\Products\{code} is tried next and its
                                                                    // ProductName returned.
                                                                    using (
                                                                        RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default))
                                                                    {
                                                                        using (
                                                                            RegistryKey productKey = classesRoot.OpenSubKey(@"Installer\Products\" + componentsValueName)
                                                                            )
                                                                        {
                                                                            if (productKey != null)
                                                                            {
                                                                                return productKey.GetValue("ProductName").ToString();
                                                                            }

                                                                            // Last fallback for this value: the current user's
                                                                            // installer product key with the same code.
                                                                            using (
                                                                                RegistryKey currentUserKey =
                                                                                    RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default)
                                                                                    )
                                                                            {
                                                                                using (
                                                                                    RegistryKey installerKey = currentUserKey.OpenSubKey(@"Software\Microsoft\Installer\Products\" + componentsValueName)
                                                                                    )
                                                                                {
                                                                                    if (installerKey != null)
                                                                                    {
                                                                                        return installerKey.GetValue("ProductName").ToString();
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The component search repeated in the 32-bit view, only from a 64-bit process.
                if (string.IsNullOrEmpty(extensionName) && Environment.Is64BitProcess)
                {
                    using (
                        RegistryKey localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                    using (
                        RegistryKey userDataKey =
                            localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
                    {
                        if (userDataKey != null)
                        {
                            foreach (var userDataSubKeyName in userDataKey.GetSubKeyNames())
                            {
                                using (RegistryKey userDataSubKey = userDataKey.OpenSubKey(userDataSubKeyName))
                                {
                                    if (userDataSubKey != null)
                                    {
                                        using (RegistryKey componentsKey = userDataSubKey.OpenSubKey("Components"))
                                        {
                                            if (componentsKey != null)
                                            {
                                                foreach (var componentsSubKeyName in componentsKey.GetSubKeyNames())
                                                {
                                                    using (RegistryKey componentsSubKey = componentsKey.OpenSubKey(componentsSubKeyName))
                                                    {
                                                        if (componentsSubKey != null)
                                                        {
                                                            foreach (var componentsValueName in componentsSubKey.GetValueNames())
                                                            {
                                                                var value = componentsSubKey.GetValue(
                                                                    componentsValueName);
                                                                if (value != null && paths.Contains(value.ToString()))
                                                                {
                                                                    using (
                                                                        RegistryKey installPropertiesKey =
                                                                            userDataSubKey.OpenSubKey(@"Products\" + componentsValueName + @"\InstallProperties")
                                                                            )
                                                                    {
                                                                        if (installPropertiesKey != null)
                                                                        {
                                                                            var publisher =
                                                                                installPropertiesKey.GetValue(
                                                                                    "Publisher");
                                                                            if (publisher != null &&
                                                                                publisher.ToString() ==
                                                                                "Microsoft Corporation") continue;
                                                                            return
                                                                                Convert.ToString(installPropertiesKey.GetValue(
                                                                                    "DisplayName"));
                                                                        }
                                                                    }

                                                                    using (
                                                                        RegistryKey classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Default)
                                                                        )
                                                                    {
                                                                        using (
                                                                            RegistryKey productKey = classesRoot.OpenSubKey(@"Installer\Products\" + componentsValueName)
                                                                            )
                                                                        {
                                                                            if (productKey != null)
                                                                            {
                                                                                return productKey.GetValue("ProductName").ToString();
                                                                            }

                                                                            // Here HKCU is opened in the 32-bit view, unlike the
                                                                            // default-view pass above.
                                                                            using (
                                                                                RegistryKey currentUserKey =
                                                                                RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
                                                                            {
                                                                                using (
                                                                                    RegistryKey installerKey = currentUserKey.OpenSubKey(@"Software\Microsoft\Installer\Products\" + componentsValueName)
                                                                                    )
                                                                                {
                                                                                    if (installerKey != null)
                                                                                    {
                                                                                        return installerKey.GetValue("ProductName").ToString();
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached only when every search has failed; returns an empty string.
                return extensionName;
            }

            // Result for an empty path list; GetExtensions treats null like an empty name.
            return null;
        }

        /// <summary>
        /// Starts from the id's InprocServer32 paths and adds the Exec value of Internet
        /// Explorer\Extensions\{id} in HKLM, in the default view and, from a 64-bit process, the
        /// 32-bit view. The list GetPathFromClsid built is extended in place and returned.
        /// </summary>
        private static List<string> GetPathExtensionFromId(string id)
        {
            var paths = GetPathFromClsid(id);

            using (RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey extensionsKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Extensions"))
            {
                if (extensionsKey != null)
                {
                    foreach (var subKeyName in extensionsKey.GetSubKeyNames())
                    {
                        // Subkeys are scanned and compared with == rather than opened by name, so
                        // the id must match the key name's letter case exactly.
                        if (subKeyName == id)
                        {
                            using (RegistryKey subKey = extensionsKey.OpenSubKey(subKeyName))
                            {
                                if (subKey != null)
                                {
                                    var value = subKey.GetValue("Exec");
                                    // Exec paths are added without the "Microsoft" filter used for
                                    // InprocServer32 paths; an exact duplicate is skipped.
                                    if (value != null && !string.IsNullOrEmpty(value.ToString()))
                                        if (!paths.Contains(value.ToString())) paths.Add(value.ToString());
                                }
                            }
                        }
                    }
                }
            }

            // 32-bit Extensions key, only from a 64-bit process.
            if (Environment.Is64BitProcess)
            {
                using (
                    RegistryKey localMachineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey extensionsKey = localMachineRoot.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Extensions")
                    )
                {
                    if (extensionsKey != null)
                    {
                        foreach (var subKeyName in extensionsKey.GetSubKeyNames())
                        {
                            if (subKeyName == id)
                            {
                                using (RegistryKey subKey = extensionsKey.OpenSubKey(subKeyName))
                                {
                                    if (subKey != null)
                                    {
                                        var value = subKey.GetValue("Exec");
                                        if (value != null && !string.IsNullOrEmpty(value.ToString()))
                                            if (!paths.Contains(value.ToString())) paths.Add(value.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return paths;
        }

        /// <summary>
        /// True only when path equals one of the shell special folders as a whole, ignoring case;
        /// subfolders do not count. Example: C:\Program Files returns true, and C:\Program
        /// Files\Ext returns false.
        /// </summary>
        private static bool IsSpecialFolder(string path)
        {
            if (_specialFolders == null)
            {
                // Built once from Environment.GetFolderPath and kept in the static field for all
                // later calls.
                _specialFolders = new List<string>()
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.AdminTools),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.CDBurning),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonAdminTools),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonMusic),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonOemLinks),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonTemplates),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonVideos),
                    Environment.GetFolderPath(Environment.SpecialFolder.Cookies),
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Favorites),
                    Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
                    Environment.GetFolderPath(Environment.SpecialFolder.History),
                    Environment.GetFolderPath(Environment.SpecialFolder.InternetCache),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalizedResources),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyComputer),
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                    Environment.GetFolderPath(Environment.SpecialFolder.NetworkShortcuts),
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    Environment.GetFolderPath(Environment.SpecialFolder.PrinterShortcuts),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                    Environment.GetFolderPath(Environment.SpecialFolder.Recent),
                    Environment.GetFolderPath(Environment.SpecialFolder.Resources),
                    Environment.GetFolderPath(Environment.SpecialFolder.SendTo),
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.Templates),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows)
                };
            }

            // OrdinalIgnoreCase makes letter case irrelevant, but a trailing separator still makes
            // two strings differ.
            return _specialFolders.Contains(path, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Overwrites CPUType on every element in place; an empty list is left unchanged.
        /// </summary>
        private static void SetCPUTypeForBrowserExtentions(List<BrowserExtension> extentions, string cpuType)
        {
            extentions.ForEach(x => x.CPUType = cpuType);
        }

        /// <summary>
        /// One pending deletion: a whole subkey tree when no value name is set, otherwise a single
        /// value inside the subkey. Info carries an id for later searches and is not used by
        /// Remove.
        /// </summary>
        private class RegistryKeyRemove
        {
            /// <summary>
            /// Hive reopened by Remove; for HKEY_USERS items the subkey path starts with the hive's
            /// name.
            /// </summary>
            private readonly RegistryHive _registryHive;
            /// <summary>
            /// View reopened by Remove, so 32-bit items are deleted from the 32-bit registry even
            /// in a 64-bit process.
            /// </summary>
            private readonly RegistryView _registryView;
            /// <summary>
            /// Path relative to the hive root, such as CLSID\{id} or SOFTWARE\Classes\TypeLib\{id}.
            /// </summary>
            private readonly string _subKey;
            /// <summary>
            /// Null or empty means delete the whole subkey tree; otherwise only this value is
            /// deleted.
            /// </summary>
            private readonly string _value;
            /// <summary>
            /// Product code, CLSID or TypeLib id that RemoveExtension and GetUninstallKeys copy
            /// into later searches. It is null for items built by the three-argument constructor.
            /// </summary>
            private readonly string _info;

            public string Info
            {
                get { return _info; }
            }

            /// <summary>
            /// Value-deletion form; every call in this class passes string.Empty as info.
            /// </summary>
            public RegistryKeyRemove(RegistryHive registryHive, RegistryView registryView, string subKey, string value, string info)
            {
                _registryHive = registryHive;
                _registryView = registryView;
                _subKey = subKey;
                _value = value;
                _info = info;
            }

            /// <summary>
            /// Tree-deletion form carrying an id in Info; _value stays null.
            /// </summary>
            public RegistryKeyRemove(RegistryHive registryHive, RegistryView registryView, string subKey, string info)
            {
                _registryHive = registryHive;
                _registryView = registryView;
                _subKey = subKey;
                _info = info;
            }

            /// <summary>
            /// Tree-deletion form without an id; both _value and _info stay null.
            /// </summary>
            public RegistryKeyRemove(RegistryHive registryHive, RegistryView registryView, string subKey)
            {
                _registryHive = registryHive;
                _registryView = registryView;
                _subKey = subKey;
            }

            /// <summary>
            /// Reopens the hive in the recorded view and deletes either the tree or the value.
            /// Every exception is swallowed, so a failure leaves the key in place and
            /// RemoveExtension is not told.
            /// </summary>
            public void Remove()
            {
                try
                {
                    // The hive is opened in both branches; the admin branch passes the root's
                    // name, such as HKEY_LOCAL_MACHINE, taken from rootKey.Name.
                    using (RegistryKey rootKey = RegistryKey.OpenBaseKey(_registryHive, _registryView))
                    {
                        // Checked again for each item, so the choice between FileCleanerCom and
                        // direct registry calls is made per removal.
                        if (FileCleanerCom.IsNeedAdminRights())
                        {
                            if (string.IsNullOrEmpty(_value))
                            {
                                // The last argument tells FileCleanerCom whether the 32-bit view
                                // was recorded.
                                FileCleanerCom.Instance.DeleteRegistrySubKeyTree(rootKey.Name, _subKey, _registryView == RegistryView.Registry32);
                            }
                            else
                            {
                                FileCleanerCom.Instance.DeleteRegistryValue(rootKey.Name, _subKey, _value, _registryView == RegistryView.Registry32);
                            }
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(_value))
                            {
                                // With throwOnMissingSubKey false, a key already gone is passed
                                // over. This happens when it was removed with its parent or queued
                                // twice from HKCR and HKLM.
                                rootKey.DeleteSubKeyTree(_subKey, false);
                            }
                            else
                            {
                                // Opened writable. A missing subkey is skipped, and DeleteValue
                                // with false ignores a missing value.
                                using (RegistryKey subKey = rootKey.OpenSubKey(_subKey, true))
                                {
                                    if (subKey != null)
                                    {
                                        subKey.DeleteValue(_value, false);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
