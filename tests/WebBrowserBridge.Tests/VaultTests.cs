/*
 * Checks how the bridge answers vault queries from the static state of HomeBaseVaultCommands: a
 * login flag, a bulk-data flag, a list of files and a list of property columns. Each reply starts
 * with a flag or a count, followed by string lists that each begin with their own count, which
 * ReadList reads.
 */
using System.Collections.Generic;
using Autodesk.Inventor.HomeBaseVaultCommandsNS;
using Xunit;

namespace WebBrowserBridge.Tests
{
    public class VaultTests : BridgeTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the shared static state is reset before
        /// every test. The reset state is logged in, bulk data ready, two files of which only b has
        /// properties, and no property columns.
        /// </summary>
        public VaultTests(BridgeFixture fixture) : base(fixture)
        {
            HomeBaseVaultCommands.LoggedIn = true;
            HomeBaseVaultCommands.BulkDataReady = true;
            HomeBaseVaultCommands.Files.Clear();
            HomeBaseVaultCommands.Files.Add(new VaultFile { FullFileName = @"C:\work\a.part", StatusIconPath = "in.png", Version = "3" });
            var b = new VaultFile { FullFileName = @"C:\work\b.assy", StatusIconPath = "out.png", Version = "1" };
            b.Properties["Rev"] = "B";
            b.Properties["State"] = "Released";
            HomeBaseVaultCommands.Files.Add(b);
            HomeBaseVaultCommands.PropertyColumns.Clear();
        }

        [Fact]
        public void VaultQueriesAnswerFromTheHostsVault()
        {
            Assert.True(Send("LoggedIntoVaultServer").ReadBoolean());
            Assert.Equal(2, Send("GetVaultIconsCount").ReadInt32());

            var bulk = Send("GetVaultStatusBulkData");
            Assert.True(bulk.ReadBoolean());
            // After the flag come three lists, each with its own count: icon paths, then versions,
            // then file names, in file order.
            Assert.Equal(new[] { "in.png", "out.png" }, ReadList(bulk));
            Assert.Equal(new[] { "3", "1" }, ReadList(bulk));
            Assert.Equal(new[] { @"C:\work\a.part", @"C:\work\b.assy" }, ReadList(bulk));

            // The file count comes first, then that many paths. A path not in the list gets an
            // empty icon and an empty version.
            var status = Send("GetVaultStatusOfFiles", 2, @"C:\work\b.assy", @"C:\work\none.part");
            Assert.True(status.ReadBoolean());
            Assert.Equal(new[] { "out.png", "" }, ReadList(status));
            Assert.Equal(new[] { "1", "" }, ReadList(status));

            Assert.True(Send("HaveVaultBulkData").ReadBoolean());
            Send("ResetHaveVaultBulkData");
            Assert.False(Send("HaveVaultBulkData").ReadBoolean());
        }

        [Fact]
        public void PropertiesAndColumnsAreSentInPairs()
        {
            HomeBaseVaultCommands.PropertyColumns.Add(new KeyValuePair<string, string>("Rev", "Revision"));
            HomeBaseVaultCommands.PropertyColumns.Add(new KeyValuePair<string, string>("State", "Lifecycle State"));
            Assert.Equal(2, Send("GetVaultPropertyColumnCount").ReadInt32());

            // Count 2 is followed by four strings: both internal names first, then both display
            // names. Properties below alternate instead, giving name, value, name, value.
            Assert.Equal(new[] { "Rev", "State", "Revision", "Lifecycle State" }, ReadList(Send("GetVaultPropertyColumns"), 2));

            var properties = Send("GetVaultProperties", @"C:\work\b.assy");
            Assert.True(properties.ReadBoolean());
            Assert.Equal(new[] { "Rev", "B", "State", "Released" }, ReadList(properties, 2));
        }

        [Fact]
        public void FalseAnswersAndNoColumnsSendNothingMore()
        {
            var columns = Send("GetVaultPropertyColumns");
            // With no columns the reply is count 0 with nothing after it. Once logged out, the
            // same query answers -1, and the three queries that start with a flag answer false
            // with no lists after them.
            Assert.Equal(0, columns.ReadInt32());
            Assert.True(AtEnd(columns));

            HomeBaseVaultCommands.LoggedIn = false;
            foreach (var reply in new[] { Send("GetVaultStatusBulkData"), Send("GetVaultStatusOfFiles", 1, @"C:\work\a.part"), Send("GetVaultProperties", @"C:\work\a.part") })
            {
                Assert.False(reply.ReadBoolean());
                Assert.True(AtEnd(reply));
            }
            columns = Send("GetVaultPropertyColumns");
            Assert.Equal(-1, columns.ReadInt32());
            Assert.True(AtEnd(columns));
        }
    }
}
