/*
 * Captures one window's pixels, preferring a Windows.Graphics.Capture session that writes each
 * arriving frame into a shared slot. If setup fails in a way CaptureFallback allows, it falls back
 * to a visible-region capture, plus an isolated-window client when a process id is given. The
 * constructor builds the capture item, Direct3D device, frame pool and session in order, tagging
 * each step with a NativeOperation so a failure names its stage. Callers poll TakeLatest and read
 * Method and Error to see which path is active. Dispose waits for any frame in progress before
 * releasing native objects.
 */
using QuaveRel.Core;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using WinRT;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace QuaveRel.Windows;

public sealed class WindowCapture:IDisposable
{
    private readonly GraphicsCaptureItem item;private readonly IDirect3DDevice device;private readonly Direct3D11CaptureFramePool pool;
    private readonly GraphicsCaptureSession session;private readonly ResourceCleanup resources;private readonly VisibleRegionCapture? visibleRegion;
    private readonly IsolatedWindowClient? isolated;private readonly bool isolatedOnly;private readonly object sync=new();
    /// <summary>
    /// latest holds the newest converted frame until TakeLatest takes it; busy is 1 while
    /// FrameArrived runs, which drops overlapping frames and lets Dispose wait for the handler.
    /// </summary>
    private CapturedPixels? latest;private int busy;private volatile bool disposed;private long lastFrame;
    private string error="";private SizeInt32 poolSize;
    private readonly Action<Exception>? reportFault;
    [DllImport("combase.dll",CharSet=CharSet.Unicode)] private static extern int WindowsCreateString(string value,int length,out nint handle);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(nint handle);
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(nint name,ref Guid iid,out nint factory);
    [DllImport("d3d11.dll")] private static extern int D3D11CreateDevice(nint adapter,int driver,nint software,uint flags,nint levels,uint count,uint sdk,out nint device,out int level,out nint context);
    [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgi,out nint device);
    public WindowCapture(nint hwnd,Action<Exception>? reportFault=null,int expectedProcessId=0,bool isolatedOnly=false)
    {
        this.reportFault=reportFault;this.isolatedOnly=isolatedOnly;resources=new(reportFault);
        // operation is advanced before each native step so the catch below knows which stage
        // threw.
        NativeOperation operation=NativeOperation.None;
        // Isolated-only mode skips every capture API and leaves the capture fields null.
        if(isolatedOnly){isolated=new(hwnd,expectedProcessId);return;}
        try{
            if(!GraphicsCaptureSession.IsSupported())throw new NotSupportedException("当前Windows不支持窗口捕获，请使用Windows 10 2004及以上版本。");
            operation=NativeOperation.CaptureItemFactory;
            // The class name is wrapped in an HSTRING for RoGetActivationFactory and is deleted in
            // the finally below whatever happens.
            Marshal.ThrowExceptionForHR(WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem","Windows.Graphics.Capture.GraphicsCaptureItem".Length,out var activation));
            Guid iid=new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");nint factory=0;
            try{
                Marshal.ThrowExceptionForHR(RoGetActivationFactory(activation,ref iid,out factory));operation=NativeOperation.CaptureItemCreate;
                // The local ABI reference is released in the finally once the projected item has
                // been made from it.
                nint abi=CaptureItemAbi.CreateForWindow(factory,hwnd);
                try{
                    operation=NativeOperation.CaptureItemProjection;
                    item=GraphicsCaptureItem.FromAbi(abi);
                }finally{Marshal.Release(abi);}
            }finally{if(factory!=0)Marshal.Release(factory);WindowsDeleteString(activation);}
            operation=NativeOperation.CaptureDeviceCreate;uint flags=0x20;
            // The device is first requested with one driver type; if that fails, partial outputs
            // are released and a second type is tried, and only that second result is checked.
            int create=D3D11CreateDevice(0,1,0,flags,0,0,7,out var native,out _,out var context);
            if(create<0){Release(ref native,ref context);create=D3D11CreateDevice(0,5,0,flags,0,0,7,out native,out _,out context);}
            Guid dxgiId=new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");nint dxgi=0,winrtDevice=0;
            try{
                // The D3D11 device becomes a WinRT IDirect3DDevice through its DXGI interface; the
                // raw pointers are released in the finally, so only the projected device remains,
                // owned by resources.
                Marshal.ThrowExceptionForHR(create);Marshal.ThrowExceptionForHR(Marshal.QueryInterface(native,in dxgiId,out dxgi));Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi,out winrtDevice));
                operation=NativeOperation.CaptureDeviceProjection;
                device=resources.Own(MarshalInterface<IDirect3DDevice>.FromAbi(winrtDevice));
            }finally{if(winrtDevice!=0)Marshal.Release(winrtDevice);if(dxgi!=0)Marshal.Release(dxgi);Release(ref native,ref context);}
            operation=NativeOperation.CaptureFramePoolCreate;poolSize=item.Size;
            // The pool holds two buffers sized to the window as it is now; FrameArrived recreates
            // it when the content size changes.
            pool=resources.Own(Direct3D11CaptureFramePool.CreateFreeThreaded(device,DirectXPixelFormat.B8G8R8A8UIntNormalized,2,poolSize));
            // Each event subscription is registered with resources so that cleanup unhooks it.
            pool.FrameArrived+=FrameArrived;resources.Add(()=>pool.FrameArrived-=FrameArrived);
            operation=NativeOperation.CaptureSessionCreate;
            session=resources.Own(pool.CreateCaptureSession(item));session.IsCursorCaptureEnabled=false;
            item.Closed+=ItemClosed;resources.Add(()=>item.Closed-=ItemClosed);
            // Capture starts last, so handlers fire only once the pool, session and close hook all
            // exist.
            operation=NativeOperation.CaptureSessionStart;session.StartCapture();
        }catch(Exception ex){
            // When fallback isn't allowed, everything is disposed and the error is rethrown
            // wrapped with its stage, except OutOfMemoryException, which passes through unchanged.
            if(!CaptureFallback.Allowed(operation,ex)){
                Dispose();
                if(ex is OutOfMemoryException)throw;
                throw new NativeInteropException(operation,ex);
            }
            // Otherwise the partly built capture objects are released and the fallback path is
            // built; the original failure is reported, not thrown.
            resources.Dispose();
            try{
                visibleRegion=new(hwnd,new NativeVisibleDesktop(),expectedProcessId);
                if(expectedProcessId>0)isolated=new(hwnd,expectedProcessId);
                ReportFault(new NativeInteropException(operation,ex));
            }
            catch(Exception fallbackException){
                Dispose();
                if(fallbackException is OutOfMemoryException)throw;
                throw new NativeInteropException(NativeOperation.VisibleWindowProbe,fallbackException);
            }
        }
    }
    [ComImport,Guid("905A0FEF-BC53-11DF-8C49-001E4FC686DA"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IBufferByteAccess{void Buffer(out nint data);}
    private async void FrameArrived(Direct3D11CaptureFramePool sender,object? args)
    {
        // Only one frame is processed at a time; frames arriving while busy, or after disposal,
        // are dropped.
        if(disposed||Interlocked.Exchange(ref busy,1)==1)return;
        NativeOperation operation=NativeOperation.CaptureFrameRead;
        try{using var frame=sender.TryGetNextFrame();if(frame==null)return;
            int w=frame.ContentSize.Width,h=frame.ContentSize.Height;
            // Frames with an empty size, wider than 8192, taller than 2048, or within 100 ms of
            // the last accepted one are skipped; e.g. with frames every 16 ms, roughly one in
            // seven is kept.
            if(w<1||h<1||w>8192||h>2048||Environment.TickCount64-lastFrame<100)return;
            lastFrame=Environment.TickCount64;operation=NativeOperation.CaptureFrameCopy;using var source=await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface);
            using var converted=SoftwareBitmap.Convert(source,BitmapPixelFormat.Bgra8,BitmapAlphaMode.Premultiplied);
            // Four bytes per Bgra8 pixel: a 640 by 120 frame needs 307200 bytes.
            global::Windows.Storage.Streams.Buffer buffer=new((uint)(converted.PixelWidth*converted.PixelHeight*4));
            converted.CopyToBuffer(buffer);
            // The buffer's raw memory is reached through IBufferByteAccess and copied into a
            // managed array, so the stored frame outlives the bitmap and buffer disposed when this
            // method ends.
            operation=NativeOperation.CaptureBufferAccess;nint data;buffer.As<IBufferByteAccess>().Buffer(out data);
            byte[] bytes=new byte[(int)buffer.Length];Marshal.Copy(data,bytes,0,bytes.Length);
            // Checking disposed under the lock stops a late frame from refilling latest after
            // Dispose has cleared it.
            lock(sync)if(!disposed){latest=new(converted.PixelWidth,converted.PixelHeight,bytes);error="";}
            // The pool is recreated only after the current frame is stored, so the new size
            // applies to later frames.
            if(frame.ContentSize.Width!=poolSize.Width||frame.ContentSize.Height!=poolSize.Height){
                operation=NativeOperation.CaptureFrameResize;
                poolSize=frame.ContentSize;sender.Recreate(device,DirectXPixelFormat.B8G8R8A8UIntNormalized,2,poolSize);
            }
        }
        catch(Exception ex)when(ex is not OutOfMemoryException){
            // A failure becomes a short message naming the exception type, returned by Error, and
            // is passed to the fault callback; OutOfMemoryException escapes the handler.
            lock(sync)error="窗口捕获暂不可用："+ex.GetType().Name;
            ReportFault(new NativeInteropException(operation,ex));
        }
        finally{Interlocked.Exchange(ref busy,0);}
    }
    /// <summary>
    /// In fallback mode the isolated client is tried first and the visible-region frame is used
    /// only when it returns null, with cancellation checked again between them; in direct mode the
    /// stored frame is swapped out, so each frame is returned at most once and later calls get null
    /// until a new one arrives.
    /// </summary>
    public CapturedPixels? TakeLatest(CancellationToken token=default)
    {if(disposed||token.IsCancellationRequested)return null;if(isolatedOnly)return isolated?.TryCapture(token);if(visibleRegion!=null){try{var visual=isolated?.TryCapture(token);return token.IsCancellationRequested?null:visual??visibleRegion.TakeLatest();}catch(Exception ex)when(ex is not OutOfMemoryException){throw new NativeInteropException(NativeOperation.VisibleWindowRead,ex);}}lock(sync){var value=latest;latest=null;return value;}}
    /// <summary>
    /// IsolatedWindow is reported when the isolated client is the only source, or last succeeded in
    /// fallback mode; otherwise fallback reports VisibleWindow and direct capture reports
    /// WgcWindow.
    /// </summary>
    public WindowFrameMethod Method=>isolatedOnly||(visibleRegion!=null&&isolated?.LastSuccess==true)?WindowFrameMethod.IsolatedWindow:visibleRegion!=null?WindowFrameMethod.VisibleWindow:WindowFrameMethod.WgcWindow;
    public string IsolationFailure=>isolatedOnly?isolated?.Failure??"NotAttempted":visibleRegion==null?"NotNeeded":isolated?.Failure??"NotAttempted";
    public long IsolationAttempts=>isolated?.Attempts??0;
    public CaptureWindowTraits? Traits=>visibleRegion?.Traits;
    public bool WaitingForVisibility=>isolated?.LastSuccess!=true&&(visibleRegion?.WaitingForVisibility??false);
    public string Error
    {get{if(visibleRegion!=null)return visibleRegion.Error;if(isolatedOnly)return isolated?.LastSuccess==true?"":"正在等待独立歌词窗口的可用画面。";lock(sync)return error;}}
    /// <summary>
    /// Clearing latest stops a stale frame from being returned after the window is gone.
    /// </summary>
    private void ItemClosed(GraphicsCaptureItem sender,object? args){lock(sync){latest=null;error="歌词窗口已关闭，正在重新寻找。";}}
    /// <summary>
    /// Exceptions from the callback are swallowed, except OutOfMemoryException, so reporting can't
    /// break capture.
    /// </summary>
    private void ReportFault(Exception ex){try{reportFault?.Invoke(ex);}catch(Exception notifyException)when(notifyException is not OutOfMemoryException){}}
    private void CloseResources(){isolated?.Dispose();visibleRegion?.Dispose();resources.Dispose();}
    public void Dispose(){lock(sync){if(disposed)return;disposed=true;latest=null;}
        try{if(pool!=null)pool.FrameArrived-=FrameArrived;}catch(Exception registrationException)when(registrationException is not OutOfMemoryException){ReportFault(registrationException);}
        // Waits up to two seconds for a running FrameArrived; if it is still busy, a background
        // task polls every 20 ms and releases resources once the handler finishes.
        if(SpinWait.SpinUntil(()=>Volatile.Read(ref busy)==0,TimeSpan.FromSeconds(2)))CloseResources();
        else Task.Run(async()=>{while(Volatile.Read(ref busy)!=0)await Task.Delay(20);CloseResources();});}
    /// <summary>
    /// Releases context before device and zeroes both, so the retry path followed by the finally
    /// never releases the same pointer twice.
    /// </summary>
    private static void Release(ref nint native,ref nint context){if(context!=0){Marshal.Release(context);context=0;}if(native!=0){Marshal.Release(native);native=0;}}
}
