/*
 * Walks every top-level window and keeps the visible, non-minimized ones that a player profile
 * recognizes. Each is returned as a snapshot carrying its size, title, class, process name,
 * product name, process id and DPI. Process details are looked up once per process id within a
 * call, while product names go through a cache shared across calls. Each call also publishes a
 * record of its counts and of the enumeration result, which LastDiagnostic reads without a lock.
 */
using QuaveRel.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaveRel.Windows;

public static class WindowDiscovery
{
    private static long calls;
    /// <summary>
    /// Holds the counts from the latest Enumerate call; it is replaced whole by Volatile.Write, so
    /// readers always get a complete record.
    /// </summary>
    private static WindowDiscoveryDiagnostic last = WindowDiscoveryDiagnostic.Empty;
    private static readonly ProcessProductCache products = new();
    [DllImport("user32.dll",SetLastError=true)]
    private static extern bool EnumWindows(EnumProc callback,nint data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd,out Rect rect);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd,out uint pid);
    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetWindowText(nint hwnd,StringBuilder text,int count);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetClassName(nint hwnd,StringBuilder text,int count);
    [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd,int index);
    private delegate bool EnumProc(nint hwnd,nint data);
    private struct Rect { public int Left,Top,Right,Bottom; }
    public static WindowDiscoveryDiagnostic LastDiagnostic=>Volatile.Read(ref last);
    public static IReadOnlyList<WindowSnapshot> Enumerate()
    {
        List<WindowSnapshot> result=new();
        // A per-call cache keyed by process id, so several windows of one process open that
        // process only once.
        Dictionary<uint,(string exe,string product)> processes=new();
        int enumerated=0,visible=0,failures=0;
        bool ok=EnumWindows((hwnd,_)=>{
            enumerated++;
            // Returning true keeps EnumWindows going; hidden windows, minimized windows and
            // windows whose rect can't be read are skipped before any process lookup.
            if(!IsWindowVisible(hwnd)||IsIconic(hwnd)||!GetWindowRect(hwnd,out var r))return true;
            visible++;
            GetWindowThreadProcessId(hwnd,out uint pid);
            try{
                if(!processes.TryGetValue(pid,out var p)){
                    using var process=Process.GetProcessById((int)pid);
                    string exe=process.ProcessName;
                    ProcessMetadataIdentity? meta=null;
                    // If the start time can't be read, meta stays null and the product lookup gets
                    // no identity.
                    try{meta=new ProcessMetadataIdentity((int)pid,exe,process.StartTime.ToUniversalTime().Ticks);}catch(System.ComponentModel.Win32Exception){}
                    p=(exe,products.Read(meta,Environment.TickCount64,()=>{
                        try{return new ProcessProductRead(true,process.MainModule?.FileVersionInfo.ProductName??"");}
                        catch(System.ComponentModel.Win32Exception){return new ProcessProductRead(false,"");}
                    }));
                    processes[pid]=p;
                }
                StringBuilder t=new(512),c=new(256);GetWindowText(hwnd,t,t.Capacity);GetClassName(hwnd,c,c.Capacity);
                // Size comes from the outer rect, e.g. Left 100 and Right 740 give a width of 640.
                var w=new WindowSnapshot(hwnd,p.exe,p.product,t.ToString(),c.ToString(),r.Right-r.Left,r.Bottom-r.Top,true,false,
                    (GetWindowLongPtr(hwnd,-20).ToInt64()&0x00080000L)!=0,(int)pid,(int)GetDpiForWindow(hwnd));
                // Any of the three exceptions caught below, such as GetProcessById failing for a
                // process that has already exited, drops only this window and adds one to
                // failures.
                if(PlayerProfiles.Match(w)!=null)result.Add(w);
            }catch(ArgumentException){failures++;}catch(InvalidOperationException){failures++;}
            catch(System.ComponentModel.Win32Exception){failures++;}
            return true;
        },0);
        // The last-error code is read only when EnumWindows itself reported failure, otherwise
        // zero is stored.
        int error=ok?0:Marshal.GetLastWin32Error();
        Volatile.Write(ref last,new(Interlocked.Increment(ref calls),enumerated,visible,failures,result.Count,ok,error));
        return result;
    }
    public static int ForegroundProcessId(){GetWindowThreadProcessId(GetForegroundWindow(),out uint pid);return (int)pid;}
}
