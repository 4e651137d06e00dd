/*
 * Keeps a process-wide registry of embedded web browsers, each under a string key, and relays each
 * browser's events to InvWebBrowserNativeBridge.Term tagged with that key. Callers create a
 * browser by key (CreateBrowser or CreatePopup), then address it by the same key to set its parent
 * window, toggle features or dispose it. Registration attaches a per-key event handler and an
 * Unloaded hook that drops the entry. Unregistering only removes the map entry, while
 * DisposeBrowser and Clear also release the browser.
 */
using Autodesk.Inventor.WebBrowser;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Inventor.WebBrowserBridge
{
    public class WebBrowsers
    {
        /// <summary>
        /// Shared by all static members; Register keeps each key and each browser in at most one
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, IManagedWebBrowser> m_browsers = new();

        /// <summary>
        /// Wires the handler before the browser is stored, so its events are relayed under this
        /// key. On Unloaded the entry is removed but the browser is not disposed.
        /// </summary>
        private static bool DoRegistration(string key, IManagedWebBrowser browser)
        {
            browser.RegisterAllEventHandlers(new BrowserEventsHandler(key));
            browser.Unloaded += (sender, e) =>
            {
                WebBrowsers.Unregister(browser);
            };
            m_browsers[key] = browser;
            return true;
        }

        public static IEnumerable<string> Keys
        {
            get { return m_browsers.Keys; }
        }

        public static IManagedWebBrowser? Get(string key)
        {
            // On a miss TryGetValue leaves browser as null, so unknown keys return null.
            _ = m_browsers.TryGetValue(key, out var browser);
            return browser;
        }

        public static bool IsKeyRegistered(string key)
        {
            return m_browsers.ContainsKey(key);
        }

        public static bool IsBrowserRegistered(IManagedWebBrowser browser)
        {
            // ContainsValue scans every entry, so this costs time in proportion to the number of
            // registered browsers.
            return m_browsers.ContainsValue(browser);
        }

        public static bool Register(string key, IManagedWebBrowser browser)
        {
            // A duplicate key or an already registered browser is refused with false rather than
            // replacing the entry.
            if (browser == null) return false;
            if (IsKeyRegistered(key)) return false;
            if (IsBrowserRegistered(browser)) return false;
            return DoRegistration(key, browser);
        }

        /// <summary>
        /// Removes the entry only; the caller receives the browser and decides whether to dispose
        /// it.
        /// </summary>
        public static IManagedWebBrowser? Unregister(string key)
        {
            var browser = Get(key);
            if (browser != null) m_browsers.Remove(key);
            return browser;
        }

        public static void Clear()
        {
            // Keys is copied with ToList because Unregister removes entries while the loop runs,
            // which would break a live enumeration of the dictionary.
            foreach (var key in Keys.ToList()) Unregister(key)?.Cleanup();
            m_browsers.Clear();
        }

        public static IManagedWebBrowser? Unregister(IManagedWebBrowser browser)
        {
            if (browser == null) return null;
            // When nothing matches, FirstOrDefault yields a default pair whose Value is null, so
            // browser becomes null below and nothing is removed.
            var kv = m_browsers.FirstOrDefault(e => { return e.Value == browser; });
            browser = kv.Value;
            if (browser != null) m_browsers.Remove(kv.Key);
            return browser;
        }

        public static void CreateBrowser(string key)
        {
            // A null, empty or already used key does nothing, so repeated calls with one key
            // create only one browser.
            if (string.IsNullOrEmpty(key)) return;
            if (IsKeyRegistered(key)) return;
            // A browser from WebBrowserManagers is preferred; only when it returns null does the
            // code fall back to InvWebBrowserUserControl with the legacy single-site setup.
            IManagedWebBrowser? browser = WebBrowserManagers.Create(key);
            if (browser != null)
            {
                // If registration fails, the new browser is disposed at once so it is not left
                // unreferenced.
                if (!Register(key, browser)) { browser.Dispose(); return; }
                browser.Initialize();
                return;
            }
            var uc = new InvWebBrowserUserControl();
            if (!Register(key, uc)) { uc.Dispose(); return; }
            var javascriptObjectName = "Zalrimex_neutronJavaScriptObject";
            uc.InitializeLegacySingleSite(javascriptObjectName, null, false);
        }

        public static void EnableContextMenu(string key, bool bEnable)
        {
            var browser = Get(key);
            if (browser != null)
            {
                browser.EnableContextMenu = bEnable;
            }
        }

        public static void SetParentWindow(string key, ulong hParentWindow)
        {
            var browser = Get(key);
            if (browser == null) return;
            // A handle of 0 detaches the browser from any host window instead of creating one.
            if (hParentWindow == 0)
            {
                browser.HwndSource = null;
                return;
            }
            var hwndSourceParameters = new HwndSourceParameters("WebBrowser");
            // The ulong handle is cast to IntPtr, and the new HwndSource becomes a visible child
            // of that window.
            hwndSourceParameters.ParentWindow = (System.IntPtr)hParentWindow;
            // WS_VISIBLE | WS_CHILD | WS_CLIPSIBLINGS
            hwndSourceParameters.WindowStyle = 0x10000000 | 0x40000000 | 0x04000000;
            browser.HwndSource = new HwndSource(hwndSourceParameters);
        }

        public static void DisposeBrowser(string key)
        {
            // An unknown key makes Unregister return null, so nothing is disposed.
            Unregister(key)?.Dispose();
        }

        /// <summary>
        /// Forwards one browser's script calls, title, address, navigation and load events to the
        /// native bridge under its key, and asks the bridge for login credentials.
        /// </summary>
        class BrowserEventsHandler : IWebBrowserJavaScriptCallEvents, IWebBrowserEvents, IWebBrowserTextEvents, IWebBrowserFrameEvents, IWebBrowserLoadingEvents, IWebBrowserRequestEvents
        {
            private string m_key;
            /// <summary>
            /// The last forwarded values are cached so that repeated identical notifications are
            /// dropped.
            /// </summary>
            private string? m_title;
            private string? m_address;
            private bool m_canGoBack;
            private bool m_canGoForward;

            public BrowserEventsHandler(string key)
            {
                m_key = key;
            }

            public void OnCommandCall(string name, string jsonParameters)
            {
                InvWebBrowserNativeBridge.Term.Command(m_key, name, jsonParameters);
            }

            public object? OnQueryCall(string name, string jsonParameters)
            {
                return InvWebBrowserNativeBridge.Term.Query(m_key, name, jsonParameters);
            }

            public void OnNotifyCallback(string callbackName, string callbackId)
            {
            }

            public void OnBrowserTitleChanged(string newTitle)
            {
                // For example, two "Home" titles in a row forward only the first.
                if (newTitle == m_title) return;
                m_title = newTitle;
                InvWebBrowserNativeBridge.Term.TitleChanged(m_key, newTitle);
            }

            public void OnBrowserAddressChanged(string newAddress)
            {
                if (newAddress == m_address) return;
                m_address = newAddress;
                InvWebBrowserNativeBridge.Term.AddressChanged(m_key, newAddress);
            }

            public void OnLoadingStateChanged(IWebBrowser browser, bool canGoBack, bool canGoForward, bool isLoading)
            {
                // Both flags start false, so a first report of false/false is not forwarded. A
                // change in either flag sends both current values.
                if (canGoBack != m_canGoBack || canGoForward != m_canGoForward)
                {
                    m_canGoBack = canGoBack;
                    m_canGoForward = canGoForward;
                    InvWebBrowserNativeBridge.Term.NavigationStateChanged(m_key, canGoBack, canGoForward);
                }
            }

            public void OnFrameLoadStart(IWebBrowser browser, bool bIsMainFrame)
            {
                // Subframe loads are ignored; only the top-level page start and end reach the
                // bridge.
                if (!bIsMainFrame) return;
                InvWebBrowserNativeBridge.Term.FrameLoadStarted(m_key);
            }

            public void OnFrameLoadEnd(IWebBrowser browser, bool bIsMainFrame, int httpStatusCode)
            {
                if (!bIsMainFrame) return;
                InvWebBrowserNativeBridge.Term.FrameLoadEnded(m_key);
            }

            public void OnLoadError(IWebBrowser browser, string errorCode, string errorText, string failedUrl)
            {
            }

            public void OnWindowStatusChanged(string newStatus)
            {
            }

            public bool GetAuthCredentials(IWebBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
            {
                InvWebBrowserNativeBridge.AuthCredentials res = InvWebBrowserNativeBridge.Term.GetAuthCredentials(m_key, host, realm, port, isProxy);
                // The bridge decides, and the browser's callback is completed either way: Cancel
                // when Ok is false, otherwise Continue with the returned user and password.
                switch (res.Ok)
                {
                    case false: callback.Cancel(); break;
                    case true: callback.Continue(res.User, res.Password); break;
                }
                return res.Ok;
            }

            public bool OnBeforePopup(string targetUrl, string targetFrameName, bool userGesture, WindowOpenDisposition targetDisposition)
            {
                // Returns false for every target URL.
                return false;
            }
        }

        private static ulong nextKey = 1;

        /// <summary>
        /// Registers a new browser under a numeric key and shows it in its own top-level window.
        /// Returns the key, or an empty string on failure.
        /// </summary>
        public static string CreatePopup(EWebBrowserImplementationType which = EWebBrowserImplementationType.EWBI_InvWebBrowserUserControl)
        {
            // Pick the first available key
            ulong k = nextKey;
            // Tries up to 100 consecutive numbers starting at nextKey. For example, with "1" and
            // "2" taken and nextKey at 1, the key is "3". If all 100 are taken, it returns an
            // empty string.
            for (var i = 0; i < 100; i++)
            {
                var key = k.ToString();
                if (!IsKeyRegistered(key))
                {
                    var browser = new InvWebBrowserUserControl();
                    browser.WebBrowserImplementation = which;
                    if (!Register(key, browser))
                    {
                        browser.Dispose();
                        return string.Empty;
                    }
                    var win = new Window();
                    win.Title = $"WebBrowser for key=\"{key}\"";
                    win.Content = browser;
                    // The browser is initialized and the host object registered before the window
                    // is shown.
                    browser.Initialize();
                    browser.RegisterDynamicHostObject("hostObject", null);
                    win.Show();
                    return key;
                }
                k++;
            }
            return string.Empty;
        }

        public static void EnableJavaScriptConsole(string key)
        {
            var browser = Get(key);
            if (browser != null)
            {
                // Registering a handler replaces any earlier one, so calling this twice leaves one
                // handler. DisableJavaScriptConsole clears it by passing null.
                browser.RegisterConsoleHandler(new JavaScriptConsoleHandler(key));
            }
        }

        public static void DisableJavaScriptConsole(string key)
        {
            var browser = Get(key);
            if (browser != null)
            {
                browser.RegisterConsoleHandler(null);
            }
        }

        class JavaScriptConsoleHandler : IWebBrowserJavaScriptConsoleMessageEvents, IWebBrowserEvents
        {
            private string m_key;

            public JavaScriptConsoleHandler(string key)
            {
                m_key = key;
            }

            public void OnJavaScriptConsoleMessage(string message, string source, int line)
            {
                // Each console message goes to the bridge with its source and line, tagged with
                // the browser's key.
                InvWebBrowserNativeBridge.Term.JavaScriptConsoleMessage(m_key, message, source, line);
            }
        }
    }
}
