/*
 * Polls the companion app's window on a background thread through UI Automation. It finds the gift
 * message area once with a full-window scan, then re-reads only that cached node every few hundred
 * milliseconds. Step runs a state machine over shared fields: section, sectionWindow and
 * sectionSlice hold the cached node, while nextScan, scanBackoff and quietBackoff space out
 * rescans with doubling, capped delays. Parsed rows pass through a GiftTracker, whose new events
 * go to FeedWriter together with status strings. Dump runs the same locate-and-read path once for
 * diagnostics, masking nicknames, ids and image names.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using QuaveRel.Core;

namespace QuaveRel.Feed;

/// 直播伴侣的礼物读取。正在播时直播伴侣本来就开着，把它本来就显示着的礼物消息区读出来再切，不访问对方的内存、不抓包、不往它身上注入任何东西。
///
/// 读法：用系统自己的 UI 自动化去读窗口的可访问性树。先在整窗里搜出礼物消息区那一片（GiftLocate），之后只读那一小片；那一片读不出来或者长时间没有礼物，就放掉、退回到整窗搜一次。
///
/// 拿到的东西里有昵称、id 和图片名，日志里一律打码。
public sealed partial class CompanionGiftReader : IDisposable
{
    /// <summary>
    /// Wait used when the window is missing or a scan fails. It also caps each sleep before a
    /// pending rescan and bounds how long Dispose waits for the thread.
    /// </summary>
    public const int WaitMs = 3000;
    public const int NotLiveMs = 2000;
    public const int LiveMs = 400;
    /// <summary>
    /// The full-window scan backoff starts here and doubles after each miss, capped at ScanMaxMs:
    /// 5000, 10000, 20000, 40000, then 60000 for every later miss.
    /// </summary>
    public const int ScanFirstMs = 5000;
    public const int ScanMaxMs = 60000;
    /// 这么久读不到一条礼物就去整窗再搜一次。
    public const int QuietRescanMs = 20000;

    private readonly FeedWriter writer;
    private readonly Options options;
    private Thread? thread;
    /// <summary>
    /// Written by Dispose on the caller's thread and read by the loop thread, so it is volatile.
    /// </summary>
    private volatile bool stopping;

    /// 缓存的那个可访问性节点（礼物消息区）。
    private nint section;
    /// 那一片属于哪个窗口：直播伴侣关了再开是一个新的窗口。
    private nint sectionWindow;
    /// 这一片是不是按托底规则切出来的。
    private bool sectionSlice;
    /// 托底那一片读到礼物之后退回去整窗再找一次，只试一次。
    private bool narrowing;
    /// <summary>
    /// Set once the fallback slice has triggered its single rescan. It is cleared only when reading
    /// is switched off or the window disappears, so one window gets at most one narrowing retry.
    /// </summary>
    private bool narrowTried;
    /// <summary>
    /// Tick time before which no full-window scan may run; 0 means scan on the next Step.
    /// </summary>
    private long nextScan;
    /// <summary>
    /// Tick of the last poll that produced rows, a placeholder, or a fresh scan; it starts the
    /// quiet timer.
    /// </summary>
    private long lastRowsAt;
    /// <summary>
    /// Even while the cached window stays alive, Step searches for the window again once this is
    /// more than 5000 ms old.
    /// </summary>
    private long lastFindAt;

    /// <summary>
    /// Counters for the once-a-minute timing line that Stats writes to stderr. Only the reading
    /// thread touches them.
    /// </summary>
    private long polls;
    private long pollMsSum;
    private long pollMsMax;
    private long scans;
    private long scanMsMax;
    private long sent;
    private long lastStatsAt;
    /// <summary>
    /// Step feeds every parsed batch to Push and forwards what it yields. Right after a fresh,
    /// non-narrowing scan it calls Rebase instead.
    /// </summary>
    private readonly GiftTracker tracker = new();
    private long scanBackoff = ScanFirstMs;
    /// <summary>
    /// Delay before a full rescan after a quiet drop. It doubles each time up to 300000 ms and
    /// resets to QuietRescanMs as soon as a poll returns rows.
    /// </summary>
    private long quietBackoff = QuietRescanMs;

    public CompanionGiftReader(FeedWriter writer, Options options)
    {
        this.writer = writer;
        this.options = options;
    }

    public void Start()
    {
        // A background thread, so a reader that is still running does not keep the process alive.
        thread = new Thread(Loop) { IsBackground = true, Name = "伴侣礼物" };
        thread.Start();
    }

    public void Dispose()
    {
        // Only signals the loop; Drop then runs on the reading thread in Loop's finally. Join
        // gives up after WaitMs, and any exception from it is swallowed.
        stopping = true;
        try { thread?.Join(WaitMs); } catch (Exception) { }
    }

    private void Loop()
    {
        try
        {
            // Uia keeps its automation objects per thread, so Init must run here on the reading
            // thread, not in Start.
            if (!Uia.Init())
            {
                writer.GiftStatus("error", "系统的 UI 自动化用不了，读不了直播伴侣礼物");
                return;
            }
            while (!stopping)
            {
                int wait = Step();
                // Sleeps in slices of at most 100 ms so a stop request is noticed quickly; a wait
                // of 250 becomes 100, 100, then 50.
                for (int t = 0; t < wait && !stopping; t += 100) Thread.Sleep(Math.Min(100, wait - t));
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the reader for good. Only the exception type name goes into the
            // status text.
            writer.GiftStatus("error", "读直播伴侣礼物出错，已停：" + ex.GetType().Name);
        }
        finally
        {
            Drop();
        }
    }

    private void Drop()
    {
        // Balances the AddRef taken in Scan when the section was kept.
        if (section != 0) Uia.Release(section);
        section = 0;
        sectionWindow = 0;
        sectionSlice = false;
    }

    private int Step()
    {
        long now = Environment.TickCount64;
        // Switching off clears all search state and resets the backoff, so switching back on scans
        // at once.
        if (!GiftSwitch.Enabled)
        {
            Drop();
            narrowing = narrowTried = false;
            nextScan = 0;
            scanBackoff = ScanFirstMs;
            writer.GiftStatus("off", "读礼物已关");
            return 1000;
        }

        /// 缓存的节点只在它那扇窗里有效，窗还在就先用它，每隔一阵再重新找一次窗口。
        nint hwnd = (section != 0 && Windows.Alive(sectionWindow) && now - lastFindAt < 5000) ? sectionWindow : 0;
        // A different window found here makes the check below drop the old section.
        if (hwnd == 0)
        {
            hwnd = Windows.Find(options.Process, options.Title);
            lastFindAt = now;
        }
        if (hwnd == 0)
        {
            Drop();
            narrowing = narrowTried = false;
            scanBackoff = ScanFirstMs;
            nextScan = 0;
            writer.GiftStatus("waiting", "直播伴侣没开");
            return WaitMs;
        }
        if (section != 0 && sectionWindow != hwnd) Drop();

        if (section == 0)
        {
            // Still inside the backoff period: sleep until nextScan, but never longer than WaitMs,
            // so the switch and window checks keep running.
            if (now < nextScan) return (int)Math.Min(WaitMs, nextScan - now);
            var sw = Stopwatch.StartNew();
            var found = Scan(hwnd, out var firstRows);
            scans++;
            scanMsMax = Math.Max(scanMsMax, sw.ElapsedMilliseconds);
            if (found is null)
            {
                narrowing = false;
                // Backoff before the next full scan. The sequence of delays is 5000, 10000, 20000
                // and so on, up to ScanMaxMs.
                nextScan = now + scanBackoff;
                scanBackoff = Math.Min(ScanMaxMs, scanBackoff * 2);
                writer.GiftStatus("notlive", "直播伴侣开着，还没找到礼物消息那一栏（没登录或界面不对）");
                return WaitMs;
            }
            // This scan is the single retry after the fallback slice saw gifts. Its rows go
            // through Push rather than Rebase, so gifts that appeared since the slice poll are
            // still emitted.
            if (narrowing)
            {
                narrowing = false;
                foreach (var ev in tracker.Push(firstRows, now)) { writer.Gift(ev); sent++; }
            }
            else
            {
                /// 刚找到的那一片里已经有的行当作基准。
                tracker.Rebase(firstRows);
            }
            // Restarts the quiet timer from the moment the section was found, and clears the scan
            // backoff.
            lastRowsAt = now;
            scanBackoff = ScanFirstMs;
        }

        var poll = Stopwatch.StartNew();
        var root = Uia.Tree(section, false, 4000, out var discarded);
        var pollMs = poll.ElapsedMilliseconds;
        // A failed read means the cached node is stale. nextScan = now makes the next Step, 200 ms
        // later, rescan immediately.
        if (root is null)
        {
            Drop();
            nextScan = now;
            return 200;
        }
        polls++;
        pollMsSum += pollMs;
        pollMsMax = Math.Max(pollMsMax, pollMs);
        Stats(now);

        var rows = Parse(root, sectionSlice);
        // The placeholder check is made only when no rows were parsed.
        if (rows.Count == 0 && GiftLocate.ShowsPlaceholder(root))
        {
            /// 没开播的时候那一片里放着占位字。
            tracker.Push(Array.Empty<GiftRow>(), now);
            writer.GiftStatus("notlive", "直播伴侣开着，还没开播（或本场还没人送礼）");
            // Refreshed so that a long not-live period does not trigger a quiet drop as soon as it
            // ends.
            lastRowsAt = now;
            return NotLiveMs;
        }
        // Any row resets both the quiet timer and its backoff. A fallback slice is never dropped
        // for being quiet; only the non-slice section is.
        if (rows.Count > 0) { lastRowsAt = now; quietBackoff = QuietRescanMs; }
        else if (!sectionSlice && now - lastRowsAt > QuietRescanMs)
        {
            /// 这么久一行也没有，放掉这一片，过一阵再整窗找。
            Drop();
            nextScan = now + quietBackoff;
            // Successive quiet drops wait 20000, 40000, 80000, 160000, then 300000 ms.
            quietBackoff = Math.Min(300_000, quietBackoff * 2);
            lastRowsAt = now;
            return WaitMs;
        }
        foreach (var ev in tracker.Push(rows, now)) { writer.Gift(ev); sent++; }
        writer.GiftStatus("live", "在读直播伴侣礼物");
        // The first time a fallback slice yields rows, drop it and rescan right away with
        // narrowing set. The Push above has already sent that slice's events.
        if (sectionSlice && rows.Count > 0 && !narrowTried)
        {
            /// 托底那一片不一定是礼物消息那一片，读到礼物之后再整窗找一次。
            narrowTried = true;
            Drop();
            narrowing = true;
            nextScan = 0;
        }
        return LiveMs;
    }

    /// 整窗里找一遍礼物消息区那一片，找到了就留下那一片的节点，并切出当前的行。
    private GiftLocate.Found? Scan(nint hwnd, out List<GiftRow> rows)
    {
        // rows is always assigned and stays empty on every failure path.
        rows = new List<GiftRow>();
        nint root = Uia.FromHandle(hwnd);
        if (root == 0) return null;
        // Tree fills pinned. The finally releases every pinned node, including the one kept, which
        // is why the kept section gets its own AddRef.
        var pinned = new List<nint>();
        try
        {
            var tree = Uia.Tree(root, true, 8000, out pinned);
            if (tree is null) return null;
            var found = GiftLocate.Find(tree, options.Names);
            if (found is null) return null;
            int id = found.Section.Id;
            // Section.Id indexes the pinned list. An out-of-range id or a zero entry means there
            // is no live node to keep.
            if (id < 0 || id >= pinned.Count || pinned[id] == 0) return null;
            section = pinned[id];
            Uia.AddRef(section);
            sectionWindow = hwnd;
            sectionSlice = found.Slice;
            // Cuts rows from the scanned tree, not from a second read, so the first rows match the
            // tree the section was found in.
            rows = Parse(found.Section, found.Slice);
            return found;
        }
        finally
        {
            foreach (nint pin in pinned) Uia.Release(pin);
            Uia.Release(root);
        }
    }

    private List<GiftRow> Parse(GiftNode sectionTree, bool slice)
    {
        var list = new List<GiftRow>();
        // Rows that GiftParser cannot recognise return null and are dropped.
        foreach (var (texts, images) in GiftLocate.Rows(sectionTree, options.Names, slice))
        {
            var row = GiftParser.Parse(texts, images, options.Names);
            if (row is not null) list.Add(row);
        }
        return list;
    }

    private void Stats(long now)
    {
        // Prints at most once every 60 s. lastStatsAt starts at 0, so the first call prints.
        if (now - lastStatsAt < 60_000) return;
        lastStatsAt = now;
        Console.Error.WriteLine($"伴侣礼物：读礼物区 {polls} 次，平均 {(polls > 0 ? pollMsSum / polls : 0)} 毫秒、最多 {pollMsMax} 毫秒；整窗扫 {scans} 次、最多 {scanMsMax} 毫秒；发出 {sent} 条");
    }

    /// 读一次看看：找得到窗口就扫整窗、猜出礼物消息区那一片，再只读那一片几次计时。昵称、id 和图片名一律打码。
    public static void Dump(Options options, TextWriter output, int polls = 10, bool all = false)
    {
        if (!Uia.Init())
        {
            output.WriteLine("UI 自动化用不了");
            return;
        }
        nint hwnd = Windows.Find(options.Process, options.Title);
        output.WriteLine($"进程 {options.Process}{(options.Title is null ? "" : $" 标题含 {options.Title}")}：窗口 {(hwnd != 0 ? $"0x{hwnd:x}" : "没找到")}");
        // Lists every candidate window, even when none passes Find's size check.
        foreach (var w in Windows.List(options.Process)) output.WriteLine("  " + w);
        if (hwnd == 0) return;

        nint root = Uia.FromHandle(hwnd);
        if (root == 0) { output.WriteLine("ElementFromHandle 失败"); return; }
        var pinned = new List<nint>();
        try
        {
            var sw = Stopwatch.StartNew();
            var tree = Uia.Tree(root, true, 8000, out pinned);
            output.WriteLine($"整窗扫：{sw.ElapsedMilliseconds} 毫秒，{(tree is not null ? tree.Walk().Count() + " 个节点" : "失败")}");
            if (tree is null) return;
            if (all)
            {
                output.WriteLine("--- 整窗结构（打码）");
                output.Write(GiftShape.Describe(tree, options.Names, 4000));
            }

            var found = GiftLocate.Find(tree, options.Names);
            if (found is null)
            {
                /// 直播伴侣的界面是异步长出来的，刚启动的时候可能还没画完。先扫一次、等一下、再扫一次，别一上来就下结论。
                foreach (nint p in pinned) Uia.Release(p);
                // Cleared after release so that the finally block does not release the first
                // scan's nodes a second time.
                pinned.Clear();
                Thread.Sleep(1500);
                sw.Restart();
                tree = Uia.Tree(root, true, 8000, out pinned);
                output.WriteLine($"再扫一次：{sw.ElapsedMilliseconds} 毫秒，{(tree is not null ? tree.Walk().Count() + " 个节点" : "失败")}");
                if (tree is null) return;
                if (all)
                {
                    output.WriteLine("--- 整窗结构（再扫，打码）");
                    output.Write(GiftShape.Describe(tree, options.Names, 4000));
                }
                found = GiftLocate.Find(tree, options.Names);
            }
            if (found is null)
            {
                output.WriteLine("没找到礼物区。带“礼物”二字的节点：");
                // Shows at most 20 nodes, with masked names, to help see why locating failed.
                foreach (var n in tree.Walk().Where(n => n.Name.Contains("礼物", StringComparison.Ordinal)).Take(20))
                    output.WriteLine($"  {n.Type} {GiftShape.Mask(n.Name, options.Names)}");
                return;
            }
            output.WriteLine($"礼物区：按 {found.How} 找到，子树 {found.Section.Walk().Count()} 个节点，{(GiftLocate.ShowsPlaceholder(found.Section) ? "有占位字（没开播）" : "没有占位字")}");
            output.WriteLine("--- 礼物区结构（打码）");
            output.Write(GiftShape.Describe(found.Section, options.Names, 300));
            var rows = GiftLocate.Rows(found.Section, options.Names, found.Slice);
            output.WriteLine($"--- 切出 {rows.Count} 行");
            // Parses and prints only the first 30 rows.
            foreach (var (texts, images) in rows.Take(30))
            {
                var row = GiftParser.Parse(texts, images, options.Names);
                output.WriteLine($"  {(row is not null ? $"昵称 {GiftShape.Mask(row.User, null)}｜礼物 {row.GiftName}｜×{row.Count}{(row.GiftId is int giftId ? $"｜id {giftId}" : "")}" : "认不出")}  ← {GiftShape.Mask(string.Join(" ", texts), options.Names)}{(images.Count > 0 ? "  图：" + string.Join("/", images.Select(i => GiftShape.Mask(i, options.Names))) : "")}");
            }
            /// 再只读礼物区那一片几次，计时。
            int id = found.Section.Id;
            // Timing reads reuse the scan's pinned node directly without AddRef. This works
            // because pinned is released only in the finally.
            if (id >= pinned.Count || pinned[id] == 0) return;
            var samples = new List<long>();
            for (int i = 0; i < polls; i++)
            {
                var poll = Stopwatch.StartNew();
                var read = Uia.Tree(pinned[id], false, 4000, out var d);
                samples.Add(poll.ElapsedMilliseconds);
                if (read is null) { output.WriteLine("再读礼物区失败"); break; }
                // Waits LiveMs between reads, the same spacing as live polling.
                Thread.Sleep(LiveMs);
            }
            if (samples.Count > 0) output.WriteLine($"只读礼物区 {samples.Count} 次：平均 {samples.Average():0} 毫秒、最多 {samples.Max()} 毫秒");
        }
        finally
        {
            foreach (nint p in pinned) Uia.Release(p);
            Uia.Release(root);
        }
    }

    /// 读哪个进程、窗口标题要含什么、礼物名表。
    public sealed record Options(string Process = "直播伴侣", string? Title = null, GiftNames? Names = null);

    /// 找直播伴侣的窗口。扫进程名下面所有可见的 Chrome_WidgetWin_1，挑面积最大的。
    /// 给了标题就只要标题里含它的那些，还是挑面积最大的。
    internal static class Windows
    {
        /// <summary>
        /// Picks the largest matching window. Anything under 40000 square pixels, for example
        /// 200×200, yields 0.
        /// </summary>
        public static nint Find(string process, string? title)
        {
            var all = All(process, title);
            var win = all.OrderByDescending(x => x.Area).FirstOrDefault();
            /// 面积太小的不算。
            return win is not null && win.Area >= 40_000 ? win.Hwnd : 0;
        }

        /// 句柄还是不是一扇活着、可见的窗口。
        public static bool Alive(nint hwnd) => hwnd != 0 && IsWindow(hwnd) && IsWindowVisible(hwnd);

        public static IEnumerable<string> List(string process) =>
            All(process, null).Select(w => w.ToString());

        private sealed record Win(nint Hwnd, string Title, string Class, long Area, bool Iconic)
        {
            /// <summary>
            /// Prints only the title's length, never its text.
            /// </summary>
            public override string ToString() => $"0x{Hwnd:x} {Class} 面积 {Area}{(Iconic ? " 最小化" : "")} 标题 {Title.Length} 字";
        }

        private static List<Win> All(string process, string? title)
        {
            var pids = new HashSet<uint>();
            // Each Process object is disposed right after its id is taken.
            foreach (var p in Process.GetProcessesByName(process)) { pids.Add((uint)p.Id); p.Dispose(); }
            var list = new List<Win>();
            if (pids.Count == 0) return list;
            EnumWindows((hwnd, _) =>
            {
                GetWindowThreadProcessId(hwnd, out uint pid);
                // Returning true keeps EnumWindows going, so non-matching windows are skipped, not
                // treated as a stop.
                if (!pids.Contains(pid) || !IsWindowVisible(hwnd)) return true;
                var cls = new System.Text.StringBuilder(64); GetClassName(hwnd, cls, cls.Capacity);
                // Only top-level windows of this exact class are candidates.
                if (cls.ToString() != "Chrome_WidgetWin_1") return true;
                var sb = new System.Text.StringBuilder(256); GetWindowText(hwnd, sb, sb.Capacity);
                if (title is not null && !sb.ToString().Contains(title, StringComparison.Ordinal)) return true;
                bool iconic = IsIconic(hwnd);
                Rect r;
                if (iconic)
                {
                    /// 最小化的窗口 GetWindowRect 给的是 -32000，改用还原后的位置算面积。
                    var wp = new Placement { Length = Marshal.SizeOf<Placement>() };
                    // Length must hold the struct size before this call. Normal is then the
                    // restored rectangle.
                    GetWindowPlacement(hwnd, ref wp);
                    r = wp.Normal;
                }
                else GetWindowRect(hwnd, out r);
                // Negative sizes are clamped to 0, and the area is multiplied as long, so large
                // rectangles cannot overflow int.
                int w = Math.Max(0, r.R - r.L), h = Math.Max(0, r.B - r.T);
                list.Add(new Win(hwnd, sb.ToString(), cls.ToString(), (long)w * h, iconic));
                return true;
            }, 0);
            return list;
        }

        private delegate bool EnumProc(nint hwnd, nint data);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, nint data);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
        [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
        [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect rect);
        [DllImport("user32.dll")] private static extern bool GetWindowPlacement(nint hwnd, ref Placement placement);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(nint hwnd, System.Text.StringBuilder text, int count);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hwnd, System.Text.StringBuilder text, int count);

        private struct Rect { public int L, T, R, B; }
        /// <summary>
        /// Mirrors the Win32 placement layout field for field, ending with the restored rectangle.
        /// </summary>
        private struct Placement { public int Length, Flags, Show, MinX, MinY, MaxX, MaxY; public Rect Normal; }
    }

    /// UI 自动化的瘦封装：从窗口句柄读对象、读一棵子树。
    internal static partial class Uia
    {
        private static readonly Guid Clsid = new("ff48dba4-60ef-4201-aa87-54103eef594e");
        private static readonly Guid Iid = new("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee");
        private const int NameId = 30005, ControlTypeId = 30003, ClassNameId = 30012;
        private const int TreeScopeSubtree = 7;
        private const int CtButton = 50000, CtEdit = 50004, CtHyperlink = 50005, CtImage = 50006, CtText = 50020;

        [ThreadStatic] private static nint automation;
        /// 整窗扫用的读取请求。
        [ThreadStatic] private static nint fullRequest;
        /// 在线时反复读礼物区用的读取请求。
        [ThreadStatic] private static nint pollRequest;

        /// <summary>
        /// Returns immediately after the first successful creation. Because automation is
        /// ThreadStatic, every thread that calls Init gets its own instance and request objects.
        /// </summary>
        public static bool Init()
        {
            if (automation != 0) return true;
            // A coinit value of 0 asks for the multithreaded apartment. The result is not checked.
            CoInitializeEx(0, 0);
            // Context 1 requests an in-process server. On failure automation is reset to 0, so a
            // later Init tries again.
            if (CoCreateInstance(in Clsid, 0, 1, in Iid, out automation) < 0 || automation == 0) { automation = 0; return false; }
            fullRequest = Request(full: true);
            pollRequest = Request(full: false);
            return fullRequest != 0 && pollRequest != 0;
        }

        /// COM 对象第一个字段是虚表指针，返回虚表第 index 个槽上的函数地址。
        private static unsafe nint Slot(nint com, int index) => ((nint*)*(nint*)com)[index];

        /// <summary>
        /// A 24-byte VARIANT: the type tag is at offset 0, and Ptr and Int overlap at offset 8 as
        /// the payload.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 24)] private struct Variant { [FieldOffset(0)] public ushort Type; [FieldOffset(8)] public nint Ptr; [FieldOffset(8)] public int Int; }
        [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint reserved, uint coinit);
        [DllImport("ole32.dll")] private static extern int CoCreateInstance(in Guid clsid, nint outer, int context, in Guid iid, out nint instance);
        [DllImport("oleaut32.dll")] private static extern unsafe int VariantClear(Variant* v);
    }
}
