using Autodesk.Inventor.IPC;

namespace Autodesk.Inventor.WebBrowserBridge
{
    public static class ModuleInterface
    {
        public static bool Initialize()
        {
            // The factory registers itself in its constructor.
            new InvWebBrowserNativeBridge.Factory();
            return true;
        }
    }
}
