namespace BrowsersExtensions
{
    /// <summary>
    /// An extension (add-on) of a browser.
    /// </summary>
    public class BrowserExtension
    {
        public BrowserExtension(string id, string name, BrowserType browser, string descriptor)
            : this(id, name, browser, descriptor, null)
        {
        }

        public BrowserExtension(string id, string name, BrowserType browser, string descriptor, string path)
        {
            Id = id;
            Name = name;
            Browser = browser;
            Descriptor = descriptor;
            Path = path;
        }

        public string Id { get; }

        public string Name { get; }

        public BrowserType Browser { get; }

        public string Descriptor { get; }

        /// <summary>
        /// The version folder of a Chromium extension.
        /// </summary>
        public string Path { get; }

        public string CPUType { get; set; }
    }
}
