/*
 * Tests the Brave, MicrosoftEdge and InternetExplorer entries against a fake profile tree and fake
 * processes. Each test instance makes a unique temp folder holding "User Data", points the static
 * Brave.BraveBrowser.UserData at it and restores the earlier value in Dispose, so no real profile
 * is touched. Profile and Extension lay files out the way a Chromium profile holds them, and
 * FakeProcess supplies a process under a browser's process name.
 */
using System;
using System.IO;
using System.Linq;
using BrowsersExtensions.Browsers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrowsersExtensions.Tests
{
    public class ChromiumTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "BrowsersExtensionsTests-" + Guid.NewGuid());
        private readonly string _userData;
        /// <summary>
        /// The field initializer runs before the constructor body replaces the static value, so
        /// this keeps the setting that Dispose puts back.
        /// </summary>
        private readonly string _oldUserData = Brave.BraveBrowser.UserData;

        public ChromiumTests()
        {
            _userData = Path.Combine(_folder, "User Data");
            Directory.CreateDirectory(_userData);
            Brave.BraveBrowser.UserData = _userData;
        }

        public void Dispose()
        {
            // Restored before the delete, so the shared setting no longer points at a folder that
            // is gone.
            Brave.BraveBrowser.UserData = _oldUserData;
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Only a recognized profile gets "Google Profile.ico"; the tests expect profiles without
        /// it to be skipped.
        /// </summary>
        private string Profile(string name, bool recognized = true)
        {
            var profile = Path.Combine(_userData, name);
            Directory.CreateDirectory(profile);
            if (recognized) File.WriteAllText(Path.Combine(profile, "Google Profile.ico"), string.Empty);
            return profile;
        }

        /// <summary>
        /// Builds Extensions\id\version\manifest.json and returns the version folder, the value
        /// BrowserExtension.Path is expected to hold.
        /// </summary>
        private static string Extension(string profile, string id, string version, string manifest)
        {
            var folder = Path.Combine(profile, "Extensions", id, version);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "manifest.json"), manifest);
            return folder;
        }

        [Fact]
        public void ProcessStatusSeesTheBrowserProcess()
        {
            // Disposing kills the process and waits for it to exit, so after the block the browser
            // must be seen as stopped.
            using (var brave = new FakeProcess(_folder, "brave"))
            {
                Assert.True(Brave.IsProcessExist());
                Assert.Equal($"Brave is running (processes: {brave.Process.Id}).", Brave.GetProcessInfo());
            }

            Assert.False(Brave.IsProcessExist());
            Assert.Equal("Brave is not running.", Brave.GetProcessInfo());
        }

        [Fact]
        public void KillProcessEndsAllProcessesOfTheBrowser()
        {
            // Two msedge processes check that KillProcess ends each of them; every wait is capped
            // at 10000 ms so a failed kill fails the test instead of hanging it.
            using (var first = new FakeProcess(_folder, "msedge"))
            using (var second = new FakeProcess(_folder, "msedge"))
            using (var explorer = new FakeProcess(_folder, "iexplore"))
            {
                MicrosoftEdge.KillProcess();
                Assert.True(first.Process.WaitForExit(10000) && second.Process.WaitForExit(10000));
                Assert.False(MicrosoftEdge.IsProcessExist());

                InternetExplorer.KillProcess();
                Assert.True(explorer.Process.WaitForExit(10000));
                Assert.False(InternetExplorer.IsProcessExist());
            }
        }

        [Fact]
        public void GetExtensionsReadsTheNewestVersionOfEachExtensionInRecognizedProfiles()
        {
            var profile = Profile("Default");
            Extension(profile, "aaa", "1.0_0", @"{""name"":""Old"",""version"":""1.0""}");
            // aaa has versions 1.0_0 and 1.2_0 and only 1.2_0 is expected to be read; its
            // messages.json spells the key APPNAME, so the expected name Blocker means the lookup
            // ignores case.
            var newest = Extension(profile, "aaa", "1.2_0", @"{""name"":""__MSG_appName__"",""description"":""__MSG_appDesc__"",""version"":""1.2"",""default_locale"":""de""}");
            Directory.CreateDirectory(Path.Combine(newest, "_locales", "de"));
            File.WriteAllText(Path.Combine(newest, "_locales", "de", "messages.json"), @"{""APPNAME"":{""message"":""Blocker""},""appDesc"":{""message"":""Blocks ads""}}");
            // bbb has no default_locale and its messages are only under _locales\en, so Helper is
            // expected from there; Plain is kept as written.
            var other = Extension(profile, "bbb", "2.0_0", @"{""name"":""__MSG_title__"",""description"":""Plain"",""version"":""2.0""}");
            Directory.CreateDirectory(Path.Combine(other, "_locales", "en"));
            File.WriteAllText(Path.Combine(other, "_locales", "en", "messages.json"), @"{""title"":{""message"":""Helper""}}");
            // No Google Profile.ico here, so ccc must not be listed.
            Extension(Profile("System Profile", false), "ccc", "1.0_0", @"{""name"":""Hidden"",""version"":""1.0""}");

            var extensions = Brave.GetExtensions().OrderBy(e => e.Id).ToList();

            Assert.Equal(new[] { "aaa", "bbb" }, extensions.Select(e => e.Id));
            Assert.Equal(new[] { "Blocker", "Helper" }, extensions.Select(e => e.Name));
            // The descriptor is the description followed by the version in parentheses: "Blocks
            // ads" and 1.2 give "Blocks ads(1.2)".
            Assert.Equal(new[] { "Blocks ads(1.2)", "Plain(2.0)" }, extensions.Select(e => e.Descriptor));
            Assert.Equal(newest, extensions[0].Path);
        }

        [Fact]
        public void RemoveExtensionDeletesItFromEveryProfileUnlessTheBrowserRuns()
        {
            var preferences = @"{""extensions"":{""settings"":{""aaa"":{""state"":1},""bbb"":{""state"":1}}}}";
            var profiles = new[] { Profile("Default"), Profile("Profile 1") };
            foreach (var profile in profiles)
            {
                Extension(profile, "aaa", "1.0_0", @"{""name"":""Blocker"",""version"":""1.0""}");
                Extension(profile, "bbb", "1.0_0", @"{""name"":""Helper"",""version"":""1.0""}");
                File.WriteAllText(Path.Combine(profile, "Preferences"), preferences);
                File.WriteAllText(Path.Combine(profile, "Secure Preferences"), preferences);
            }
            // Taken from one profile only, yet removal is expected to reach both.
            var blocker = Brave.GetExtensions().First(e => e.Id == "aaa");

            // While brave runs, the call must throw this message and change nothing: four
            // extensions (two per profile) and unchanged Secure Preferences.
            using (new FakeProcess(_folder, "brave"))
            {
                var error = Assert.Throws<Exception>(() => Brave.RemoveExtension(blocker));
                Assert.Equal("Brave is running. Please close the browser.", error.Message);
            }
            Assert.Equal(4, Brave.GetExtensions().Count());
            Assert.Equal(preferences, File.ReadAllText(Path.Combine(profiles[1], "Secure Preferences")));

            Brave.RemoveExtension(blocker);

            // Afterwards each profile lists only bbb, and extensions.settings in both preference
            // files of both profiles keeps only bbb.
            Assert.Equal(new[] { "bbb", "bbb" }, Brave.GetExtensions().Select(e => e.Id));
            foreach (var file in profiles.SelectMany(p => new[] { Path.Combine(p, "Preferences"), Path.Combine(p, "Secure Preferences") }))
            {
                var settings = (JObject)JObject.Parse(File.ReadAllText(file))["extensions"]["settings"];
                Assert.Equal(new[] { "bbb" }, settings.Properties().Select(p => p.Name));
            }
        }
    }
}
