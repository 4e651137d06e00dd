using Autodesk.Inventor.WebBrowser;
using System;
using System.Diagnostics;

namespace Autodesk.Inventor.WebBrowserBridge
{
    /// <summary>
    /// Creates the managed web browsers used for team web content, customized for IV.
    /// New-window requests are opened in the OS default browser.
    /// </summary>
    public class TeamWebManagedWebBrowserFactory : IManagedWebBrowserFactory
    {
        public IManagedWebBrowser CreateManagedWebBrowser()
        {
            return new WebBrowser();
        }

        private class WebBrowser : ManagedWebBrowser, IWebBrowserRequestEvents, IWebBrowserEvents
        {
            // MWB's request and events forwarding implementation are being redefined
            private IWebBrowserRequestEvents m_requestHandler;
            public WebBrowser()
            {
                // Setting this flag sends new-window requests to OnBeforePopup, where they are
                // handed to the OS browser.
                Browser = new InvWebBrowserUserControl()
                {
                    IsNewWindowUsingOSDefaultBrowser = true // Forwards new-window to OnBeforePopup which then can open OS-default browser
                };
            }

            public override void RegisterRequestEventsHandler(IWebBrowserRequestEvents handler)
            {
                m_requestHandler = handler;
                // This wrapper registers itself with the control instead of the caller's handler,
                // so it can filter the events before passing them on.
                Browser?.RegisterRequestEventsHandler(this);
            }

            public bool GetAuthCredentials(IWebBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
            {
                // Without a registered handler, authentication requests are declined rather than
                // answered.
                return m_requestHandler != null && m_requestHandler.GetAuthCredentials(browser, originUrl, isProxy, host, port, realm, scheme, callback);
            }

            public bool OnBeforePopup(string targetUrl, string targetFrameName, bool userGesture, WindowOpenDisposition targetDisposition)
            {
                // Invalid URL or unknown destination - let the WebView2 deal with it
                if (string.IsNullOrWhiteSpace(targetUrl))
                {
                    return false;
                }

                switch (targetDisposition)
                {
                    // teamWeb content attempts to interact with a link which has target="_blank" in its OPEN NEW TAB, OPEN NEW WINDOW, or OPEN IN A PRIVATE WINDOW.
                    // In new-Vault-generated URLs such behavior is not expected - our open-in-OS-browser codepath is the only one which matters.
                    case WindowOpenDisposition.SingletonTab:
                    case WindowOpenDisposition.NewForegroundTab:
                    case WindowOpenDisposition.NewBackgroundTab:
                    case WindowOpenDisposition.NewWindow:
                    case WindowOpenDisposition.NewPopup:
                        // Open web links with the OS's default browser
                        if (Uri.TryCreate(targetUrl, UriKind.Absolute, out Uri uri) &&
                            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                        }
                        // Returning true stops the embedded view from opening its own window even
                        // when the link was not launched.
                        return true;  // Request completed, stop processing it either way

                    // teamWeb tries to open a link which should be DOWNLOADED. Let the WebView2 to deal with it
                    case WindowOpenDisposition.SaveToDisk:

                    // Everything else is not expected for teamWeb with Vault - ignore the request.
                    case WindowOpenDisposition.Unknown:
                    case WindowOpenDisposition.CurrentTab:
                    case WindowOpenDisposition.SwitchToTab:
                    case WindowOpenDisposition.BackForward:
                    default:
                        break;
                }

                // False hands downloads and every other disposition back to the embedded view's
                // default handling.
                return false;
            }
        }
    }
}
