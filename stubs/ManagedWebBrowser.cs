// Stand-in for the host's managed browser and home page factory (not in the repository): a
// browser that forwards to its control, and the factory that makes one per implementation type.
using System;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Inventor.WebBrowser;

namespace Autodesk.Inventor.WebBrowser
{
    public class ManagedWebBrowser : IManagedWebBrowser
    {
        public InvWebBrowserUserControl Browser { get; set; }

        public event EventHandler Unloaded
        {
            add { Browser.Unloaded += value; }
            remove { Browser.Unloaded -= value; }
        }

        public bool EnableContextMenu { get => Browser.EnableContextMenu; set => Browser.EnableContextMenu = value; }
        public HwndSource HwndSource { get => Browser.HwndSource; set => Browser.HwndSource = value; }
        public double Width { get => Browser.Width; set => Browser.Width = value; }
        public double Height { get => Browser.Height; set => Browser.Height = value; }
        public bool Veiled { get => Browser.Veiled; set => Browser.Veiled = value; }

        /// <summary>
        /// Registers the handler with the control, then hands its request events to
        /// RegisterRequestEventsHandler, where a subclass may put itself in between.
        /// </summary>
        public void RegisterAllEventHandlers(IWebBrowserEvents handler)
        {
            Browser?.RegisterAllEventHandlers(handler);
            RegisterRequestEventsHandler(handler as IWebBrowserRequestEvents);
        }

        public virtual void RegisterRequestEventsHandler(IWebBrowserRequestEvents handler)
        {
            Browser?.RegisterRequestEventsHandler(handler);
        }

        public void Initialize() => Browser.Initialize();
        public void Cleanup() => Browser.Cleanup();
        public void Dispose() => Browser?.Dispose();
        public void RegisterConsoleHandler(IWebBrowserJavaScriptConsoleMessageEvents handler) => Browser.RegisterConsoleHandler(handler);
        public bool ExecuteJavaScriptAsync(string javaScriptFunction, string arg) => Browser.ExecuteJavaScriptAsync(javaScriptFunction, arg);
        public void PushString(string id, string value) => Browser.PushString(id, value);
        public void Load(string url) => Browser.Load(url);
        public void ShowDevTools() => Browser.ShowDevTools();
        public void GoBack() => Browser.GoBack();
        public void GoForward() => Browser.GoForward();
        public void Reload(bool ignoreCache) => Browser.Reload(ignoreCache);
        public void StopLoad() => Browser.StopLoad();
        public void SetSolidVeil(Color color) => Browser.SetSolidVeil(color);
        public void SetGradientVeil(Color top, Color bottom) => Browser.SetGradientVeil(top, bottom);
        public void SetImageVeil(string imagePath) => Browser.SetImageVeil(imagePath);
    }
}

namespace Autodesk.Inventor.AppHome
{
    /// <summary>Makes the home page's browsers, each on the given implementation type.</summary>
    public class AppHomeManagedWebBrowserFactory : IManagedWebBrowserFactory
    {
        private readonly EWebBrowserImplementationType m_implementationType;

        public AppHomeManagedWebBrowserFactory(EWebBrowserImplementationType implementationType)
        {
            m_implementationType = implementationType;
        }

        public IManagedWebBrowser CreateManagedWebBrowser()
        {
            return new ManagedWebBrowser
            {
                Browser = new InvWebBrowserUserControl { WebBrowserImplementation = m_implementationType }
            };
        }
    }
}
