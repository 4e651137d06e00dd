// An example host: loads the module the way the desktop host does, connects to its channel and
// drives one browser. Usage: ExampleHost KEY [URL...]
using System;
using System.IO;
using System.Linq;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.IPC.Utility;
using ExampleHost;

string key = args.Length > 0 ? args[0] : "TeamWeb";

Autodesk.Inventor.WebBrowserBridge.ModuleInterface.Initialize();
var host = new HostTerm(message => Console.WriteLine($"  <- {message}"));
IMessageChannel bridge = CommTermFactory.Connect("InvWebBrowser", host.InputMessageTransfer);

BinaryReader Send(string name, params object[] arguments)
{
    Console.WriteLine($"-> {name} {string.Join(" ", arguments)}");
    return bridge.Send(name, arguments);
}

Send("InitializeEnvironment", Path.Combine(Path.GetTempPath(), "ExampleHostCache"), "en-US", 0, string.Empty);
Send("CreateBrowser", key);
foreach (string url in args.Skip(1))
{
    Send("Load", key, url);
}
Send("Back", key);
Console.WriteLine($"   IsKeyRegistered: {Send("IsKeyRegistered", key).ReadBoolean()}");
Console.WriteLine($"   GetKeys: {Send("GetKeys")._ReadString()}");
Send("DisposeBrowser", key);
Send("ShutdownEnvironment");
