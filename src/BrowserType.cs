/*
 * Identifies which of the three supported browsers an extension belongs to.
 */
namespace BrowsersExtensions
{
    public enum BrowserType
    {
        InternetExplorer,
        MSEdge,
        Brave
    }
}
