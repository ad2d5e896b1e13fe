namespace BrowsersExtensions.Browsers
{
    /// <summary>
    /// Describes a Chromium based browser: its process and its profiles on disk.
    /// </summary>
    public class ChromiumBrowserInfo
    {
        public BrowserType Browser { get; set; }

        public string BrowserName { get; set; }

        public string ProcessName { get; set; }

        public string JsonSettings { get; set; }

        public string ProfileRecognitionFile { get; set; }

        public string UserData { get; set; }
    }
}
