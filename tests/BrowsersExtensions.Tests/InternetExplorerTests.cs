/*
 * Tests how InternetExplorer lists and removes add-ons and toolbars, working on the machine's
 * registry and a unique temp folder. AddOn and the test bodies create the keys and files an
 * installed add-on leaves. Key records each created key with its root so that Dispose deletes the
 * whole tree, and NewClsid records each CLSID so that Dispose also deletes values of that name
 * under Approved Extensions and both Toolbar keys, which the tests write without Key. A
 * FakeProcess named iexplore makes removal throw. The obsolete warning is turned off because the
 * tests call InternetExplorer.GetExtensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrowsersExtensions.Browsers;
using Microsoft.Win32;
using Xunit;

namespace BrowsersExtensions.Tests
{
#pragma warning disable 618 // InternetExplorer.GetExtensions is obsolete
    public class InternetExplorerTests : IDisposable
    {
        /// <summary>
        /// Stats, Settings and Uninstall end in a backslash so a CLSID can be appended; Toolbar64
        /// is the same toolbar key under Wow6432Node.
        /// </summary>
        private const string Stats = @"Software\Microsoft\Windows\CurrentVersion\Ext\Stats\";
        private const string Settings = @"Software\Microsoft\Windows\CurrentVersion\Ext\Settings\";
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string ApprovedExtensions = @"Software\Microsoft\Internet Explorer\Approved Extensions";
        private const string Toolbar = @"Software\Microsoft\Internet Explorer\Toolbar";
        private const string Toolbar64 = @"Software\Wow6432Node\Microsoft\Internet Explorer\Toolbar";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "BrowsersExtensionsTests-" + Guid.NewGuid());
        /// <summary>
        /// DeleteSubKeyTree with false does not throw for keys a test already removed.
        /// </summary>
        private readonly List<KeyValuePair<RegistryKey, string>> _keys = new List<KeyValuePair<RegistryKey, string>>();
        private readonly List<string> _clsids = new List<string>();

        public InternetExplorerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            foreach (var key in _keys) key.Key.DeleteSubKeyTree(key.Value, false);
            using (var approved = Registry.CurrentUser.OpenSubKey(ApprovedExtensions, true))
            using (var toolbar = Registry.LocalMachine.OpenSubKey(Toolbar, true))
            using (var toolbar64 = Registry.LocalMachine.OpenSubKey(Toolbar64, true))
            {
                foreach (var clsid in _clsids)
                {
                    // Any of the three keys may be missing, hence the null checks; DeleteValue
                    // with false ignores values never written.
                    approved?.DeleteValue(clsid, false);
                    toolbar?.DeleteValue(clsid, false);
                    toolbar64?.DeleteValue(clsid, false);
                }
            }
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Records the key before creating it; the caller disposes the returned key.
        /// </summary>
        private RegistryKey Key(RegistryKey root, string path)
        {
            _keys.Add(new KeyValuePair<RegistryKey, string>(root, path));
            return root.CreateSubKey(path);
        }

        private static bool Exists(RegistryKey root, string path)
        {
            using (var key = root.OpenSubKey(path)) return key != null;
        }

        private string NewClsid()
        {
            // A braced GUID, the form used for a CLSID key name.
            _clsids.Add("{" + Guid.NewGuid() + "}");
            return _clsids.Last();
        }

        // An add-on as its installer leaves it: its folder, its CLSID, its Ext\Stats entry and its uninstall entry.
        private string AddOn(string name, int type)
        {
            var clsid = NewClsid();
            var folder = Path.Combine(_folder, name);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "addon.dll"), string.Empty);
            File.WriteAllText(Path.Combine(folder, "uninstall.exe"), string.Empty);
            // The default value of InprocServer32 points at addon.dll, whose folder removal is
            // expected to delete.
            using (var key = Key(Registry.ClassesRoot, @"CLSID\" + clsid)) key.CreateSubKey("InprocServer32").SetValue(string.Empty, Path.Combine(folder, "addon.dll"));
            // The tests expect Type 1 to be left out of the list, while Types 2 and 3 are listed.
            using (var key = Key(Registry.CurrentUser, Stats + clsid)) key.CreateSubKey("iexplore").SetValue("Type", type, RegistryValueKind.DWord);
            using (var key = Key(Registry.LocalMachine, Uninstall + clsid))
            {
                // A quoted executable followed by a switch, the form Helper.PrepareExePath splits
                // at its quotes.
                key.SetValue("UninstallString", "\"" + Path.Combine(folder, "uninstall.exe") + "\" /S");
                // The CLSID keeps the display name unique, and the listed name is expected to
                // equal it.
                key.SetValue("DisplayName", name + clsid);
            }
            return clsid;
        }

        [Fact]
        public void GetExtensionsListsAddOnsAndToolbars()
        {
            var addOn = AddOn("Addon", 3);
            var hidden = AddOn("Hidden", 1);
            var toolbar = NewClsid();
            var nameless = NewClsid();
            // Written directly to the HKLM Toolbar key; Dispose removes it because NewClsid
            // recorded it.
            using (var key = Registry.LocalMachine.CreateSubKey(Toolbar)) key.SetValue(toolbar, string.Empty);
            // A toolbar whose CLSID key has no name hides none of the others, such as those of Ext\Settings.
            foreach (var node in new[] { @"Software\", @"Software\Wow6432Node\" })
            {
                // In the native and the Wow6432Node class trees, toolbar gets a CLSID key with a
                // default name, nameless an empty key, and both trees' Toolbar keys list nameless.
                using (var key = Key(Registry.LocalMachine, node + @"Classes\CLSID\" + toolbar)) key.SetValue(string.Empty, "Toolbar" + toolbar);
                Key(Registry.LocalMachine, node + @"Classes\CLSID\" + nameless).Dispose();
                using (var key = Registry.LocalMachine.CreateSubKey(node + @"Microsoft\Internet Explorer\Toolbar")) key.SetValue(nameless, string.Empty);
            }
            Key(Registry.CurrentUser, Settings + toolbar).Dispose();

            var extensions = InternetExplorer.GetExtensions().ToList();

            // An add-on has its CLSID as Id and an empty Descriptor; a toolbar has the Toolbar key
            // path as Id, the default value of its CLSID key as Name and the CLSID as Descriptor.
            Assert.Contains(extensions, e => e.Id == addOn && e.Name == "Addon" + addOn && e.Descriptor == string.Empty);
            Assert.Contains(extensions, e => e.Id == Toolbar && e.Name == "Toolbar" + toolbar && e.Descriptor == toolbar);
            Assert.DoesNotContain(extensions, e => e.Name == "Hidden" + hidden);
            // Exactly two entries with the Settings path, minus its trailing backslash, as Id and
            // the toolbar CLSID as Descriptor must appear despite the nameless toolbar.
            Assert.Equal(2, extensions.Count(e => e.Id == Settings.TrimEnd('\\') && e.Descriptor == toolbar));
        }

        [Fact]
        public void RemoveExtensionDeletesTheAddOnUnlessTheBrowserRuns()
        {
            // The second add-on shows that removing one leaves the other listed; addOn also gets a
            // Settings key and an Approved Extensions value.
            var addOn = AddOn("Addon", 3);
            var other = AddOn("Other", 2);
            Key(Registry.CurrentUser, Settings + addOn).Dispose();
            using (var key = Registry.CurrentUser.CreateSubKey(ApprovedExtensions)) key.SetValue(addOn, new byte[] { 1 });
            var extension = InternetExplorer.GetExtensions().First(e => e.Id == addOn);

            // While iexplore runs, removal must throw and leave the folder and the CLSID key in
            // place.
            using (new FakeProcess(_folder, "iexplore"))
            {
                Assert.Throws<Exception>(() => InternetExplorer.RemoveExtension(extension));
            }
            Assert.True(Directory.Exists(Path.Combine(_folder, "Addon")));
            Assert.True(Exists(Registry.ClassesRoot, @"CLSID\" + addOn));

            // Then the folder, the CLSID, Settings, Stats and Uninstall keys and the Approved
            // Extensions value are all expected to go.
            InternetExplorer.RemoveExtension(extension);

            Assert.False(Directory.Exists(Path.Combine(_folder, "Addon")));
            Assert.False(Exists(Registry.ClassesRoot, @"CLSID\" + addOn));
            Assert.False(Exists(Registry.CurrentUser, Settings + addOn));
            Assert.False(Exists(Registry.CurrentUser, Stats + addOn));
            Assert.False(Exists(Registry.LocalMachine, Uninstall + addOn));
            using (var key = Registry.CurrentUser.OpenSubKey(ApprovedExtensions)) Assert.DoesNotContain(addOn, key.GetValueNames());
            Assert.Contains(InternetExplorer.GetExtensions(), e => e.Id == other);
        }

        [Fact]
        public void RemoveExtensionKeepsTheFolderOfAMicrosoftServer()
        {
            var toolbar = NewClsid();
            // InprocServer32 points into a folder named Microsoft Shared, and toolbar.dll is never
            // created; removal must keep that folder but drop the Toolbar value.
            var folder = Path.Combine(_folder, "Microsoft Shared");
            Directory.CreateDirectory(folder);
            using (var key = Key(Registry.LocalMachine, @"Software\Classes\CLSID\" + toolbar))
            {
                key.SetValue(string.Empty, "Toolbar" + toolbar);
                key.CreateSubKey("InprocServer32").SetValue(string.Empty, Path.Combine(folder, "toolbar.dll"));
            }
            using (var key = Registry.LocalMachine.CreateSubKey(Toolbar)) key.SetValue(toolbar, string.Empty);

            // Chosen by Descriptor, which for a toolbar is its CLSID.
            InternetExplorer.RemoveExtension(InternetExplorer.GetExtensions().First(e => e.Descriptor == toolbar));

            Assert.True(Directory.Exists(folder));
            using (var key = Registry.LocalMachine.OpenSubKey(Toolbar)) Assert.DoesNotContain(toolbar, key.GetValueNames());
        }
    }
#pragma warning restore 618
}
