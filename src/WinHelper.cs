/*
 * Runs one command chosen by the first argument. It then either writes a single JSON object to
 * stdout and exits 0, or writes a prefixed message to stderr and exits 1. Window listing walks
 * top-level windows with EnumWindows and filters each one in Describe. The UI Automation commands
 * resolve an element from an HWND and walk the ControlView tree depth-first. tree, invokeat and
 * setvalue all keep a node only when DescribeElement accepts it, so an index reported by tree can
 * later be counted again by NodeAt. Settle and OCR run on separate MTA threads, which hand their
 * outcome back through captured locals after Join. The only state kept between calls is the lazily
 * created virtual desktop manager.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Automation;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

/// <summary>
/// norbeTec Windows window/accessibility helper.
///
/// One-shot CLI on Node's stdio: argv selects the command, stdout carries
/// exactly one line of JSON, diagnostics go to stderr, exit 0 on success and
/// nonzero (1) on any decline/failure with a reason on stderr.  Commands:
///
///   windows            Snapshot of visible, top-level, app-process windows —
///                      topmost first.  hwnd is the HWND as a decimal integer;
///                      rect is [x, y, w, h] in physical device pixels on the
///                      virtual desktop (negative coordinates on left/above
///                      monitors).  minimized/frontmost/otherDesktop are
///                      booleans.
///
///   foreground <hwnd>  SetForegroundWindow with park/AttachThreadInput.  On
///                      success prints {"ok":true}; otherwise fails.
///
///   tree [hwnd]        Walk the ControlView UIA tree.  Defaults to the UIA
///                      root for the current foreground HWND.  On success:
///                      { hwnd, title, ms, count, truncated, password, roles,
///                      nodes, sample }.  `nodes` contains every enumerated
///                      descendant in document order with role/name/value/
///                      focused/enabled/password/rid/frame; `sample` contains
///                      the first 12 of those nodes.  rid is the UIA runtime id.
///
///   invoke <role> <name...>  Find a UI element by role and name on the
///                      current foreground window, via UIAutomationClient:
///                      prefer InvokePattern, then SelectionItemPattern.Select,
///                      then TogglePattern.Toggle.  On success prints {"ok":true};
///                      on not-found, disabled, or no invoke pattern, fails.
///
///   invokeat <hwnd> <index> <rid> <role> Re-find the element snapshot node by
///                      stable index (depth-first order must match), then verify its rid
///                      and role match before invoking.  Fails if the node vanished, moved,
///                      or identity changed.  Uses the same invoke-pattern chain as
///                      `invoke`.
///
///   ocr <path>         Native WinRT Windows.Media.Ocr over an image file.
///                      On success prints {"w","h","lines":[{"text","box":
///                      [x,y,w,h],"conf":1}]} with line boxes in image
///                      pixels.  Conf is 1: Windows OCR has no confidence
///                      values, and downstream gating treats a present
///                      conf as a real score.
///
/// THREADING.  Foreground, tree, tab and invoke commands run on the STA main
/// thread.  Settle observation runs in an MTA worker bounded by the caller's
/// timeout; OCR runs in an MTA worker and owns its WinRT storage/decoder/result
/// objects there.  Enumeration emits frontmost -> back, and a tree snapshot
/// carries whether enumeration finished complete.  Every JSON value funnels
/// through JsonString/JsonEncode (escaping + truncation).
/// COM interop is declared explicitly so operations are audit-visible.
/// </summary>
internal static class WinHelper
{
    /// <summary>
    /// Main calls this before anything else, so every window rectangle and UIA bounding box read
    /// later is in per-monitor physical pixels rather than DPI-scaled values.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "IsWindow")]
    private static extern bool IsWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "BringWindowToTop")]
    private static extern bool BringWindowToTop(IntPtr hWnd);

    /// <summary>
    /// ForegroundWindow uses this to join this thread's input state to the foreground window's
    /// thread around SetForegroundWindow, then detaches again.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "AttachThreadInput")]
    private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    /// <summary>
    /// Used only for the Alt press and release in ForegroundWindow's second attempt.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "keybd_event")]
    private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr extra);
    // ------------------------------------------------------------ windows

    [DllImport("user32.dll", EntryPoint="EnumWindows")]
    private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);

    [DllImport("user32.dll", EntryPoint="IsWindowVisible")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint="IsIconic")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint="GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    [DllImport("user32.dll", EntryPoint="GetWindow")]
    private static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

    /// <summary>
    /// Read only with GWL_EXSTYLE, to test the WS_EX_TOOLWINDOW bit in Describe.
    /// </summary>
    [DllImport("user32.dll", EntryPoint="GetWindowLong", SetLastError=true)]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint="GetWindowTextLengthW", CharSet=CharSet.Unicode)]
    private static extern int GetWindowTextLengthW(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint="GetWindowTextW", CharSet=CharSet.Unicode)]
    private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder buf, int max);

    [DllImport("user32.dll", EntryPoint="GetWindowThreadProcessId")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    /// <summary>
    /// Two overloads of the same export, differing only in the out type. The size argument must
    /// match that type: Marshal.SizeOf(RECT) here and 4 for the int overload.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint="DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out RECT val, int size);

    [DllImport("dwmapi.dll", EntryPoint="DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttribute(IntPtr hWnd, int attr, out int val, int size);

    /// <summary>
    /// Returning false stops EnumWindows early, which CollectWindows does once MAX_WINDOWS entries
    /// have been accepted.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// Same field order as the Win32 RECT. Width and height are derived as Right - Left and Bottom
    /// - Top, so a window at Left 100, Right 900 reports W = 800.
    /// </summary>
    private struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// One entry of the windows output. Hwnd is stored as a long so it serializes as a plain
    /// decimal integer.
    /// </summary>
    private sealed class WindowInfo
    {
        public long Hwnd;
        public uint Pid;
        public string Process;
        public string Title;
        public int X, Y, W, H;
        public bool Minimized;
        public bool Frontmost;
        public bool OnOtherDesktop;
    }

    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    private const int DWMWA_CLOAKED = 14;
    private const int DWM_CLOAKED_SHELL = 2;
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const uint GW_OWNER = 4;
    /// <summary>
    /// Counts accepted windows only; hidden or filtered windows do not use up the limit.
    /// </summary>
    private const int MAX_WINDOWS = 200;
    /// <summary>
    /// Also the maximum title buffer length and the truncation length for every string written
    /// through JsonString.
    /// </summary>
    private const int MAX_TITLE = 256;
    /// <summary>
    /// Caps the nodes collected by WalkControlView and visits in FindByRoleAndName. It also bounds
    /// the index accepted by invokeat and setvalue, so no index beyond what tree could report is
    /// accepted.
    /// </summary>
    private const int MAX_TREE_NODES = 2000;
    private const int MAX_TREE_SAMPLE = 12;
    /// <summary>
    /// The root is depth 0, so elements down to depth 32 are visited and anything deeper is skipped
    /// by every walker.
    /// </summary>
    private const int MAX_TREE_DEPTH = 32;
    /// <summary>
    /// Once this many settle events have been counted, the observer marks the window as stormed and
    /// the wait loop stops.
    /// </summary>
    private const int MAX_SETTLE_EVENTS = 2000;
    private const int SW_RESTORE = 9;
    private const byte VK_MENU = 0x12;
    private const uint KEYEVENTF_KEYUP = 0x02;
    private static readonly IntPtr PER_MONITOR_AWARE_V2 = new IntPtr(-4);

    /// <summary>
    /// Handlers write to stdout only as their final step. An exception caught here therefore leaves
    /// stdout empty and turns into a stderr message with exit code 1.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // A false return ends the run before the command is even read, so no output is ever
            // produced with mixed coordinate scales.
            if (!SetProcessDpiAwarenessContext(PER_MONITOR_AWARE_V2))
            {
                return Fail("could not set per-monitor DPI awareness");
            }

            // With no arguments, cmd is empty, matches nothing, and falls through to the unknown
            // command failure.
            string cmd = args.Length > 0 ? args[0] : "";
            if (cmd == "windows") return WriteStdout(SerializeWindows(CollectWindows()));

            if (cmd == "foreground") return ForegroundFromArgs(args);
            if (cmd == "tree") return TreeFromArgs(args);
            if (cmd == "settle") return SettleFromArgs(args);
            if (cmd == "invoke") return InvokeFromArgs(args);
            if (cmd == "invokeat") return InvokeAtFromArgs(args);
            if (cmd == "tabs") return TabsFromArgs(args);
            if (cmd == "ocr") return OcrFromArgs(args);
            if (cmd == "setvalue") return SetValueFromArgs(args);

            return Fail("unknown command: " + cmd);
        }
        catch (Exception ex)
        {
            return Fail(ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The hwnd argument is parsed as a decimal long, the same form the windows command prints.
    /// Whether the window still exists is checked by ForegroundWindow.
    /// </summary>
    private static int ForegroundFromArgs(string[] args)
    {
        if (args.Length < 2)
        {
            return Fail("hwnd required");
        }
        long raw;
        if (!long.TryParse(args[1], out raw))
        {
            return Fail("bad hwnd");
        }
        return ForegroundWindow(new IntPtr(raw));
    }

    /// <summary>
    /// Makes hwnd the foreground window. It restores the window if minimized and succeeds at once
    /// if it is already in front. Otherwise it temporarily attaches input to the current foreground
    /// thread and calls BringWindowToTop and SetForegroundWindow. If that does not take effect, it
    /// retries once inside an Alt press. Only the final GetForegroundWindow check decides between
    /// ok and failure; the return values of the intermediate calls are ignored.
    /// </summary>
    private static int ForegroundWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return Fail("window gone");
        }
        // The restore happens before the already-foreground check, so a minimized window that
        // already owns the foreground is still restored before ok is reported.
        if (IsIconic(hwnd))
        {
            ShowWindow(hwnd, SW_RESTORE);
        }
        IntPtr fg = GetForegroundWindow();
        if (fg == hwnd)
        {
            return WriteStdout("{\"ok\":true}");
        }
        uint fgPid;
        // When there is no foreground window, fg is zero, the thread id comes back as 0, and the
        // attach below is skipped.
        uint foregroundThread = GetWindowThreadProcessId(fg, out fgPid);
        uint currentThread = GetCurrentThreadId();
        bool attached = false;
        // Attaching a thread to itself is skipped; the attach is attempted only for a different,
        // known thread.
        if (foregroundThread != 0 && foregroundThread != currentThread)
        {
            attached = AttachThreadInput(currentThread, foregroundThread, true);
        }
        BringWindowToTop(hwnd);
        SetForegroundWindow(hwnd);
        // Detach only when the attach succeeded, so this thread's input is not left joined to
        // another thread after the call.
        if (attached)
        {
            AttachThreadInput(currentThread, foregroundThread, false);
        }
        // The key-up is sent whether or not the retried SetForegroundWindow succeeds, so Alt is
        // never left held down.
        if (GetForegroundWindow() != hwnd)
        {
            // Alt-tap park then retry
            keybd_event(VK_MENU, 0, 0, UIntPtr.Zero);
            SetForegroundWindow(hwnd);
            keybd_event(VK_MENU, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
        if (GetForegroundWindow() != hwnd)
        {
            return Fail("could not foreground");
        }
        return WriteStdout("{\"ok\":true}");
    }

    /// <summary>
    /// Uses the hwnd argument if one is given, otherwise the current foreground window. The
    /// reported ms covers FromHandle plus the walk, because the stopwatch stops before the title is
    /// read and the JSON is built.
    /// </summary>
    private static int TreeFromArgs(string[] args)
    {
        IntPtr hwnd;
        if (args.Length >= 2)
        {
            long raw;
            if (!long.TryParse(args[1], out raw))
            {
                return Fail("bad hwnd");
            }
            hwnd = new IntPtr(raw);
        }
        else
        {
            hwnd = GetForegroundWindow();
        }
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return Fail("window gone");
        }
        Stopwatch sw = Stopwatch.StartNew();
        AutomationElement root;
        try
        {
            root = AutomationElement.FromHandle(hwnd);
        }
        catch (Exception ex)
        {
            return Fail("FromHandle: " + ex.Message);
        }
        if (root == null)
        {
            return Fail("no automation element");
        }
        List<TreeNode> nodes = new List<TreeNode>(MAX_TITLE);
        bool truncated = false;
        bool password = false;
        // The root is walked at depth 0 and becomes nodes[0] when DescribeElement accepts it.
        // truncated and password are filled in by the walk through ref.
        WalkControlView(root, 0, nodes, ref truncated, ref password);
        sw.Stop();
        return WriteStdout(SerializeTree(hwnd.ToInt64(), ReadTitle(hwnd), (int)sw.ElapsedMilliseconds, nodes, truncated, password));
    }

    /// <summary>
    /// Expects quiet in 1..10000 ms and timeout in quiet..60000 ms. For example, "settle 500 3000"
    /// waits until 500 ms pass with no counted UIA event, giving up after 3000 ms.
    /// </summary>
    private static int SettleFromArgs(string[] args)
    {
        if (args.Length < 3)
        {
            return Fail("quiet and timeout required");
        }
        int quietMs;
        int timeoutMs;
        if (!int.TryParse(args[1], out quietMs) || quietMs <= 0 || quietMs > 10000)
        {
            return Fail("bad quiet");
        }
        if (!int.TryParse(args[2], out timeoutMs) || timeoutMs < quietMs || timeoutMs > 60000)
        {
            return Fail("bad timeout");
        }

        // Always observes the window that is in front right now; no hwnd argument is read.
        IntPtr hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return Fail("window gone");
        }

        SettleResult result = null;
        Exception workerFailure = null;
        // The worker writes only result or workerFailure. The main thread reads them only after
        // Join returns true, which orders those writes before the reads.
        Thread worker = new Thread(delegate() {
            try
            {
                result = ObserveSettle(hwnd, quietMs, timeoutMs);
            }
            catch (Exception ex)
            {
                workerFailure = ex;
            }
        });
        // Marked background so a worker stuck inside UIA cannot keep the process alive after Main
        // returns the timeout failure.
        worker.IsBackground = true;
        worker.SetApartmentState(ApartmentState.MTA);
        worker.Start();
        // Allows 1500 ms beyond the timeout for FromHandle, handler registration and handler
        // removal. With a timeout of 3000, Main waits at most 4500 ms.
        if (!worker.Join(timeoutMs + 1500))
        {
            return Fail("settle worker timeout");
        }
        if (workerFailure != null)
        {
            return Fail("settle worker: " + workerFailure.Message);
        }
        if (result == null)
        {
            return Fail("settle worker returned nothing");
        }
        string output = SerializeSettle(result);
        // Keeps the observer, whose methods back the registered handlers, reachable until
        // serialization has finished.
        GC.KeepAlive(result.Observer);
        return WriteStdout(output);
    }

    /// <summary>
    /// Registers subtree structure and property handlers on the window's UIA root. It then sleeps
    /// on the observer's signal until quietMs pass without an event, timeoutMs pass in total, or a
    /// storm is flagged. The quiet clock starts at the start timestamp, so a window that raises no
    /// events settles after exactly quietMs.
    /// </summary>
    private static SettleResult ObserveSettle(IntPtr hwnd, int quietMs, int timeoutMs)
    {
        Stopwatch total = Stopwatch.StartNew();
        AutomationElement root = AutomationElement.FromHandle(hwnd);
        if (root == null)
        {
            throw new InvalidOperationException("no automation element");
        }

        long started = Stopwatch.GetTimestamp();
        SettleObserver observer = new SettleObserver(started);
        StructureChangedEventHandler structureHandler = new StructureChangedEventHandler(observer.OnStructureChanged);
        AutomationPropertyChangedEventHandler propertyHandler = new AutomationPropertyChangedEventHandler(observer.OnPropertyChanged);
        // Only changes to these properties are delivered to OnPropertyChanged; other property
        // changes do not reset the quiet clock.
        AutomationProperty[] properties = new AutomationProperty[] {
            AutomationElement.NameProperty,
            AutomationElement.IsEnabledProperty,
            AutomationElement.IsOffscreenProperty,
            AutomationElement.HasKeyboardFocusProperty,
            ValuePattern.ValueProperty,
            SelectionItemPattern.IsSelectedProperty,
            TogglePattern.ToggleStateProperty,
            ExpandCollapsePattern.ExpandCollapseStateProperty
        };
        bool structureRegistered = false;
        bool propertyRegistered = false;
        bool registrationFailed = false;
        bool quiet = false;
        try
        {
            // If the structure handler registers but the property handler throws,
            // structureRegistered stays true and registrationFailed is set. The wait loop is then
            // skipped, while the finally block still removes the handler that did register.
            try
            {
                Automation.AddStructureChangedEventHandler(root, TreeScope.Subtree, structureHandler);
                structureRegistered = true;
                Automation.AddAutomationPropertyChangedEventHandler(root, TreeScope.Subtree, propertyHandler, properties);
                propertyRegistered = true;
            }
            catch
            {
                registrationFailed = true;
            }

            // Leaving the loop because of a storm or a timeout keeps quiet false, so settled is
            // reported as false.
            while (!registrationFailed && !observer.Stormed)
            {
                long now = Stopwatch.GetTimestamp();
                int totalMs = TicksToMilliseconds(now - started);
                int quietElapsedMs = TicksToMilliseconds(now - observer.LastEventTicks);
                if (quietElapsedMs >= quietMs)
                {
                    quiet = true;
                    break;
                }
                if (totalMs >= timeoutMs)
                {
                    break;
                }

                // Sleeps only until the earlier of the two deadlines. Example: quiet 500, last
                // event 200 ms ago, 2900 ms of a 3000 ms timeout used gives min(300, 100) = 100
                // ms. Any event wakes the loop early so it can recompute.
                int wait = Math.Min(quietMs - quietElapsedMs, timeoutMs - totalMs);
                // AutoResetEvent stays set if MarkEvent fires between the timestamp read and this
                // wait, so that event still wakes the loop instead of being lost.
                observer.Signal.WaitOne(Math.Max(1, wait));
            }
        }
        finally
        {
            // Deactivate runs before handler removal, so callbacks that arrive while UIA is
            // tearing down are dropped and do not change the counts being read below.
            observer.Deactivate();
            if (propertyRegistered || structureRegistered)
            {
                try
                {
                    // This removes every UIA handler the process holds. In this program only
                    // ObserveSettle registers any.
                    Automation.RemoveAllEventHandlers();
                }
                catch
                {
                }
            }
            // Gives callbacks that entered before Deactivate up to 250 ms to finish. If they do
            // not, the result is flagged registrationFailed because the counts may still be
            // changing.
            if (!observer.WaitForCallbacks(250))
            {
                registrationFailed = true;
            }
            GC.KeepAlive(structureHandler);
            GC.KeepAlive(propertyHandler);
        }

        total.Stop();
        int eventCount = observer.EventCount;
        SettleResult result = new SettleResult();
        result.Hwnd = hwnd.ToInt64();
        result.Settled = quiet;
        result.ElapsedMs = (int)total.ElapsedMilliseconds;
        // changed is true whenever at least one event was counted, including runs that still
        // reached a quiet period.
        result.Changed = eventCount > 0;
        result.EventCount = eventCount;
        result.StructureEvents = observer.StructureEvents;
        result.PropertyEvents = observer.PropertyEvents;
        result.AutomationEvents = observer.AutomationEvents;
        result.RegistrationFailed = registrationFailed;
        result.Stormed = observer.Stormed;
        result.Observer = observer;
        return result;
    }

    /// <summary>
    /// Converts a Stopwatch tick delta to milliseconds, returning 0 for non-positive deltas and
    /// clamping to Int32.MaxValue. Example: Frequency 10,000,000 and 25,000,000 ticks give 2500.
    /// </summary>
    private static int TicksToMilliseconds(long ticks)
    {
        if (ticks <= 0)
        {
            return 0;
        }
        long scaled = ticks * 1000L / Stopwatch.Frequency;
        return scaled > Int32.MaxValue ? Int32.MaxValue : (int)scaled;
    }

    /// <summary>
    /// Lists up to 64 TabItem descendants of the window. Elements whose name is empty or cannot be
    /// read are skipped. selected stays false when SelectionItemPattern is absent or fails, and y
    /// is the rounded top of the bounding rectangle, or 0 if that read fails.
    /// </summary>
    private static int TabsFromArgs(string[] args)
    {
        if (args.Length < 2)
        {
            return Fail("hwnd required");
        }
        long raw;
        if (!long.TryParse(args[1], out raw))
        {
            return Fail("bad hwnd");
        }
        IntPtr hwnd = new IntPtr(raw);
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return Fail("window gone");
        }
        Stopwatch sw = Stopwatch.StartNew();
        AutomationElement root;
        try
        {
            root = AutomationElement.FromHandle(hwnd);
        }
        catch (Exception ex)
        {
            return Fail("FromHandle: " + ex.Message);
        }
        if (root == null)
        {
            return Fail("no automation element");
        }
        AutomationElementCollection found;
        try
        {
            found = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem));
        }
        catch (Exception ex)
        {
            return Fail("FindAll: " + ex.Message);
        }
        List<TabInfo> tabs = new List<TabInfo>(MAX_TREE_DEPTH);
        // A null collection counts as zero tabs; otherwise only the first 64 matches are examined,
        // in the order FindAll returned them.
        int count = found == null ? 0 : Math.Min(found.Count, 64);
        for (int i = 0; i < count; i++)
        {
            AutomationElement el = found[i];
            string name;
            try
            {
                name = el.Current.Name ?? "";
            }
            catch
            {
                continue;
            }
            if (name.Length == 0)
            {
                continue;
            }
            bool selected = false;
            try
            {
                object sip;
                if (el.TryGetCurrentPattern(SelectionItemPattern.Pattern, out sip))
                {
                    selected = ((SelectionItemPattern)sip).Current.IsSelected;
                }
            }
            catch
            {
            }
            int y = 0;
            try
            {
                System.Windows.Rect r = el.Current.BoundingRectangle;
                y = (int)Math.Round(r.Y);
            }
            catch
            {
            }
            tabs.Add(new TabInfo { Name = name, Selected = selected, Y = y });
        }
        sw.Stop();
        return WriteStdout(SerializeTabs(hwnd.ToInt64(), ReadTitle(hwnd), (int)sw.ElapsedMilliseconds, tabs));
    }

    /// <summary>
    /// The role is a single argument; the name is every remaining argument joined with single
    /// spaces. "invoke Button Save As" therefore looks for a Button named "Save As". The search
    /// runs on the current foreground window and takes the first depth-first match.
    /// </summary>
    private static int InvokeFromArgs(string[] args)
    {
        if (args.Length < 3)
        {
            return Fail("role and name required");
        }
        string role = args[1];
        string name = string.Join(" ", args, 2, args.Length - 2);
        IntPtr hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return Fail("window gone");
        }
        AutomationElement root;
        try
        {
            root = AutomationElement.FromHandle(hwnd);
        }
        catch (Exception ex)
        {
            return Fail("FromHandle: " + ex.Message);
        }
        if (root == null)
        {
            return Fail("no automation element");
        }
        // visits is shared across the whole recursion, so at most MAX_TREE_NODES elements are
        // examined in total, not per branch.
        int visits = 0;
        AutomationElement found = FindByRoleAndName(root, role, name, 0, ref visits);
        if (found == null)
        {
            return Fail("not found");
        }
        return InvokeElement(found);
    }

    /// <summary>
    /// Re-finds the node at the given index with the same counting rules as the tree walk. Both its
    /// runtime id and its role must match the arguments exactly before it is invoked. Any mismatch
    /// fails without acting, so a UI that changed since the snapshot is not clicked at the wrong
    /// element.
    /// </summary>
    private static int InvokeAtFromArgs(string[] args)
    {
        if (args.Length < 5)
        {
            return Fail("hwnd, index, rid and role required");
        }
        long raw;
        if (!long.TryParse(args[1], out raw))
        {
            return Fail("bad hwnd");
        }
        int target;
        if (!int.TryParse(args[2], out target) || target < 0 || target >= MAX_TREE_NODES)
        {
            return Fail("bad index");
        }
        string rid = args[3];
        string role = args[4];
        if (rid.Length == 0)
        {
            return Fail("rid required");
        }
        IntPtr hwnd = new IntPtr(raw);
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return Fail("window gone");
        }
        AutomationElement root;
        try
        {
            root = AutomationElement.FromHandle(hwnd);
        }
        catch (Exception ex)
        {
            return Fail("FromHandle: " + ex.Message);
        }
        if (root == null)
        {
            return Fail("no automation element");
        }
        int counter = 0;
        // counter starts at 0 so indexes line up with positions in the tree command's nodes array.
        AutomationElement node = NodeAt(root, 0, ref counter, target);
        if (node == null)
        {
            return Fail("no node at index " + target);
        }
        string gotRid;
        string gotRole;
        try
        {
            gotRid = RuntimeIdOf(node);
            gotRole = ControlRole(node);
        }
        catch (Exception ex)
        {
            return Fail("identity read: " + ex.Message);
        }
        // The runtime id is checked first, so a replaced element is reported as a different
        // element even when its role also changed.
        if (gotRid != rid)
        {
            return Fail("node " + target + " is a different element (" + gotRole + "), expected the observed one");
        }
        if (gotRole != role)
        {
            return Fail("node " + target + " is now " + gotRole + ", expected " + role);
        }
        return InvokeElement(node);
    }

    /// <summary>
    /// Writes text into a snapshot node through ValuePattern, after the same index, runtime id and
    /// role checks as invokeat. The value is every argument after the role joined with single
    /// spaces, or empty when none is given. The node must be enabled, not a password field, and not
    /// read-only.
    /// </summary>
    private static int SetValueFromArgs(string[] args)
    {
        if (args.Length < 5)
        {
            return Fail("hwnd, index, rid and role required");
        }
        long raw;
        if (!long.TryParse(args[1], out raw))
        {
            return Fail("bad hwnd");
        }
        int target;
        if (!int.TryParse(args[2], out target) || target < 0 || target >= MAX_TREE_NODES)
        {
            return Fail("bad index");
        }
        string rid = args[3];
        string role = args[4];
        if (rid.Length == 0)
        {
            return Fail("rid required");
        }
        string value = args.Length > 5 ? string.Join(" ", args, 5, args.Length - 5) : "";
        IntPtr hwnd = new IntPtr(raw);
        if (hwnd == IntPtr.Zero || !IsWindow(hwnd))
        {
            return Fail("window gone");
        }
        AutomationElement root;
        try
        {
            root = AutomationElement.FromHandle(hwnd);
        }
        catch (Exception ex)
        {
            return Fail("FromHandle: " + ex.Message);
        }
        if (root == null)
        {
            return Fail("no automation element");
        }
        int counter = 0;
        AutomationElement node = NodeAt(root, 0, ref counter, target);
        if (node == null)
        {
            return Fail("no node at index " + target);
        }
        string gotRid;
        string gotRole;
        try
        {
            gotRid = RuntimeIdOf(node);
            gotRole = ControlRole(node);
        }
        catch (Exception ex)
        {
            return Fail("identity read: " + ex.Message);
        }
        if (gotRid != rid)
        {
            return Fail("node " + target + " is a different element (" + gotRole + "), expected the observed one");
        }
        if (gotRole != role)
        {
            return Fail("node " + target + " is now " + gotRole + ", expected " + role);
        }
        // Unlike the identity reads above, this read is outside a try, so a fault here reaches
        // Main's catch and becomes the failure message.
        if (!node.Current.IsEnabled)
        {
            return Fail("disabled");
        }
        // Password fields are refused even when they expose a writable ValuePattern.
        object pw = node.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty);
        if (pw is bool && (bool)pw)
        {
            return Fail("password field");
        }
        object pattern;
        if (!node.TryGetCurrentPattern(ValuePattern.Pattern, out pattern))
        {
            return Fail("no ValuePattern");
        }
        ValuePattern vp = (ValuePattern)pattern;
        if (vp.Current.IsReadOnly)
        {
            return Fail("read-only");
        }
        try
        {
            vp.SetValue(value);
        }
        catch (Exception ex)
        {
            return Fail("SetValue: " + ex.Message);
        }
        return WriteStdout("{\"ok\":true}");
    }

    /// <summary>
    /// Returns the target-th element that DescribeElement accepts, counted in the same depth-first
    /// pre-order and depth limit as WalkControlView. Example: with target 2, the root is accepted
    /// as 0, a child without a runtime id is passed over, its child is 1, and the next accepted
    /// element is 2 and is returned.
    /// </summary>
    private static AutomationElement NodeAt(AutomationElement el, int depth, ref int counter, int target)
    {
        if (depth > MAX_TREE_DEPTH)
        {
            return null;
        }
        // Password detection is irrelevant when only locating a node, so the flag goes into a
        // local that is ignored.
        bool discardedPassword = false;
        if (DescribeElement(el, ref discardedPassword) != null)
        {
            if (counter == target)
            {
                return el;
            }
            counter++;
        }
        AutomationElement child;
        try
        {
            child = TreeWalker.ControlViewWalker.GetFirstChild(el);
        }
        catch
        {
            // A subtree whose children cannot be read contributes nothing, and counting continues
            // with the caller's next sibling.
            return null;
        }
        while (child != null)
        {
            AutomationElement found = NodeAt(child, depth + 1, ref counter, target);
            if (found != null)
            {
                return found;
            }
            try
            {
                child = TreeWalker.ControlViewWalker.GetNextSibling(child);
            }
            catch
            {
                break;
            }
        }
        return null;
    }

    /// <summary>
    /// Tries InvokePattern, then SelectionItemPattern.Select, then TogglePattern.Toggle, and
    /// performs only the first one the element supports. Exceptions thrown by the pattern call
    /// itself are not caught here and reach Main.
    /// </summary>
    private static int InvokeElement(AutomationElement found)
    {
        if (!found.Current.IsEnabled)
        {
            return Fail("disabled");
        }
        object pattern;
        if (found.TryGetCurrentPattern(InvokePattern.Pattern, out pattern))
        {
            ((InvokePattern)pattern).Invoke();
            return WriteStdout("{\"ok\":true}");
        }
        if (found.TryGetCurrentPattern(SelectionItemPattern.Pattern, out pattern))
        {
            ((SelectionItemPattern)pattern).Select();
            return WriteStdout("{\"ok\":true}");
        }
        if (found.TryGetCurrentPattern(TogglePattern.Pattern, out pattern))
        {
            ((TogglePattern)pattern).Toggle();
            return WriteStdout("{\"ok\":true}");
        }
        return Fail("no invoke pattern");
    }

    /// <summary>
    /// Turns a UIA control type into the role string that tree prints and that invoke, invokeat and
    /// setvalue compare against. For example, "ControlType.Button" becomes "Button". A missing type
    /// or name becomes "Unknown".
    /// </summary>
    private static string ControlRole(AutomationElement el)
    {
        ControlType ct = el.Current.ControlType;
        if (ct == null || ct.ProgrammaticName == null)
        {
            return "Unknown";
        }
        string name = ct.ProgrammaticName;
        if (name.StartsWith("ControlType."))
        {
            name = name.Substring("ControlType.".Length);
        }
        return name;
    }

    /// <summary>
    /// Depth-first search for the first element whose role and name both equal the arguments
    /// exactly, with case counted. visits is incremented before the depth check, so elements that
    /// are too deep still use up the budget.
    /// </summary>
    private static AutomationElement FindByRoleAndName(AutomationElement el, string role, string name, int depth, ref int visits)
    {
        if (visits >= MAX_TREE_NODES)
        {
            return null;
        }
        visits++;
        if (depth > MAX_TREE_DEPTH)
        {
            return null;
        }
        try
        {
            if (ControlRole(el) == role && (el.Current.Name ?? "") == name)
            {
                return el;
            }
        }
        catch
        {
            // If an element's role or name cannot be read, its whole subtree is abandoned and the
            // search moves on to the caller's next sibling.
            return null;
        }
        AutomationElement child;
        try
        {
            child = TreeWalker.ControlViewWalker.GetFirstChild(el);
        }
        catch
        {
            return null;
        }
        while (child != null)
        {
            AutomationElement found = FindByRoleAndName(child, role, name, depth + 1, ref visits);
            if (found != null)
            {
                return found;
            }
            try
            {
                child = TreeWalker.ControlViewWalker.GetNextSibling(child);
            }
            catch
            {
                break;
            }
        }
        return null;
    }

    /// <summary>
    /// Joins the UIA runtime id with dots; for example, [42, 7, 3] becomes "42.7.3". A missing or
    /// empty id gives "", which DescribeElement treats as not a node.
    /// </summary>
    private static string RuntimeIdOf(AutomationElement el)
    {
        int[] runtimeId = el.GetRuntimeId();
        if (runtimeId == null || runtimeId.Length == 0)
        {
            return "";
        }
        StringBuilder sb = new StringBuilder(24);
        for (int i = 0; i < runtimeId.Length; i++)
        {
            if (i > 0)
            {
                sb.Append('.');
            }
            sb.Append(runtimeId[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Appends accepted elements in depth-first pre-order. Reaching MAX_TREE_NODES sets truncated
    /// and stops the entire walk. Elements deeper than MAX_TREE_DEPTH are skipped without setting
    /// truncated.
    /// </summary>
    private static void WalkControlView(AutomationElement el, int depth, List<TreeNode> nodes, ref bool truncated, ref bool password)
    {
        if (nodes.Count >= MAX_TREE_NODES)
        {
            truncated = true;
            return;
        }
        if (depth > MAX_TREE_DEPTH)
        {
            return;
        }
        TreeNode node = DescribeElement(el, ref password);
        if (node != null)
        {
            nodes.Add(node);
        }
        AutomationElement child;
        try
        {
            child = TreeWalker.ControlViewWalker.GetFirstChild(el);
        }
        catch
        {
            return;
        }
        while (child != null)
        {
            WalkControlView(child, depth + 1, nodes, ref truncated, ref password);
            // Checking truncated after each child makes every level of the recursion unwind at
            // once, instead of continuing with its remaining siblings.
            if (truncated)
            {
                return;
            }
            try
            {
                child = TreeWalker.ControlViewWalker.GetNextSibling(child);
            }
            catch
            {
                break;
            }
        }
    }

    /// <summary>
    /// Builds one output node, or returns null when the element has no runtime id or any property
    /// read throws. The shared password flag is set before the runtime id check, so an element that
    /// is then dropped can still mark the tree as containing a password field.
    /// </summary>
    private static TreeNode DescribeElement(AutomationElement el, ref bool password)
    {
        try
        {
            string role = ControlRole(el);
            string name = el.Current.Name ?? "";
            string value = "";
            try
            {
                // Reads the value property without first asking for ValuePattern support. Any
                // non-null result is turned into text with ToString.
                object valueObject = el.GetCurrentPropertyValue(ValuePattern.ValueProperty);
                if (valueObject != null)
                {
                    value = valueObject.ToString();
                }
            }
            catch
            {
                // value stays "": a broken/unsupported provider pattern must
                // not abort the tree.
            }
            bool isPassword = false;
            object pw = el.GetCurrentPropertyValue(AutomationElement.IsPasswordProperty);
            if (pw is bool && (bool)pw)
            {
                isPassword = true;
                password = true;
            }
            string rid = RuntimeIdOf(el);
            if (rid.Length == 0)
            {
                return null;
            }
            // The bounding box is rounded to whole pixels to fill the frame array as [x, y, w, h].
            System.Windows.Rect br = el.Current.BoundingRectangle;
            return new TreeNode
            {
                Role = role,
                Name = name,
                Value = value,
                Focused = el.Current.HasKeyboardFocus,
                Enabled = el.Current.IsEnabled,
                Password = isPassword,
                Rid = rid,
                X = (int)Math.Round(br.X),
                Y = (int)Math.Round(br.Y),
                W = (int)Math.Round(br.Width),
                H = (int)Math.Round(br.Height),
            };
        }
        catch
        {
            // A provider fault or an access-denied vanished element is not a
            // node; the walk continues without it.
            return null;
        }
    }

    /// <summary>
    /// Returns the window title capped at MAX_TITLE characters, or "" when the window has no text
    /// or the read fails. Example: a 300-character title gets a 257-slot buffer, and GetWindowTextW
    /// copies at most 256 characters plus the terminator.
    /// </summary>
    private static string ReadTitle(IntPtr hWnd)
    {
        int textLength = GetWindowTextLengthW(hWnd);
        if (textLength <= 0)
        {
            return "";
        }
        StringBuilder buf = new StringBuilder(Math.Min(textLength, MAX_TITLE) + 1);
        if (GetWindowTextW(hWnd, buf, buf.Capacity) == 0)
        {
            return "";
        }
        return buf.ToString();
    }

    /// <summary>
    /// Class id passed to Type.GetTypeFromCLSID in VirtualDesktops to create the desktop manager.
    /// </summary>
    private static readonly Guid CLSID_VirtualDesktopManager = new Guid("aa509086-5ca9-4c25-8f95-589d3c07b48a");

    /// <summary>
    /// Hand-declared COM interface. Its methods must stay in this order to match the interface's
    /// method table. PreserveSig makes calls return the HRESULT instead of throwing on failure.
    /// Only IsWindowOnCurrentVirtualDesktop is called.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("a5cd92ff-29be-454c-8d04-d82879fb3f1b")]
    private interface IVirtualDesktopManager
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int IsWindowOnCurrentVirtualDesktop(IntPtr topLevelWindow, out int onCurrentDesktop);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetWindowDesktopId(IntPtr topLevelWindow, out Guid desktopId);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int MoveWindowToDesktop(IntPtr topLevelWindow, ref Guid desktopId);
    }

    /// <summary>
    /// Created at most once per process; stays null if creation failed.
    /// </summary>
    private static IVirtualDesktopManager virtualDesktops;
    /// <summary>
    /// Set before creation is attempted, so a failed creation is not retried on later windows in
    /// the same enumeration.
    /// </summary>
    private static bool virtualDesktopsResolved;

    private static IVirtualDesktopManager VirtualDesktops()
    {
        if (!virtualDesktopsResolved)
        {
            virtualDesktopsResolved = true;
            try
            {
                virtualDesktops = (IVirtualDesktopManager)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_VirtualDesktopManager));
            }
            catch
            {
                // An unresolvable manager means unknown desktop membership, which
                // the caller treats as unsafe to act on.
                virtualDesktops = null;
            }
        }
        return virtualDesktops;
    }

    /// <summary>
    /// Returns true when the window is on another virtual desktop and false when it is on the
    /// current one. It returns null when that cannot be determined: no manager, a nonzero HRESULT,
    /// or an exception.
    /// </summary>
    private static bool? IsOnAnotherDesktop(IntPtr hWnd)
    {
        IVirtualDesktopManager manager = VirtualDesktops();
        if (manager == null)
        {
            return null;
        }
        int onCurrent;
        try
        {
            if (manager.IsWindowOnCurrentVirtualDesktop(hWnd, out onCurrent) != 0)
            {
                return null;
            }
            return onCurrent == 0;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// EnumWindows visits top-level windows from the top of the Z order down, so the list comes out
    /// topmost first. Describe decides which windows are kept, and collection stops once
    /// MAX_WINDOWS have been accepted.
    /// </summary>
    private static List<WindowInfo> CollectWindows()
    {
        IntPtr foreground = GetForegroundWindow();
        List<WindowInfo> found = new List<WindowInfo>();
        // EnumWindows callbacks are one-shot, so the delegate stays reachable
        // for exactly the synchronous call and is otherwise collectable.
        EnumWindowsProc cb = delegate (IntPtr hWnd, IntPtr _) {
            // Returning false here ends EnumWindows, so no further windows are even examined.
            if (found.Count >= MAX_WINDOWS)
            {
                return false;
            }
            WindowInfo info = Describe(hWnd, foreground);
            if (info != null)
            {
                found.Add(info);
            }
            return true;
        };
        EnumWindows(cb, IntPtr.Zero);
        GC.KeepAlive(cb);
        return found;
    }

    /// <summary>
    /// Applies filters in order, returning null for any window that fails one: it must be visible,
    /// have no owner, not be a tool window, not be cloaked unless on another desktop, have a
    /// non-empty title, have readable bounds, and have an hwnd that fits in 53 bits. Whatever
    /// passes becomes a WindowInfo.
    /// </summary>
    private static WindowInfo Describe(IntPtr hWnd, IntPtr foreground)
    {
        if (!IsWindowVisible(hWnd))
        {
            return null;
        }
        if (GetWindow(hWnd, GW_OWNER) != IntPtr.Zero)
        {
            return null;
        }
        if ((GetWindowLong(hWnd, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0)
        {
            return null;
        }

        // DWM cloaking is how task-switched UWP windows and windows on other
        // virtual desktops hide while keeping WS_VISIBLE: a cloaked window never
        // becomes foreground (SetForegroundWindow denies it) no matter how often
        // it is re-asserted.  Cloaked-by-shell entries are kept only when the
        // window demonstrably lives on another desktop; if the desktop manager
        // cannot say otherwise, drop the entry rather than target hidden chrome.
        bool onOtherDesktop = false;
        int cloaked;
        // If the attribute cannot be read, the window is treated as not cloaked and stays a
        // candidate.
        if (DwmGetWindowAttribute(hWnd, DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0)
        {
            if ((cloaked & DWM_CLOAKED_SHELL) == 0)
            {
                return null;
            }
            bool? elsewhere = IsOnAnotherDesktop(hWnd);
            // Both false and null drop the window; only a definite true keeps it, marked as
            // otherDesktop.
            if (elsewhere != true)
            {
                return null;
            }
            onOtherDesktop = true;
        }

        int textLength = GetWindowTextLengthW(hWnd);
        // Windows without a title never appear in the listing.
        if (textLength <= 0)
        {
            return null;
        }
        StringBuilder buf = new StringBuilder(Math.Min(textLength, MAX_TITLE) + 1);
        if (GetWindowTextW(hWnd, buf, buf.Capacity) == 0)
        {
            return null;
        }
        RECT rect;
        // Visible DWM bounds exclude invisible resize margins on Windows 10/11.
        if (DwmGetWindowAttribute(hWnd, DWMWA_EXTENDED_FRAME_BOUNDS, out rect, Marshal.SizeOf(typeof(RECT))) != 0)
        {
            // Fallback when DWM bounds are unavailable. GetWindowRect's rectangle can include the
            // invisible resize margins.
            if (!GetWindowRect(hWnd, out rect))
            {
                return null;
            }
        }
        uint pid;
        GetWindowThreadProcessId(hWnd, out pid);
        long id = hWnd.ToInt64();
        // Drops any handle outside ±(2^53 − 1), so the decimal hwnd written to JSON stays exactly
        // representable as a JavaScript number on the Node side.
        if (id > (1L << 53) - 1 || id < -((1L << 53) - 1))
        {
            return null;
        }
        return new WindowInfo
        {
            Hwnd = id,
            Pid = pid,
            Process = ProcessName(pid),
            Title = buf.ToString(),
            X = rect.Left,
            Y = rect.Top,
            W = rect.Right - rect.Left,
            H = rect.Bottom - rect.Top,
            Minimized = IsIconic(hWnd),
            Frontmost = hWnd == foreground,
            OnOtherDesktop = onOtherDesktop,
        };
    }

    /// <summary>
    /// Returns "" when the process cannot be looked up, for example after it has exited, instead of
    /// failing the listing.
    /// </summary>
    private static string ProcessName(uint pid)
    {
        try
        {
            return Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Writes windows in collection order, topmost first. Process and title go through JsonString,
    /// so each is escaped and capped at 256 characters.
    /// </summary>
    private static string SerializeWindows(List<WindowInfo> windows)
    {
        StringBuilder sb = new StringBuilder(1024);
        sb.Append("{\"windows\":[");
        for (int i = 0; i < windows.Count; i++)
        {
            WindowInfo w = windows[i];
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append("{\"hwnd\":").Append(w.Hwnd)
              .Append(",\"pid\":").Append(w.Pid)
              .Append(",\"process\":").Append(JsonString(w.Process))
              .Append(",\"title\":").Append(JsonString(w.Title))
              .Append(",\"rect\":[").Append(w.X).Append(',').Append(w.Y).Append(',').Append(w.W).Append(',').Append(w.H).Append(']')
              .Append(",\"minimized\":").Append(w.Minimized ? "true" : "false")
              .Append(",\"frontmost\":").Append(w.Frontmost ? "true" : "false")
              .Append(",\"otherDesktop\":").Append(w.OnOtherDesktop ? "true" : "false")
              .Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// One entry of the tree output. Rid is the dotted runtime id and X, Y, W, H form the frame.
    /// </summary>
    private sealed class TreeNode
    {
        public string Role, Name, Value, Rid;
        public bool Focused, Enabled, Password;
        public int X, Y, W, H;
    }

    /// <summary>
    /// Builds the tree JSON. roles is a count per role; for example, three Buttons and one Edit
    /// give {"Button":3,"Edit":1}, with keys in Dictionary enumeration order. sample repeats the
    /// first 12 nodes, so those nodes appear in both arrays.
    /// </summary>
    private static string SerializeTree(long hwnd, string title, int ms, List<TreeNode> nodes, bool truncated, bool password)
    {
        Dictionary<string, int> roles = new Dictionary<string, int>();
        for (int i = 0; i < nodes.Count; i++)
        {
            string role = nodes[i].Role ?? "Unknown";
            int seen;
            roles.TryGetValue(role, out seen);
            roles[role] = seen + 1;
        }
        StringBuilder sb = new StringBuilder(2048);
        sb.Append("{\"hwnd\":").Append(hwnd)
          .Append(",\"title\":").Append(JsonString(title))
          .Append(",\"ms\":").Append(ms)
          .Append(",\"count\":").Append(nodes.Count)
          .Append(",\"truncated\":").Append(truncated ? "true" : "false")
          .Append(",\"password\":").Append(password ? "true" : "false")
          .Append(",\"roles\":{");
        bool first = true;
        foreach (KeyValuePair<string, int> kv in roles)
        {
            if (!first)
            {
                sb.Append(',');
            }
            first = false;
            sb.Append(JsonString(kv.Key)).Append(':').Append(kv.Value);
        }
        sb.Append("},\"nodes\":[");
        for (int i = 0; i < nodes.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            AppendTreeNode(sb, nodes[i]);
        }
        sb.Append("],\"sample\":[");
        int sampleCount = Math.Min(nodes.Count, MAX_TREE_SAMPLE);
        for (int i = 0; i < sampleCount; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            AppendTreeNode(sb, nodes[i]);
        }
        return sb.Append("]}").ToString();
    }

    /// <summary>
    /// One entry of the tabs output. Y is the rounded top edge of the tab's bounding rectangle.
    /// </summary>
    private sealed class TabInfo
    {
        public string Name;
        public bool Selected;
        public int Y;
    }

    /// <summary>
    /// Writes the tabs in the order TabsFromArgs collected them. Names are escaped and capped at
    /// 256 characters.
    /// </summary>
    private static string SerializeTabs(long hwnd, string title, int ms, List<TabInfo> tabs)
    {
        StringBuilder sb = new StringBuilder(512);
        sb.Append("{\"hwnd\":").Append(hwnd)
          .Append(",\"title\":").Append(JsonString(title))
          .Append(",\"ms\":").Append(ms)
          .Append(",\"tabs\":[");
        for (int i = 0; i < tabs.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }
            sb.Append("{\"name\":").Append(JsonString(tabs[i].Name ?? ""))
              .Append(",\"selected\":").Append(tabs[i].Selected ? "true" : "false")
              .Append(",\"y\":").Append(tabs[i].Y)
              .Append('}');
        }
        return sb.Append("]}").ToString();
    }

    /// <summary>
    /// Carries settle counters back from the worker thread. Observer is held only so it can be kept
    /// alive; it is never serialized.
    /// </summary>
    private sealed class SettleResult
    {
        public long Hwnd;
        public bool Settled, Changed, RegistrationFailed, Stormed;
        public int ElapsedMs, EventCount, StructureEvents, PropertyEvents, AutomationEvents;
        public SettleObserver Observer;
    }

    /// <summary>
    /// Field names here are the JSON keys the caller reads; the Observer reference is left out.
    /// </summary>
    private static string SerializeSettle(SettleResult result)
    {
        StringBuilder sb = new StringBuilder(MAX_TITLE);
        sb.Append("{\"hwnd\":").Append(result.Hwnd)
          .Append(",\"settled\":").Append(result.Settled ? "true" : "false")
          .Append(",\"elapsedMs\":").Append(result.ElapsedMs)
          .Append(",\"changed\":").Append(result.Changed ? "true" : "false")
          .Append(",\"eventCount\":").Append(result.EventCount)
          .Append(",\"structureEvents\":").Append(result.StructureEvents)
          .Append(",\"propertyEvents\":").Append(result.PropertyEvents)
          .Append(",\"automationEvents\":").Append(result.AutomationEvents)
          .Append(",\"registrationFailed\":").Append(result.RegistrationFailed ? "true" : "false")
          .Append(",\"stormed\":").Append(result.Stormed ? "true" : "false")
          .Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Counts UIA events for one settle run. Its fields are touched by UIA callback threads and the
    /// worker, and all of them are accessed through Interlocked. active gates new callbacks, and
    /// callbacksInFlight lets the worker wait for running ones to finish after Deactivate.
    /// </summary>
    private sealed class SettleObserver
    {
        private int eventCount;
        private int structureEvents;
        private int propertyEvents;
        private int automationEvents;
        private int stormed;
        private int callbacksInFlight;
        private long lastEventTicks;
        private int active = 1;

        /// <summary>
        /// Set on every counted event so the wait loop in ObserveSettle wakes and recomputes its
        /// deadlines.
        /// </summary>
        public readonly AutoResetEvent Signal = new AutoResetEvent(false);

        /// <summary>
        /// Seeding lastEventTicks with the start time makes the quiet clock run from the start when
        /// no event arrives.
        /// </summary>
        public SettleObserver(long startedTicks)
        {
            this.lastEventTicks = startedTicks;
        }

        /// <summary>
        /// CompareExchange with 0 and 0 is an atomic read: it writes only when the value is already
        /// 0, so the value never changes.
        /// </summary>
        public int EventCount { get { return Interlocked.CompareExchange(ref eventCount, 0, 0); } }
        public int StructureEvents { get { return Interlocked.CompareExchange(ref structureEvents, 0, 0); } }
        public int PropertyEvents { get { return Interlocked.CompareExchange(ref propertyEvents, 0, 0); } }
        public int AutomationEvents { get { return Interlocked.CompareExchange(ref automationEvents, 0, 0); } }
        public bool Stormed { get { return Interlocked.CompareExchange(ref stormed, 0, 0) != 0; } }
        public long LastEventTicks { get { return Interlocked.Read(ref lastEventTicks); } }

        /// <summary>
        /// Ignored after Deactivate. Otherwise it counts a structure event and resets the quiet
        /// clock; the finally block always balances the in-flight count taken by TryEnterCallback.
        /// </summary>
        public void OnStructureChanged(object sender, StructureChangedEventArgs args)
        {
            if (!TryEnterCallback())
            {
                return;
            }
            try
            {
                Interlocked.Increment(ref structureEvents);
                MarkEvent();
            }
            finally
            {
                Interlocked.Decrement(ref callbacksInFlight);
            }
        }

        /// <summary>
        /// Same gate and accounting as OnStructureChanged, but for the property changes listed in
        /// ObserveSettle.
        /// </summary>
        public void OnPropertyChanged(object sender, AutomationPropertyChangedEventArgs args)
        {
            if (!TryEnterCallback())
            {
                return;
            }
            try
            {
                Interlocked.Increment(ref propertyEvents);
                MarkEvent();
            }
            finally
            {
                Interlocked.Decrement(ref callbacksInFlight);
            }
        }

        /// <summary>
        /// Turns the gate off; callbacks that have already entered keep running until
        /// WaitForCallbacks sees them finish.
        /// </summary>
        public void Deactivate()
        {
            Interlocked.Exchange(ref active, 0);
        }

        /// <summary>
        /// Polls about every millisecond until no callback is running. It returns false if any are
        /// still running after timeoutMs.
        /// </summary>
        public bool WaitForCallbacks(int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (Interlocked.CompareExchange(ref callbacksInFlight, 0, 0) != 0)
            {
                if (sw.ElapsedMilliseconds >= timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>
        /// Increments in-flight and then checks active again. Either WaitForCallbacks sees this
        /// callback in flight, or the callback sees Deactivate's change and backs out. No callback
        /// can count an event after the worker has finished waiting.
        /// </summary>
        private bool TryEnterCallback()
        {
            if (Interlocked.CompareExchange(ref active, 1, 1) != 1)
            {
                return false;
            }

            Interlocked.Increment(ref callbacksInFlight);
            if (Interlocked.CompareExchange(ref active, 1, 1) == 1)
            {
                return true;
            }

            Interlocked.Decrement(ref callbacksInFlight);
            return false;
        }

        /// <summary>
        /// Counts an event, moves the quiet clock to now, and wakes the wait loop. The 2000th
        /// counted event sets stormed, and the loop exits on its next pass.
        /// </summary>
        private void MarkEvent()
        {
            int events = Interlocked.Increment(ref eventCount);
            Interlocked.Exchange(ref lastEventTicks, Stopwatch.GetTimestamp());
            if (events >= MAX_SETTLE_EVENTS)
            {
                Interlocked.Exchange(ref stormed, 1);
            }
            Signal.Set();
        }
    }

    /// <summary>
    /// Writes one node object. Role, name, value and rid are escaped and capped at 256 characters,
    /// and frame is [x, y, w, h].
    /// </summary>
    private static void AppendTreeNode(StringBuilder sb, TreeNode n)
    {
        sb.Append("{\"role\":").Append(JsonString(n.Role ?? ""))
          .Append(",\"name\":").Append(JsonString(n.Name ?? ""))
          .Append(",\"value\":").Append(JsonString(n.Value ?? ""))
          .Append(",\"focused\":").Append(n.Focused ? "true" : "false")
          .Append(",\"enabled\":").Append(n.Enabled ? "true" : "false")
          .Append(",\"password\":").Append(n.Password ? "true" : "false")
          .Append(",\"rid\":").Append(JsonString(n.Rid ?? ""))
          .Append(",\"frame\":[").Append(n.X).Append(',').Append(n.Y).Append(',').Append(n.W).Append(',').Append(n.H).Append("]}");
    }

    /// <summary>
    /// Every string except OCR text goes through here, so titles, names, values, rids and role keys
    /// are all capped at MAX_TITLE characters.
    /// </summary>
    private static string JsonString(string value)
    {
        return JsonEncode(value, MAX_TITLE);
    }

    // maxChars <= 0 disables truncation and keeps full-size text.
    private static string JsonEncode(string value, int maxChars)
    {
        // A null string is written as an empty JSON string rather than as null.
        if (value == null)
        {
            return "\"\"";
        }
        if (maxChars > 0 && value.Length > maxChars)
        {
            // Truncation counts UTF-16 units. A surrogate left alone at the cut is still escaped
            // below, so the output stays valid JSON.
            value = value.Substring(0, maxChars);
        }
        StringBuilder sb = new StringBuilder(value.Length + 2);
        sb.Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20 || (c >= 0xD800 && c <= 0xDFFF))
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4"));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    // ---------------------------------------------------------------- ocr

    private static int OcrFromArgs(string[] args)
    {
        // A missing or empty path fails before any thread is started.
        if (args.Length < 2 || String.IsNullOrEmpty(args[1]))
        {
            return Fail("path required");
        }
        string path = args[1];
        // Stays 1 unless the worker assigns a result. OcrOnMta and Fail both return the exit code
        // directly.
        int code = 1;
        Thread thread = new Thread(delegate() {
            // A failed WinRT call throws on this thread, where nothing else would catch it.
            try
            {
                code = OcrOnMta(path);
            }
            catch (Exception ex)
            {
                code = Fail(ex.GetType().Name + ": " + ex.Message);
            }
        });
        // WinRT OCR runs on this MTA thread. Join has no timeout, so the command waits for
        // recognition to finish.
        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        thread.Join();
        return code;
    }

    // Blocking wrapper over the callback-based IAsync* contract: waits for the
    // Completed handler, then reads the result synchronously.
    private static T AwaitOp<T>(IAsyncOperation<T> op)
    {
        using (ManualResetEvent evt = new ManualResetEvent(false))
        {
            // The handler only signals; the result is read on this thread after the wait.
            op.Completed = delegate(IAsyncOperation<T> operation, AsyncStatus status) { evt.Set(); };
            evt.WaitOne();
        }
        // Error or Canceled status becomes an exception, which the OCR thread's catch turns into a
        // stderr failure.
        if (op.Status != AsyncStatus.Completed)
        {
            throw new InvalidOperationException("WinRT async failed: " + op.Status);
        }
        return op.GetResults();
    }

    /// <summary>
    /// Opens the file through StorageFile, decodes it to a SoftwareBitmap, converts it to Bgra8 if
    /// the format is neither Bgra8 nor Gray8, recognizes the text, and serializes the lines. Each
    /// WinRT step is awaited by blocking in AwaitOp on this thread.
    /// </summary>
    private static int OcrOnMta(string path)
    {
        if (!File.Exists(path))
        {
            return Fail("file not found");
        }
        // Uses the first user-profile language the OCR engine supports. It is null when none is
        // supported, which fails the command.
        OcrEngine engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine == null)
        {
            return Fail("ocr engine unavailable");
        }
        StorageFile file = AwaitOp(StorageFile.GetFileFromPathAsync(path));
        Windows.Storage.Streams.IRandomAccessStream stream = AwaitOp(file.OpenAsync(FileAccessMode.Read));
        BitmapDecoder decoder = AwaitOp(BitmapDecoder.CreateAsync(stream));
        SoftwareBitmap bitmap = AwaitOp(decoder.GetSoftwareBitmapAsync());
        // The decoded bitmap holds its own pixels, so the file is closed here.
        stream.Dispose();
        // Only these two pixel formats are passed to the engine unchanged. Any other format is
        // converted to Bgra8, and the unconverted bitmap is disposed.
        if (bitmap.BitmapPixelFormat != BitmapPixelFormat.Bgra8 && bitmap.BitmapPixelFormat != BitmapPixelFormat.Gray8)
        {
            SoftwareBitmap decoded = bitmap;
            bitmap = SoftwareBitmap.Convert(decoded, BitmapPixelFormat.Bgra8);
            decoded.Dispose();
        }
        OcrResult result = AwaitOp(engine.RecognizeAsync(bitmap));
        // The reported w and h come from the bitmap given to the engine; conversion keeps the
        // dimensions.
        string json = SerializeOcr(bitmap.PixelWidth, bitmap.PixelHeight, result);
        bitmap.Dispose();
        return WriteStdout(json);
    }

    /// <summary>
    /// Joins each line's words with single spaces and unions their boxes. Example: word boxes
    /// (10,20,30,12) and (45,21,40,11) give maxX 85 and maxY 32, so the box is [10,20,75,12]. Lines
    /// with no words are skipped, and the text is not truncated.
    /// </summary>
    private static string SerializeOcr(int w, int h, OcrResult result)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"w\":").Append(w).Append(",\"h\":").Append(h).Append(",\"lines\":[");
        bool firstLine = true;
        foreach (OcrLine line in result.Lines)
        {
            double minX = Double.MaxValue, minY = Double.MaxValue, maxX = 0, maxY = 0;
            StringBuilder text = new StringBuilder();
            foreach (OcrWord word in line.Words)
            {
                if (text.Length > 0)
                {
                    text.Append(' ');
                }
                text.Append(word.Text);
                Windows.Foundation.Rect r = word.BoundingRect;
                if (r.X < minX) minX = r.X;
                if (r.Y < minY) minY = r.Y;
                if (r.X + r.Width > maxX) maxX = r.X + r.Width;
                if (r.Y + r.Height > maxY) maxY = r.Y + r.Height;
            }
            if (text.Length == 0)
            {
                continue;
            }
            if (!firstLine)
            {
                sb.Append(',');
            }
            firstLine = false;
            sb.Append("{\"text\":").Append(JsonEncode(text.ToString(), 0))
              .Append(",\"box\":[").Append((int)Math.Round(minX)).Append(',').Append((int)Math.Round(minY))
              .Append(',').Append((int)Math.Round(maxX - minX)).Append(',').Append((int)Math.Round(maxY - minY))
              .Append(']').Append(",\"conf\":1}");
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Prefixes the message, writes it to stderr, and returns 1 so callers can return it directly
    /// as the exit code.
    /// </summary>
    private static int Fail(string message)
    {
        Console.Error.WriteLine("[win-helper] " + message);
        return 1;
    }

    /// <summary>
    /// Writes UTF-8 without a byte order mark as raw bytes, bypassing the Console text encoding,
    /// with no trailing newline. It returns 0, the success exit code.
    /// </summary>
    private static int WriteStdout(string json)
    {
        byte[] bytes = new UTF8Encoding(false).GetBytes(json);
        using (Stream s = Console.OpenStandardOutput())
        {
            s.Write(bytes, 0, bytes.Length);
        }
        return 0;
    }
}
