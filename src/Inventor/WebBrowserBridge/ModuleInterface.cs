using Autodesk.Inventor.IPC;

namespace Autodesk.Inventor.WebBrowserBridge
{
    public static class ModuleInterface
    {
        public static bool Initialize()
        {
            // The factory registers itself in its constructor, so the unused local is needed only
            // to trigger that registration.
            var f = new InvWebBrowserNativeBridge.Factory();
            return true;
        }
    }
}
