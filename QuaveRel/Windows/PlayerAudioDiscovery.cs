/*
 * Combines audio session data with a map from each running process id to its parent id, built from
 * a Toolhelp process snapshot. PlaybackProcessMap then relates the sessions to the given player
 * windows. When the audio probe reports nothing available, its result is returned unchanged and no
 * snapshot is taken.
 */
using QuaveRel.Core;
using System.Runtime.InteropServices;

namespace QuaveRel.Windows;

public static class PlayerAudioDiscovery
{
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    private struct ProcessEntry{public uint Size,Usage,ProcessId;public nuint Heap;public uint Module,Threads,Parent;public int Priority;public uint Flags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]public string Exe;}
    [DllImport("kernel32.dll")] private static extern nint CreateToolhelp32Snapshot(uint flags,uint pid);
    [DllImport("kernel32.dll",EntryPoint="Process32FirstW",CharSet=CharSet.Unicode)] private static extern bool ProcessFirst(nint snapshot,ref ProcessEntry entry);
    [DllImport("kernel32.dll",EntryPoint="Process32NextW",CharSet=CharSet.Unicode)] private static extern bool ProcessNext(nint snapshot,ref ProcessEntry entry);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    public static PlaybackSnapshot Read(IReadOnlyList<WindowSnapshot> windows)
    {
        var raw=AudioSessionProbe.Read();if(!raw.Available)return raw;
        // If the snapshot can't be created, the parent map stays empty and mapping goes ahead with
        // it.
        Dictionary<int,int> results=new();nint snapshot=CreateToolhelp32Snapshot(2,0);
        // Size must be set before the first call, as the Toolhelp API requires.
        if(snapshot!=new nint(-1)){try{var entry=new ProcessEntry{Size=(uint)Marshal.SizeOf<ProcessEntry>(),Exe=""};
            // If a process id repeats, the last parent seen wins.
            if(ProcessFirst(snapshot,ref entry))do results[(int)entry.ProcessId]=(int)entry.Parent;while(ProcessNext(snapshot,ref entry));
        }finally{CloseHandle(snapshot);}}
        return PlaybackProcessMap.Map(raw,windows,results);
    }
}
