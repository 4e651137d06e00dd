// Stand-in for the host's browser control (not in the repository; no renderer is rebuilt here):
// it keeps its state and raises the events a browser raises, and offers page-side calls that do
// what a page or the network would do.
using System;
using System.Collections.Generic;
using System.Windows.Interop;
using System.Windows.Media;

namespace Autodesk.Inventor.WebBrowser
{
    public class InvWebBrowserUserControl : IManagedWebBrowser, IWebBrowser
    {
        private readonly List<string> m_history = new List<string>();
        private int m_current = -1;
        private IWebBrowserJavaScriptCallEvents m_jsCallHandler;
        private IWebBrowserTextEvents m_textHandler;
        private IWebBrowserFrameEvents m_frameHandler;
        private IWebBrowserLoadingEvents m_loadingHandler;
        private IWebBrowserRequestEvents m_requestHandler;
        private IWebBrowserJavaScriptConsoleMessageEvents m_consoleHandler;

        public event EventHandler Unloaded;

        public EWebBrowserImplementationType WebBrowserImplementation { get; set; }
        public bool IsNewWindowUsingOSDefaultBrowser { get; set; }
        public bool IsInitialized { get; private set; }
        public string JavaScriptObjectName { get; private set; }
        public Dictionary<string, object> HostObjects { get; } = new Dictionary<string, object>();
        public Dictionary<string, string> PushedStrings { get; } = new Dictionary<string, string>();
        public bool DevToolsShown { get; private set; }
        public bool EnableContextMenu { get; set; }
        public HwndSource HwndSource { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Veiled { get; set; }
        /// <summary>A colour, a pair of colours, or an image path: kept as object, since a Color field
        /// would stop the class from loading where WPF is missing.</summary>
        public object Veil { get; private set; }

        private bool CanGoBack => m_current > 0;
        private bool CanGoForward => m_current < m_history.Count - 1;

        public void Initialize()
        {
            IsInitialized = true;
        }

        public void InitializeLegacySingleSite(string javaScriptObjectName, object hostObject, bool enableContextMenu)
        {
            Initialize();
            JavaScriptObjectName = javaScriptObjectName;
            RegisterDynamicHostObject(javaScriptObjectName, hostObject);
            EnableContextMenu = enableContextMenu;
        }

        public void RegisterDynamicHostObject(string name, object hostObject)
        {
            HostObjects[name] = hostObject;
        }

        public void RegisterAllEventHandlers(IWebBrowserEvents handler)
        {
            m_jsCallHandler = handler as IWebBrowserJavaScriptCallEvents;
            m_textHandler = handler as IWebBrowserTextEvents;
            m_frameHandler = handler as IWebBrowserFrameEvents;
            m_loadingHandler = handler as IWebBrowserLoadingEvents;
            RegisterRequestEventsHandler(handler as IWebBrowserRequestEvents);
        }

        public void RegisterRequestEventsHandler(IWebBrowserRequestEvents handler)
        {
            m_requestHandler = handler;
        }

        public void RegisterConsoleHandler(IWebBrowserJavaScriptConsoleMessageEvents handler)
        {
            m_consoleHandler = handler;
        }

        public void Load(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                string errorText = $"Cannot load \"{url}\": the address is not absolute";
                m_loadingHandler?.OnLoadError(this, "ERR_INVALID_URL", errorText, url);
                ModuleInterface.Proxy?.WriteCERLog(errorText);
                return;
            }
            m_history.RemoveRange(m_current + 1, m_history.Count - m_current - 1);
            m_history.Add(url);
            Navigate(m_history.Count - 1);
        }

        public void GoBack()
        {
            if (CanGoBack) Navigate(m_current - 1);
        }

        public void GoForward()
        {
            if (CanGoForward) Navigate(m_current + 1);
        }

        private void Navigate(int index)
        {
            m_current = index;
            string url = m_history[index];
            m_frameHandler?.OnFrameLoadStart(this, true);
            m_textHandler?.OnBrowserAddressChanged(url);
            m_textHandler?.OnBrowserTitleChanged(url);
            m_loadingHandler?.OnLoadingStateChanged(this, CanGoBack, CanGoForward, false);
            m_frameHandler?.OnFrameLoadEnd(this, true, 200);
        }

        public void Reload(bool ignoreCache)
        {
            if (m_current < 0) return;
            m_frameHandler?.OnFrameLoadStart(this, true);
            m_frameHandler?.OnFrameLoadEnd(this, true, 200);
        }

        public void StopLoad()
        {
            m_loadingHandler?.OnLoadingStateChanged(this, CanGoBack, CanGoForward, false);
        }

        /// <summary>Answers whether a page is loaded to run the script in.</summary>
        public bool ExecuteJavaScriptAsync(string javaScriptFunction, string arg)
        {
            return m_current >= 0;
        }

        public void PushString(string id, string value)
        {
            PushedStrings[id] = value;
        }

        public void ShowDevTools()
        {
            DevToolsShown = true;
        }

        public void SetSolidVeil(Color color)
        {
            Veil = color;
        }

        public void SetGradientVeil(Color top, Color bottom)
        {
            Veil = new[] { top, bottom };
        }

        public void SetImageVeil(string imagePath)
        {
            Veil = imagePath;
        }

        public void Cleanup()
        {
            Unloaded?.Invoke(this, EventArgs.Empty);
            RegisterAllEventHandlers(null);
            m_consoleHandler = null;
            IsInitialized = false;
        }

        public void Dispose()
        {
            Cleanup();
        }

        // Page side: what a page or the network would do.

        public void CallCommand(string name, string jsonParameters)
        {
            m_jsCallHandler?.OnCommandCall(name, jsonParameters);
        }

        public object CallQuery(string name, string jsonParameters)
        {
            return m_jsCallHandler?.OnQueryCall(name, jsonParameters);
        }

        public void WriteConsoleMessage(string message, string source, int line)
        {
            m_consoleHandler?.OnJavaScriptConsoleMessage(message, source, line);
        }

        public void LoadSubframe()
        {
            m_frameHandler?.OnFrameLoadStart(this, false);
            m_frameHandler?.OnFrameLoadEnd(this, false, 200);
        }

        public bool RequestAuthCredentials(string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return m_requestHandler != null && m_requestHandler.GetAuthCredentials(this, originUrl, isProxy, host, port, realm, scheme, callback);
        }

        /// <summary>A link asks for a new window; it reaches OnBeforePopup only when the flag is set.</summary>
        public bool RequestNewWindow(string targetUrl, WindowOpenDisposition disposition)
        {
            return IsNewWindowUsingOSDefaultBrowser && m_requestHandler != null
                && m_requestHandler.OnBeforePopup(targetUrl, string.Empty, true, disposition);
        }
    }

    /// <summary>Page side: the network's callback for a credential request; records the answer.</summary>
    public class AuthCallback : IAuthCallback
    {
        public string Answer { get; private set; }

        public void Continue(string username, string password)
        {
            Answer = $"Continue {username} {password}";
        }

        public void Cancel()
        {
            Answer = "Cancel";
        }
    }
}
