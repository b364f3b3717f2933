/*
 * Checks the windows and foreground commands against the example desktop and runs each test on a
 * fresh copy. Windows lists visible top-level windows topmost first, with handle, process id,
 * title, rect and frontmost, minimized and otherDesktop flags. Foreground changes the copy, and a
 * later windows call in the same test shows the effect. The same Desktop holds across both calls,
 * because that later call reads the state the first one saved.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace WinHelper.Tests
{
    public class WindowsTests
    {
        [Fact]
        public void WindowsDescribesTheDesktopTopmostFirst()
        {
            using (Desktop desktop = new Desktop())
            {
                JsonElement first = desktop.Ok("windows").GetProperty("windows")[0];
                Assert.Equal(Desktop.Settings, first.GetProperty("hwnd").GetInt64());
                Assert.Equal(4100, first.GetProperty("pid").GetInt32());
                Assert.Equal("Settings", first.GetProperty("title").GetString());
                // The rect is four integers, checked as listed for the Settings window.
                Assert.Equal(new[] { 100, 80, 1280, 820 }, first.GetProperty("rect").EnumerateArray().Select(v => v.GetInt32()));
                Assert.True(first.GetProperty("frontmost").GetBoolean());
                Assert.False(first.GetProperty("minimized").GetBoolean());
                Assert.False(first.GetProperty("otherDesktop").GetBoolean());
            }
        }

        [Fact]
        public void WindowsLeavesOutHiddenOwnedToolAndCloakedWindowsButKeepsThoseOnAnotherDesktop()
        {
            using (Desktop desktop = new Desktop())
            {
                JsonElement[] windows = desktop.Ok("windows").GetProperty("windows").EnumerateArray().ToArray();
                // Hidden, owned, tool and cloaked windows of the example desktop are left out,
                // leaving these four handles in z-order.
                Assert.Equal(new[] { Desktop.Settings, Desktop.Terminal, Desktop.Notes, Desktop.Mail }, windows.Select(w => w.GetProperty("hwnd").GetInt64()));
                // Mail is kept although it sits on another desktop, and only its otherDesktop flag
                // is true.
                Assert.Equal(new[] { false, false, false, true }, windows.Select(w => w.GetProperty("otherDesktop").GetBoolean()));
                Assert.Equal(new[] { true, false, false, false }, windows.Select(w => w.GetProperty("frontmost").GetBoolean()));
            }
        }

        [Fact]
        public void WindowsEscapesQuoteBackslashAndTabInTitles()
        {
            using (Desktop desktop = new Desktop())
            {
                // Replaces the copy's windows file with one line whose title holds double quotes,
                // a backslash and a tab.
                File.WriteAllText(Path.Combine(desktop.Folder, "windows"), "7 1 v 0 0 10 10 say \"hi\" C:\\temp\tnow\n");
                (int code, string stdout, string stderr) = desktop.Run("windows");
                Assert.Equal(0, code);
                // The title must appear with each quote and the backslash escaped by a backslash,
                // and with the tab written as \t.
                Assert.Contains("\"title\":\"say \\\"hi\\\" C:\\\\temp\\tnow\"", stdout);
            }
        }

        [Fact]
        public void ForegroundFrontsTheWindow()
        {
            using (Desktop desktop = new Desktop())
            {
                Assert.True(desktop.Ok("foreground", Desktop.Terminal.ToString()).GetProperty("ok").GetBoolean());
                JsonElement[] windows = desktop.Ok("windows").GetProperty("windows").EnumerateArray().ToArray();
                Assert.Equal(Desktop.Terminal, windows[0].GetProperty("hwnd").GetInt64());
                Assert.True(windows[0].GetProperty("frontmost").GetBoolean());
                // Terminal moves to the top and takes frontmost, and Settings, now second, loses
                // the flag.
                Assert.False(windows[1].GetProperty("frontmost").GetBoolean());
            }
        }

        [Fact]
        public void ForegroundRestoresAMinimizedWindow()
        {
            using (Desktop desktop = new Desktop())
            {
                // Notes is minimized on the example desktop, so bringing it to the front must also
                // restore it.
                desktop.Ok("foreground", Desktop.Notes.ToString());
                JsonElement first = desktop.Ok("windows").GetProperty("windows")[0];
                Assert.Equal(Desktop.Notes, first.GetProperty("hwnd").GetInt64());
                Assert.False(first.GetProperty("minimized").GetBoolean());
                Assert.True(first.GetProperty("frontmost").GetBoolean());
            }
        }

        [Fact]
        public void ForegroundIsRefusedForACloakedWindow()
        {
            using (Desktop desktop = new Desktop())
            {
                // The refused call must leave the z-order alone, so Settings stays the single
                // frontmost window.
                desktop.Fails("could not foreground", "foreground", Desktop.Mail.ToString());
                JsonElement frontmost = desktop.Ok("windows").GetProperty("windows").EnumerateArray().Single(w => w.GetProperty("frontmost").GetBoolean());
                Assert.Equal(Desktop.Settings, frontmost.GetProperty("hwnd").GetInt64());
            }
        }

        /// <summary>
        /// The three cases are a missing handle, a handle that does not parse as a number, and an
        /// unknown command name echoed back in the reason.
        /// </summary>
        [Theory]
        [InlineData("hwnd required", new[] { "foreground" })]
        [InlineData("bad hwnd", new[] { "foreground", "front" })]
        [InlineData("unknown command: minimize", new[] { "minimize" })]
        public void BadArgumentsFailWithAReason(string reason, string[] args)
        {
            using (Desktop desktop = new Desktop())
            {
                desktop.Fails(reason, args);
            }
        }
    }
}
