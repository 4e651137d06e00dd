using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.IPC.Utility;
using Autodesk.Inventor.WebBrowser;
using Autodesk.Inventor.WebBrowserBridge;
using ExampleHost;
using Xunit;

namespace WebBrowserBridge.Tests
{
    /// <summary>
    /// The bridge is made once per process and keeps the host channel of the first connection,
    /// so every test shares this one, started the way the host starts the module.
    /// </summary>
    public class BridgeFixture
    {
        public List<string> Messages { get; } = new List<string>();
        public HostTerm Host { get; }
        public IMessageChannel Bridge { get; }

        public BridgeFixture()
        {
            Host = new HostTerm(Messages.Add);
            Autodesk.Inventor.WebBrowserBridge.ModuleInterface.Initialize();
            Bridge = CommTermFactory.Connect("InvWebBrowser", Host.InputMessageTransfer);
        }
    }

    [CollectionDefinition("Bridge")]
    public class BridgeCollection : ICollectionFixture<BridgeFixture>
    {
    }

    [Collection("Bridge")]
    public abstract class BridgeTests
    {
        protected BridgeTests(BridgeFixture fixture)
        {
            Fixture = fixture;
        }

        protected BridgeFixture Fixture { get; }

        protected BinaryReader Send(string name, params object[] args) => Fixture.Bridge.Send(name, args);

        /// <summary>The messages that the bridge sent about the key, in order.</summary>
        protected string[] SentFor(string key) => Fixture.Messages.Where(m => m.Split(' ')[1] == key).ToArray();

        /// <summary>The control behind the key's browser, where a page's calls come from.</summary>
        protected static InvWebBrowserUserControl Page(string key)
        {
            IManagedWebBrowser browser = WebBrowsers.Get(key);
            return browser as InvWebBrowserUserControl ?? ((ManagedWebBrowser)browser).Browser;
        }

        /// <summary>Reads a count, then that many entries of one or more strings each.</summary>
        protected static string[] ReadList(BinaryReader reply, int stringsPerEntry = 1)
        {
            return Enumerable.Range(0, reply.ReadInt32() * stringsPerEntry).Select(_ => reply._ReadString()).ToArray();
        }

        protected static bool AtEnd(BinaryReader reply) => reply.BaseStream.Position == reply.BaseStream.Length;
    }
}
