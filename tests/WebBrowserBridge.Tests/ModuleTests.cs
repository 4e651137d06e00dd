/*
 * Checks the bridge module itself rather than any browser. It covers answering on the channel made
 * at start, reuse of that channel by later connections, the order in which handler arguments of
 * each wire type are read, failure on unknown messages, and the assembly version.
 */
using System;
using System.IO;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.IPC.Utility;
using Autodesk.Inventor.WebBrowserBridge;
using ExampleHost;
using Xunit;

namespace WebBrowserBridge.Tests
{
    public class ModuleTests : BridgeTests
    {
        public ModuleTests(BridgeFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void ModuleStartAnswersOnTheChannelAndLaterConnectionsReuseTheBridge()
        {
            Assert.False(Send("IsKeyRegistered", "start-unknown").ReadBoolean());
            // A second host term connecting to the same name gets the fixture's bridge back.
            IMessageChannel second = CommTermFactory.Connect("InvWebBrowser", new HostTerm(_ => { }).InputMessageTransfer);
            Assert.Same(Fixture.Bridge, second);
        }

        /// <summary>
        /// The only handler of this term takes one argument of each wire type and writes them back
        /// as one string through the trailing BinaryWriter.
        /// </summary>
        private class WireTypesTerm : CommTermEx
        {
            public WireTypesTerm() : base(null)
            {
                Register();
            }

            [MessageHandlerEx]
            private void AllTypes(string s, bool b, int i, uint u, ulong ul, byte by, BinaryWriter output)
            {
                output._WriteString($"{s} {b} {i} {u} {ul} {by}");
            }
        }

        // SetParentWindow (ulong), Resize (uint) and the veils (byte) need WPF, so the wire types
        // that only they use are checked here.
        [Fact]
        public void HandlerArgumentsOfEachWireTypeAreReadInOrder()
        {
            // ulong.MaxValue and byte 255 come back whole, and -7 keeps its sign.
            BinaryReader reply = new WireTypesTerm().InputMessageTransfer.Send("AllTypes", "text", true, -7, 7u, ulong.MaxValue, (byte)255);
            Assert.Equal("text True -7 7 18446744073709551615 255", reply._ReadString());
        }

        [Fact]
        public void MessageWithNoHandlerFails()
        {
            // An unknown message name throws rather than being ignored.
            Assert.Throws<InvalidOperationException>(() => Send("NoSuchMessage", "key"));
        }

        [Fact]
        public void AssemblyCarriesTheProductVersion()
        {
            Assert.Equal(new Version(31, 20, 33400, 0), typeof(WebBrowsers).Assembly.GetName().Version);
        }
    }
}
