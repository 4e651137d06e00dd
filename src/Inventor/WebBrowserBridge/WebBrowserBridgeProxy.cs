using Autodesk.Inventor.WebBrowser;
namespace Autodesk.Inventor.WebBrowserBridge
{
    /// <summary>
    /// C# counterpart to the C++ BrowserCore's (Inventor::WebBrowser::IWebBrowserBridgeProxy) IWebBrowserBridgeProxy interface. Both are implementing a way for the BrowserCore errors to land to logs
    /// </summary>
    class WebBrowserBridgeProxy : IWebBrowserBridgeProxy
    {
        public void WriteCERLog(string message)
        {
            // Term must already be set by the factory. This runs only after the bridge constructor
            // has installed this proxy, and that constructor runs from the factory.
            InvWebBrowserNativeBridge.Term.WriteCERLog(message);
        }
    }
}
