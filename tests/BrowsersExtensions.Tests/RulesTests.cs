/*
 * Checks Helper.PrepareExePath on sample commands and how FileCleanerCom reads root key names and
 * finds the user hives that hold a path. Registry keys get GUID-based names and are deleted in
 * finally blocks, so a failed assertion leaves nothing behind.
 */
using System;
using BrowsersExtensions.Com;
using Microsoft.Win32;
using Xunit;

namespace BrowsersExtensions.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Quoted: the text between the first two quotes. Unquoted: cut after ".exe" found ignoring
        /// case, so ".EXE" at index 15 gives Substring(0, 19). Without ".exe": only trimmed.
        /// </summary>
        [Theory]
        [InlineData("\"C:\\Program Files\\Addon\\uninst.exe\" /S", "C:\\Program Files\\Addon\\uninst.exe")]
        [InlineData("C:\\Addon\\Uninst.EXE /S", "C:\\Addon\\Uninst.EXE")]
        [InlineData("  C:\\Addon\\remove ", "C:\\Addon\\remove")]
        public void PrepareExePathTakesTheExecutableOfACommand(string command, string exePath)
        {
            Assert.Equal(exePath, Helper.PrepareExePath(command));
        }

        [Fact]
        public void FileCleanerComTakesBothFormsOfRootKeyName()
        {
            var subKey = @"Software\BrowsersExtensionsTests-" + Guid.NewGuid();
            using (var key = Registry.CurrentUser.CreateSubKey(subKey + @"\Key")) key.SetValue("Value", "1");
            try
            {
                // "HKEY_CURRENT_USER" loses "HKEY_" and "_" to become "CURRENTUSER", which
                // Enum.Parse ignoring case maps to RegistryHive.CurrentUser.
                FileCleanerCom.Instance.DeleteRegistryValue("HKEY_CURRENT_USER", subKey + @"\Key", "Value", false);
                using (var key = Registry.CurrentUser.OpenSubKey(subKey + @"\Key")) Assert.Empty(key.GetValueNames());

                FileCleanerCom.Instance.DeleteRegistrySubKeyTree("CurrentUser", subKey, false);
                Assert.Null(Registry.CurrentUser.OpenSubKey(subKey));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
            }
        }

        [Fact]
        public void GetUsersRegistryKeysByPathListsOnlyTheHivesThatHoldThePath()
        {
            var path = @"Software\BrowsersExtensionsTests-" + Guid.NewGuid();
            var holder = "s-1-5-21-" + Guid.NewGuid();
            var other = "s-1-5-21-" + Guid.NewGuid();
            // Only holder holds the path, so the result must be the single key holder\path, with
            // no '\n'.
            Registry.Users.CreateSubKey(holder + @"\" + path).Dispose();
            Registry.Users.CreateSubKey(other + @"\Software").Dispose();
            try
            {
                Assert.Equal(holder + @"\" + path, FileCleanerCom.Instance.GetUsersRegistryKeysByPath(path));
            }
            finally
            {
                Registry.Users.DeleteSubKeyTree(holder);
                Registry.Users.DeleteSubKeyTree(other);
            }
        }
    }
}
