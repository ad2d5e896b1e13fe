/*
 * Holds the Firefox profile root under the current user's roaming application data folder.
 */
using System;

namespace BrowsersExtensions.Browsers
{
    public static class MozillaFirefox
    {
        public static readonly string AppDataFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox");
    }
}
