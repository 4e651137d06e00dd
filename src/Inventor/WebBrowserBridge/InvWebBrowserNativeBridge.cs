/*
 * Connects the web-browser module to a peer process over a message channel, with handlers and
 * invokers working in opposite directions. Handlers marked MessageHandlerEx, plus
 * GetVaultStatusOfFiles bound by name, take arguments from the peer and act on browsers looked up
 * by string key in WebBrowsers, or call ModuleInterface and HomeBaseVaultCommands, writing any
 * result into the reply stream. Invokers go the other way: they send named messages with arguments
 * through _SendMessage and read any reply. Most Vault replies start with a success boolean,
 * followed only on success by count-prefixed string lists, so the peer must read fields in exactly
 * the order written. The nested Factory creates a single instance and stores it in Term.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Inventor.HomeBaseVaultCommandsNS;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.IPC.Utility;
using Autodesk.Inventor.WebBrowser;

using WPFColor = System.Windows.Media.Color;


namespace Autodesk.Inventor.WebBrowserBridge
{
    // Below is the equivalent of IWebBrowserIPCBridge, since we don't have NH here no COM interface is needed.
    internal class InvWebBrowserNativeBridge : CommTermEx
    {
        /// <summary>
        /// The single bridge instance, set by Factory.Create on its first call.
        /// WebBrowserBridgeProxy.WriteCERLog reads it, so logging through the proxy needs Create to
        /// have run first.
        /// </summary>
        internal static InvWebBrowserNativeBridge Term { get; set; } = null;

        public InvWebBrowserNativeBridge(IMessageChannel outputTransfer)
            : base(outputTransfer)
        {
            Register();
            // GetVaultStatusOfFiles has no MessageHandlerEx attribute and takes the raw reader and
            // writer, so it is bound here by message name and parses its own arguments.
            RegisterHandler("GetVaultStatusOfFiles", this.GetVaultStatusOfFiles);

            // !! Important !! Set the bridge which lets us do the C++ call into BROWSERCORE for the error logger to the compact error reporter
            Autodesk.Inventor.WebBrowser.ModuleInterface.SetWebBrowserBridgeProxy(new WebBrowserBridgeProxy());
        }

        #region Handlers

        [MessageHandlerEx]
        private void InitializeEnvironment(string cachePath, string locale, int remoteDebuggingPort, string commandLineArguments)
        {
            // The parameters arrive as cache path, locale, port, arguments, but Initialize takes
            // the arguments before the port, so the order is swapped here on purpose.
            Autodesk.Inventor.WebBrowser.ModuleInterface.Initialize(cachePath, locale, commandLineArguments, remoteDebuggingPort);
        }
        [MessageHandlerEx]
        private void ShutdownEnvironment()
        {
            Autodesk.Inventor.WebBrowser.ModuleInterface.Uninitialize();
            // Registered browsers are cleared only after the module is uninitialized.
            WebBrowsers.Clear();
        }
        [MessageHandlerEx]
        private void CreateBrowser(string key)
        {
            WebBrowsers.CreateBrowser(key);
        }
        [MessageHandlerEx]
        private void EnableContextMenu(string key, bool bEnable)
        {
            WebBrowsers.EnableContextMenu(key, bEnable );
        }
        [MessageHandlerEx]
        private void SetParentWindow(string key, UInt64 hParentWindow)
        {
            WebBrowsers.SetParentWindow(key, hParentWindow);
        }
        [MessageHandlerEx]
        private void DisposeBrowser(string key)
        {
            WebBrowsers.DisposeBrowser(key);
        }
        [MessageHandlerEx]
        private void CreatePopup(BinaryWriter output)
        {
            // The reply carries whatever CreatePopup returns for the WinForms implementation.
            // CreatePopupCefSharpWpf below does the same for WPF.
            output._Write(WebBrowsers.CreatePopup(EWebBrowserImplementationType.wrtWinForms));
        }
        [MessageHandlerEx]
        private void CreatePopupCefSharpWpf(BinaryWriter output)
        {
            output._Write(WebBrowsers.CreatePopup(EWebBrowserImplementationType.wrtWpf));
        }
        [MessageHandlerEx]
        private void ExecuteJavaScriptAsync(string key, string javaScriptFunction, string arg, BinaryWriter output)
        {
            var browser = WebBrowsers.Get(key);
            // An unknown key still gets a reply of false, so the peer always reads exactly one
            // boolean.
            if (browser == null)
            {   
                output.Write(false);
                return;
            }

            output.Write(browser.ExecuteJavaScriptAsync(javaScriptFunction, arg));
        }
        
        

        [MessageHandlerEx]
        private void IsKeyRegistered(string key, BinaryWriter output)
        {
            output.Write(WebBrowsers.IsKeyRegistered(key));
        }
        [MessageHandlerEx]
        private void GetKeys(BinaryWriter output)
        {
            // All keys go out as one string separated by single spaces. For example, keys
            // "HomeWpf" and "TeamWeb" become "HomeWpf TeamWeb".
            output._WriteString(string.Join(" ", WebBrowsers.Keys));
        }
        [MessageHandlerEx]
        private void Resize(string key, uint width, uint height)
        {
            IManagedWebBrowser wb = WebBrowsers.Get(key);
            // An unknown key is ignored and nothing is written back.
            if (wb == null)
            {
                return;
            }
            // The width and height come in GDI units and are converted to WPF units before they
            // are assigned to the browser.
            var size = InterOper.GDISizeToWPFSize(width, height);
            
            wb.Width = size.Width;
            wb.Height = size.Height;
        }
        [MessageHandlerEx]
        private void PushString(string key, string id, string value)
        {
            // The null-conditional call makes an unknown key a silent no-op; the navigation
            // handlers below follow the same rule.
            WebBrowsers.Get(key)?.PushString(id, value);
        }
        [MessageHandlerEx]
        private void Load(string key, string url)
        {
            WebBrowsers.Get(key)?.Load(url);
        }
        [MessageHandlerEx]
        private void ShowDevTools(string key)
        {
            WebBrowsers.Get(key)?.ShowDevTools();
        }
        [MessageHandlerEx]
        private void Back(string key)
        {
            WebBrowsers.Get(key)?.GoBack();
        }
        [MessageHandlerEx]
        private void Forward(string key)
        {
            WebBrowsers.Get(key)?.GoForward();
        }
        [MessageHandlerEx]
        private void Reload(string key)
        {
            WebBrowsers.Get(key)?.Reload(false);
        }
        [MessageHandlerEx]
        private void Stop(string key)
        {
            WebBrowsers.Get(key)?.StopLoad();
        }
        [MessageHandlerEx]
        private void EnableJavaScriptConsole(string key)
        {
            WebBrowsers.EnableJavaScriptConsole(key);
        }
        [MessageHandlerEx]
        private void DisableJavaScriptConsole(string key)
        {
            WebBrowsers.DisableJavaScriptConsole(key);
        }
        [MessageHandlerEx]
        private void Veil(string key)
        {
            IManagedWebBrowser wb = WebBrowsers.Get(key);
            if (wb == null)
            {
                return;
            }
            
            wb.Veiled = true;
        }
        [MessageHandlerEx]
        private void Unveil(string key)
        {
            IManagedWebBrowser wb = WebBrowsers.Get(key);
            if (wb == null)
            {
                return;
            }
            
            wb.Veiled = false;
        }
        [MessageHandlerEx]
        private void SetSolidVeil(string key, byte r, byte g, byte b)
        {
            IManagedWebBrowser wb = WebBrowsers.Get(key);
            if (wb == null)
            {
                return;
            }
            // Alpha is fixed at 255, so the solid veil is always fully opaque whatever the peer
            // sends.
            var color = new WPFColor
            {
                R = r,
                G = g,
                B = b,
                A = 255
            };
            wb.SetSolidVeil(color);
        }
        [MessageHandlerEx]
        private void SetGradientVeil(string key, byte rTop, byte gTop, byte bTop, byte rBottom, byte gBottom, byte bBottom)
        {
            IManagedWebBrowser wb = WebBrowsers.Get(key);
            if (wb == null)
            {
                return;
            }

            // Both gradient endpoints are built with alpha 255; only the RGB channels come from
            // the peer.
            var colorTop = new WPFColor
            {
                R = rTop,
                G = gTop,
                B = bTop,
                A = 255
            };

            var colorBottom = new WPFColor
            {
                R = rBottom,
                G = gBottom,
                B = bBottom,
                A = 255
            };
            
            wb.SetGradientVeil(colorTop, colorBottom);
        }
        [MessageHandlerEx]
        private void SetImageVeil(string key, string imagePath)
        {
            IManagedWebBrowser wb = WebBrowsers.Get(key);
            if (wb == null)
            {
                return;
            }
            
            wb.SetImageVeil(imagePath);
        }

        [MessageHandlerEx]
        private void GetWebViewCommandLineArguments(BinaryWriter output)
        {   
            output._WriteString(Autodesk.Inventor.WebBrowser.ModuleInterface.GetWebBrowserCommandLineArguments());
        }

        [MessageHandlerEx]
        private void SetWebViewCommandLineArguments(string args)
        {   
            Autodesk.Inventor.WebBrowser.ModuleInterface.SetWebBrowserCommandLineArguments(args);
            return;
        }

        [MessageHandlerEx]
        private void LoggedIntoVaultServer(BinaryWriter output)
        {
            output.Write(HomeBaseVaultCommands.LoggedIntoVaultServer());
        }

        [MessageHandlerEx]
        private void HaveVaultBulkData(BinaryWriter output)
        {
            output.Write(HomeBaseVaultCommands.HaveVaultBulkData());
        }

        [MessageHandlerEx]
        private void ResetHaveVaultBulkData()
        {
            HomeBaseVaultCommands.ResetHaveVaultBulkData();
        }

        [MessageHandlerEx]
        private void GetVaultIconsCount(BinaryWriter output)
        {
            output.Write(HomeBaseVaultCommands.GetVaultIconsCount());
        }


        [MessageHandlerEx]
        private void GetVaultStatusBulkData(BinaryWriter output)
        {   
            List<String> sVaultIconsPathList = new List<String>();
            List<String> sFileVersions = new List<String>();
            List<String> sFullFileNames = new List<String>();

            // The call fills the three lists, which start empty, and returns whether it succeeded.
            bool bRetVal = HomeBaseVaultCommands.GetVaultStatusBulkData(sVaultIconsPathList, sFileVersions, sFullFileNames);
            // Reply layout: a boolean, then, only on success, each list as an Int32 count followed
            // by its strings, in the order icon paths, versions, full names. With two files the
            // reply is true, 2, two icon paths, 2, two versions, 2, two names.
            output.Write(bRetVal);
            if (bRetVal)
            {
                output.Write(sVaultIconsPathList.Count);
                sVaultIconsPathList.ForEach(x => {
                    output._WriteString(x);
                });

                output.Write(sFileVersions.Count);
                sFileVersions.ForEach(x => {
                    output._WriteString(x);
                });
                
                output.Write(sFullFileNames.Count);
                sFullFileNames.ForEach(x => {
                    output._WriteString(x);
                });
            }   
        }

        private void GetVaultStatusOfFiles(string messageName, BinaryReader input, BinaryWriter output)
        {   
            // The request is an Int32 count followed by that many strings. A count of zero passes
            // an empty list, and a negative count makes the List capacity constructor throw
            // ArgumentOutOfRangeException.
            int numberOfFiles = input.ReadInt32();

            // changed from array as this will be slow (HB-9976)
            var fileNames = new List<string>(numberOfFiles);  
            for(int i = 0; i < numberOfFiles; i++)
            {
                fileNames.Add(input._ReadString());
            }

            List<String> vaultValidVersionPath = new List<String>();
            List<String> vaultDisplayVersionPath = new List<String>();

            bool bRetVal = HomeBaseVaultCommands.GetVaultStatusOfFiles(fileNames, vaultValidVersionPath, vaultDisplayVersionPath);
            output.Write(bRetVal);
            
            // Same layout as the bulk-data reply, but with two lists: valid version paths, then
            // display version paths.
            if (bRetVal) 
            {
                output.Write(vaultValidVersionPath.Count);
                vaultValidVersionPath.ForEach(x => {
                    output._WriteString(x);
                });

                output.Write(vaultDisplayVersionPath.Count);
                vaultDisplayVersionPath.ForEach(x => {
                    output._WriteString(x);
                });
            }
        }

        [MessageHandlerEx]
        private void GetVaultPropertyColumnCount(BinaryWriter output)
        {
            output.Write(HomeBaseVaultCommands.GetVaultPropertyColumnCount());
        }

        [MessageHandlerEx]
        private void GetVaultPropertyColumns(BinaryWriter output)
        {   
            int propertyColumnsCount = HomeBaseVaultCommands.GetVaultPropertyColumnCount();
            
            // When no columns are reported, the reply is just that count with no strings after it.
            if (propertyColumnsCount <= 0)
            {
                output.Write(propertyColumnsCount);
                return;
            }
                
            List<String> propNames    = new List<String>();
            List<String> propDisplayNames = new List<String>();
            
            // The count written comes from this second call, not from the earlier column count.
            // The names and the display names are then written back to back with no count of their
            // own, so the peer reads propertyCount names and then propertyCount display names.
            // Both lists must therefore hold exactly that many entries.
            int propertyCount = HomeBaseVaultCommands.GetVaultPropertyColumns(propNames, propDisplayNames);
            
            output.Write(propertyCount);
            
            if (propertyCount > 0)
            {                
                propNames.ForEach(x => {
                    output._WriteString(x);
                });
                
                propDisplayNames.ForEach(x => {
                    output._WriteString(x);
                });
            }
        }

        [MessageHandlerEx]
        private void GetVaultProperties(string strFile, BinaryWriter output)
        {   
            Dictionary<string, string> propList = new Dictionary<string, string>();

            // The dictionary is passed by ref and filled with property name and value pairs for
            // the file.
            bool retVal = HomeBaseVaultCommands.GetPropertyValues(strFile, ref propList);
            
            output.Write(retVal);
            if (retVal)
            {
                // On success the reply is the pair count followed by alternating key and value
                // strings. For example, two properties are written as 2, key1, value1, key2,
                // value2.
                output.Write(propList.Count);
                foreach (var keyValue in propList)
                {
                    output._WriteString(keyValue.Key);
                    output._WriteString(keyValue.Value);
                }
            }
        }
        #endregion // Handlers

        #region Invokers

        public void Command(string key, string commandName, string json)
        {
            // Command is sent without reading a reply, unlike Query below.
            this._SendMessage("Command", key, commandName, json);
        }
        
        public string Query(string key, string queryName, string json)
        {
            // The reply to a query is read as a single string.
            return _SendMessage("Query", key, queryName, json )._ReadString();
        }

        public void TitleChanged(string key, string title)
        {
            this._SendMessage("TitleChanged", key, title);
        }
        public void AddressChanged(string key, string url)
        {
            this._SendMessage("AddressChanged", key, url);
        }

        public void FrameLoadStarted(string key)
        {
            this._SendMessage("FrameLoadStarted", key);
        }

        public void FrameLoadEnded(string key)
        {
            this._SendMessage("FrameLoadEnded", key);
        }

        public void NavigationStateChanged(string key, bool canGoBack, bool canGoForward)
        {
            this._SendMessage("NavigationStateChanged", key, canGoBack, canGoForward);
        }
        
        public void JavaScriptConsoleMessage(string key, string message, string source, int line)
        {
            // The console line number is sent as an Int32 after the message and source strings.
            this._SendMessage("JavaScriptConsoleMessage", key, message, source, line);
        }

        // Used to in IPCBridge.cs and in Native to allow offline code to send message to the main app COM object, in this case WriteCERLog()
        public void WriteCERLog(string message)
        {
            this._SendMessage("WriteCERLog", message);
        }

        public class AuthCredentials
        {
            public bool Ok { get; set; }
            public string User { get; set; }
            public string Password { get; set; }
        }

        public AuthCredentials GetAuthCredentials(string key, string host, string realm, int port, bool isProxy)
        {
            // The reply is read as a boolean, then the user, then the password, so the peer must
            // write these three fields in that order.
            BinaryReader reader = this._SendMessage("GetAuthCredentials", key, host, realm, port, isProxy);

            return new AuthCredentials()
            {
                Ok = reader.ReadBoolean(),
                User = reader._ReadString(),
                Password = reader._ReadString(),
            };
        }
        #endregion // Invokers

        /// <summary>
        /// The factory is registered under the name "InvWebBrowser" when it is constructed.
        /// ModuleInterface.Initialize creates one factory this way.
        /// </summary>
        internal class Factory : CommTermFactory
        {
            public Factory() : base("InvWebBrowser")
            {
                Register();
            }

            public override IMessageChannel Create(IMessageChannel outputTransfer)
            {
                // Only the first Create builds a bridge on the given channel. Later calls return
                // the existing bridge's input channel and ignore the channel passed in.
                if (Term == null)
                {
                    Term = new InvWebBrowserNativeBridge(outputTransfer);
                }

                return Term.InputMessageTransfer;
            }
        }
    }
}
