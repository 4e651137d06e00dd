// Stand-in for the host's browser module (not in the repository; no renderer is rebuilt here):
// the module's settings, the browser interfaces and the event interfaces that the bridge uses.
using System;
using System.Windows.Interop;
using System.Windows.Media;

namespace Autodesk.Inventor.WebBrowser
{
    public enum EWebBrowserImplementationType
    {
        EWBI_InvWebBrowserUserControl,
        wrtWinForms,
        wrtWpf,
    }

    public enum WindowOpenDisposition
    {
        Unknown,
        CurrentTab,
        SingletonTab,
        NewForegroundTab,
        NewBackgroundTab,
        NewPopup,
        NewWindow,
        SaveToDisk,
        SwitchToTab,
        BackForward,
    }

    /// <summary>The module's way to the host's error log.</summary>
    public interface IWebBrowserBridgeProxy
    {
        void WriteCERLog(string message);
    }

    /// <summary>Whether the browser module is up, and its settings.</summary>
    public static class ModuleInterface
    {
        private static string s_commandLineArguments = string.Empty;

        public static bool IsInitialized { get; private set; }
        public static string CachePath { get; private set; }
        public static string Locale { get; private set; }
        public static int RemoteDebuggingPort { get; private set; }
        internal static IWebBrowserBridgeProxy Proxy { get; private set; }

        public static void Initialize(string cachePath, string locale, string commandLineArguments, int remoteDebuggingPort)
        {
            CachePath = cachePath;
            Locale = locale;
            s_commandLineArguments = commandLineArguments;
            RemoteDebuggingPort = remoteDebuggingPort;
            IsInitialized = true;
        }

        public static void Uninitialize()
        {
            IsInitialized = false;
        }

        public static string GetWebBrowserCommandLineArguments()
        {
            return s_commandLineArguments;
        }

        public static void SetWebBrowserCommandLineArguments(string commandLineArguments)
        {
            s_commandLineArguments = commandLineArguments;
        }

        public static void SetWebBrowserBridgeProxy(IWebBrowserBridgeProxy proxy)
        {
            Proxy = proxy;
        }
    }

    /// <summary>The browser that raises an event.</summary>
    public interface IWebBrowser
    {
    }

    /// <summary>Answers a credential request.</summary>
    public interface IAuthCallback
    {
        void Continue(string username, string password);
        void Cancel();
    }

    /// <summary>Base of every handler that a browser can be given.</summary>
    public interface IWebBrowserEvents
    {
    }

    public interface IWebBrowserJavaScriptCallEvents
    {
        void OnCommandCall(string name, string jsonParameters);
        object OnQueryCall(string name, string jsonParameters);
        void OnNotifyCallback(string callbackName, string callbackId);
    }

    public interface IWebBrowserTextEvents
    {
        void OnBrowserTitleChanged(string newTitle);
        void OnBrowserAddressChanged(string newAddress);
        void OnWindowStatusChanged(string newStatus);
    }

    public interface IWebBrowserFrameEvents
    {
        void OnFrameLoadStart(IWebBrowser browser, bool bIsMainFrame);
        void OnFrameLoadEnd(IWebBrowser browser, bool bIsMainFrame, int httpStatusCode);
    }

    public interface IWebBrowserLoadingEvents
    {
        void OnLoadingStateChanged(IWebBrowser browser, bool canGoBack, bool canGoForward, bool isLoading);
        void OnLoadError(IWebBrowser browser, string errorCode, string errorText, string failedUrl);
    }

    public interface IWebBrowserRequestEvents
    {
        bool GetAuthCredentials(IWebBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        bool OnBeforePopup(string targetUrl, string targetFrameName, bool userGesture, WindowOpenDisposition targetDisposition);
    }

    public interface IWebBrowserJavaScriptConsoleMessageEvents
    {
        void OnJavaScriptConsoleMessage(string message, string source, int line);
    }

    public interface IManagedWebBrowser : IDisposable
    {
        /// <summary>Raised when the control is taken down.</summary>
        event EventHandler Unloaded;

        bool EnableContextMenu { get; set; }
        HwndSource HwndSource { get; set; }
        double Width { get; set; }
        double Height { get; set; }
        bool Veiled { get; set; }

        void Initialize();
        void Cleanup();
        void RegisterAllEventHandlers(IWebBrowserEvents handler);
        void RegisterConsoleHandler(IWebBrowserJavaScriptConsoleMessageEvents handler);
        bool ExecuteJavaScriptAsync(string javaScriptFunction, string arg);
        void PushString(string id, string value);
        void Load(string url);
        void ShowDevTools();
        void GoBack();
        void GoForward();
        void Reload(bool ignoreCache);
        void StopLoad();
        void SetSolidVeil(Color color);
        void SetGradientVeil(Color top, Color bottom);
        void SetImageVeil(string imagePath);
    }

    public interface IManagedWebBrowserFactory
    {
        IManagedWebBrowser CreateManagedWebBrowser();
    }
}
