/*
 * These tests drive the helper's automation commands, namely tree, tabs, invoke, invokeat,
 * setvalue and settle, each through a fresh Desktop fixture that is disposed when the test ends.
 * Each test checks either the JSON a command returns or, through Desktop.Attribute keyed by
 * runtime id, the attribute the command wrote back. Failing cases go through Desktop.Fails
 * together with the reason text they expect. The settle test starts the command as a process and
 * changes the window while it waits.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace WinHelper.Tests
{
    public class AutomationTests
    {
        /// <summary>
        /// The settings window's handle, passed as a command-line argument.
        /// TreeWalksTheForegroundWindow calls tree without it and still expects this handle back,
        /// so the fixture's foreground window is this same window.
        /// </summary>
        private static readonly string Settings = Desktop.Settings.ToString();

        [Fact]
        public void TreeWalksTheForegroundWindow()
        {
            using (Desktop desktop = new Desktop())
            {
                JsonElement tree = desktop.Ok("tree");
                Assert.Equal(Desktop.Settings, tree.GetProperty("hwnd").GetInt64());
                Assert.Equal("Settings", tree.GetProperty("title").GetString());
                Assert.Equal(12, tree.GetProperty("count").GetInt32());
                Assert.False(tree.GetProperty("truncated").GetBoolean());
                Assert.Equal(3, tree.GetProperty("roles").GetProperty("Button").GetInt32());
                JsonElement user = tree.GetProperty("nodes")[4];
                // GetRawText compares the exact serialised text, so this test breaks on a change
                // in key order or in how the frame numbers are written, even when the values are
                // the same.
                Assert.Equal("{\"role\":\"Edit\",\"name\":\"User name\",\"value\":\"ada\",\"focused\":true,\"enabled\":true,\"password\":false,\"rid\":\"42.131072.4\",\"frame\":[340,130,300,28]}", user.GetRawText());
                // With 12 nodes and no truncation, the sample is expected to be as long as the
                // node list.
                Assert.Equal(12, tree.GetProperty("sample").GetArrayLength());
            }
        }

        [Fact]
        public void TreeFlagsPasswordAndLeavesOutAnElementWithoutRuntimeId()
        {
            using (Desktop desktop = new Desktop())
            {
                JsonElement tree = desktop.Ok("tree", Settings);
                Assert.True(tree.GetProperty("password").GetBoolean());
                JsonElement[] nodes = tree.GetProperty("nodes").EnumerateArray().ToArray();
                Assert.True(nodes.Single(n => n.GetProperty("name").GetString() == "Password").GetProperty("password").GetBoolean());
                Assert.DoesNotContain(nodes, n => n.GetProperty("role").GetString() == "Pane");
            }
        }

        [Fact]
        public void TabsListsTheNamedTabItems()
        {
            using (Desktop desktop = new Desktop())
            {
                JsonElement tabs = desktop.Ok("tabs", Settings).GetProperty("tabs");
                // Raw text again, so the tabs must come in this order, General then Privacy, with
                // exactly these keys.
                Assert.Equal("[{\"name\":\"General\",\"selected\":true,\"y\":120},{\"name\":\"Privacy\",\"selected\":false,\"y\":160}]", tabs.GetRawText());
            }
        }

        [Fact]
        public void InvokeInvokesTheNamedElementOfTheForegroundWindow()
        {
            using (Desktop desktop = new Desktop())
            {
                Assert.True(desktop.Ok("invoke", "Button", "Save").GetProperty("ok").GetBoolean());
                // Each invocation adds one to the invoke attribute, so "1" means exactly one call
                // reached the element with runtime id 42.131072.8.
                Assert.Equal("1", desktop.Attribute("42.131072.8", "invoke"));
            }
        }

        [Fact]
        public void InvokeFallsBackToSelectThenToggle()
        {
            using (Desktop desktop = new Desktop())
            {
                desktop.Ok("invoke", "TabItem", "Privacy");
                desktop.Ok("invoke", "CheckBox", "Remember", "me");
                // Selecting Privacy clears General's selected attribute, as the stub's Select does
                // for siblings. A toggle reading On after one call means it was not On before.
                Assert.Equal("true", desktop.Attribute("42.131072.3", "selected"));
                Assert.Equal("false", desktop.Attribute("42.131072.2", "selected"));
                Assert.Equal("On", desktop.Attribute("42.131072.7", "toggle"));
            }
        }

        [Theory]
        [InlineData("not found", "Button", "Cancel")]
        [InlineData("disabled", "Button", "Delete account")]
        [InlineData("no invoke pattern", "Text", "Version 2.1")]
        public void InvokeFailsWithAReason(string reason, string role, string name)
        {
            using (Desktop desktop = new Desktop())
            {
                desktop.Fails(reason, "invoke", role, name);
            }
        }

        [Fact]
        public void InvokeAtAndSetValueFindTheNodeAtTheIndexThatTreeGives()
        {
            using (Desktop desktop = new Desktop())
            {
                JsonElement[] nodes = desktop.Ok("tree", Settings).GetProperty("nodes").EnumerateArray().ToArray();
                int help = System.Array.FindIndex(nodes, n => n.GetProperty("name").GetString() == "Help");
                int user = System.Array.FindIndex(nodes, n => n.GetProperty("name").GetString() == "User name");
                // The node index from tree is passed together with that node's runtime id and
                // role, and the command checks that the node at that index still matches both.
                desktop.Ok("invokeat", Settings, help.ToString(), nodes[help].GetProperty("rid").GetString(), "Button");
                Assert.Equal("1", desktop.Attribute("42.131072.11", "invoke"));
                desktop.Ok("setvalue", Settings, user.ToString(), nodes[user].GetProperty("rid").GetString(), "Edit", "grace", "hopper");
                // The value words arrive as separate arguments and are expected back joined by one
                // space.
                Assert.Equal("grace hopper", desktop.Ok("tree", Settings).GetProperty("nodes")[user].GetProperty("value").GetString());
            }
        }

        /// <summary>
        /// In each case a runtime id that belongs to another node gives the different-element
        /// reason, and a matching id with the wrong role gives the is-now reason. Nodes 5 and 6 are
        /// refused for being a password field and a read-only field.
        /// </summary>
        [Theory]
        [InlineData("invokeat", "node 11 is a different element (Button), expected the observed one", "11", "42.131072.10", "Button")]
        [InlineData("invokeat", "node 10 is now Text, expected Button", "10", "42.131072.10", "Button")]
        [InlineData("setvalue", "node 4 is a different element (Edit), expected the observed one", "4", "42.131072.6", "Edit")]
        [InlineData("setvalue", "node 4 is now Edit, expected Text", "4", "42.131072.4", "Text")]
        [InlineData("setvalue", "password field", "5", "42.131072.5", "Edit")]
        [InlineData("setvalue", "read-only", "6", "42.131072.6", "Edit")]
        public void InvokeAtAndSetValueRefuseAChangedOrProtectedNode(string command, string reason, string index, string rid, string role)
        {
            using (Desktop desktop = new Desktop())
            {
                desktop.Fails(reason, command, Settings, index, rid, role, "x");
                // After each refusal the user name field still holds ada, so none of the cases
                // wrote the value x.
                Assert.Equal("ada", desktop.Attribute("42.131072.4", "value"));
            }
        }

        [Fact]
        public void SettleSettlesUnchangedOnAQuietWindow()
        {
            using (Desktop desktop = new Desktop())
            {
                JsonElement settle = desktop.Ok("settle", "200", "2000");
                Assert.True(settle.GetProperty("settled").GetBoolean());
                Assert.False(settle.GetProperty("changed").GetBoolean());
                Assert.Equal(0, settle.GetProperty("eventCount").GetInt32());
            }
        }

        [Fact]
        public void SettleCountsTheEventsOfAChangeWhileItWaits()
        {
            using (Desktop desktop = new Desktop())
            {
                Process settle = desktop.Start("settle", "2000", "10000");
                // The change comes 1.5 s in, inside the 2000 quiet period, so settle must still
                // see it. Setvalue rewrites only the value attribute, which the stub's watch
                // reports as one property event and no structure event, since no runtime id
                // appears or vanishes.
                Thread.Sleep(1500);
                desktop.Ok("setvalue", Settings, "4", "42.131072.4", "Edit", "bob");
                (int code, string stdout, string stderr) = Desktop.Finish(settle);
                Assert.True(code == 0, stderr);
                JsonElement result = JsonDocument.Parse(stdout).RootElement;
                Assert.True(result.GetProperty("settled").GetBoolean());
                Assert.True(result.GetProperty("changed").GetBoolean());
                Assert.Equal(1, result.GetProperty("propertyEvents").GetInt32());
                Assert.Equal(0, result.GetProperty("structureEvents").GetInt32());
            }
        }

        [Theory]
        [InlineData("bad quiet", "0", "1000")]
        [InlineData("bad timeout", "500", "400")]
        public void SettleRejectsBadTimes(string reason, string quiet, string timeout)
        {
            using (Desktop desktop = new Desktop())
            {
                desktop.Fails(reason, "settle", quiet, timeout);
            }
        }
    }
}
