using System.Collections.Generic;
using Autodesk.Inventor.WebBrowser;

namespace Autodesk.Inventor.WebBrowserBridge
{
    /// <summary>
    /// Maps the webview keys with the appropriate webview creators
    /// </summary>
    class WebBrowserManagers
    {
        /// <summary>
        /// Keys are matched exactly and are case-sensitive. A key with no entry gives null from
        /// Create, which the caller has to handle.
        /// </summary>
        private static Dictionary<string, IManagedWebBrowserFactory> _managers = new Dictionary<string, IManagedWebBrowserFactory>
        {
            {"HomeWpf", new Autodesk.Inventor.AppHome.AppHomeManagedWebBrowserFactory(EWebBrowserImplementationType.wrtWpf)},
            {"HomeWinForms", new Autodesk.Inventor.AppHome.AppHomeManagedWebBrowserFactory(EWebBrowserImplementationType.wrtWinForms)},
            {"TeamWeb", new TeamWebManagedWebBrowserFactory()} // This is an IV-specific factory for team web that is different from the AppHomeManagedWebBrowserFactory
        };

        public static IManagedWebBrowser Create(string key)
        {
            if(!_managers.ContainsKey(key))
            {
                return null;
            }

            return _managers[key].CreateManagedWebBrowser();
        }
    }
}
