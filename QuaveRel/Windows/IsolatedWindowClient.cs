/*
 * Captures one window through a worker process: the same program started with the worker
 * argument, which renders the window with PrintWindow. Each TryCapture sends one
 * IsolatedCaptureProtocol request over a named pipe and trusts the answer only after TryHeader has
 * checked it against the sequence number and the worker's process id. A failed exchange ends the
 * worker, and the next attempt starts a new one. Failure names the last outcome in
 * LyricAnalysisDiagnostics' vocabulary.
 */
using System.Diagnostics;
using System.IO.Pipes;

namespace QuaveRel.Windows;

public sealed class IsolatedWindowClient(nint hwnd, int expectedProcessId) : IDisposable
{
    /// <summary>Longest wait for one answer, header and pixels together.</summary>
    public const int ReplyTimeoutMs = 2000;
    private readonly object sync = new();
    private Process? worker;
    private NamedPipeServerStream? pipe;
    private uint sequence;
    private bool disposed;

    public bool LastSuccess { get; private set; }
    public string Failure { get; private set; } = "NotAttempted";
    public long Attempts { get; private set; }

    public CapturedPixels? TryCapture(CancellationToken token)
    {
        lock (sync)
        {
            LastSuccess = false;
            if (disposed) { Failure = "Disposed"; return null; }
            if (token.IsCancellationRequested) { Failure = "Cancelled"; return null; }
            try
            {
                if (worker is null || pipe is null) Start(token);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(ReplyTimeoutMs);
                var current = sequence = sequence == uint.MaxValue ? 1 : sequence + 1;
                pipe!.Write(IsolatedCaptureProtocol.Request(current));
                pipe.Flush();
                Attempts++;
                var head = new byte[IsolatedCaptureProtocol.ResponseBytes];
                if (!Read(head, timeout.Token)) return Fail("TruncatedResponse");
                if (!IsolatedCaptureProtocol.TryHeader(head, current, worker!.Id, out var header)) return Fail("ProtocolError");
                if (header.Status != IsolatedCaptureStatus.Ok) { Failure = header.Status.ToString(); return null; }
                var pixels = new byte[header.Payload];
                if (!Read(pixels, timeout.Token)) return Fail("TruncatedResponse");
                LastSuccess = true;
                Failure = "None";
                return new CapturedPixels(header.Width, header.Height, pixels);
            }
            catch (OperationCanceledException) { return Fail(token.IsCancellationRequested ? "Cancelled" : "Timeout"); }
            catch (WorkerUnavailableException) { return Fail("WorkerUnavailable"); }
            catch (IOException) { return Fail("WorkerIoFailure"); }
            catch (ObjectDisposedException) { return Fail("WorkerIoFailure"); }
        }
    }

    /// <summary>
    /// Starts the worker for this window and waits for it to connect to a pipe named for this
    /// client alone.
    /// </summary>
    private void Start(CancellationToken token)
    {
        var name = "QuaveRel-capture-" + Guid.NewGuid().ToString("N");
        pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        try
        {
            worker = Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? throw new WorkerUnavailableException(),
                [IsolatedCaptureWorker.Argument, name, ((long)hwnd).ToString(), expectedProcessId.ToString()])
            { UseShellExecute = false, CreateNoWindow = true }) ?? throw new WorkerUnavailableException();
        }
        catch (System.ComponentModel.Win32Exception) { throw new WorkerUnavailableException(); }
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(token);
        connect.CancelAfter(ReplyTimeoutMs);
        try { pipe.WaitForConnectionAsync(connect.Token).GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new WorkerUnavailableException(); }
    }

    /// <summary>False when the worker closed the pipe before the buffer was full.</summary>
    private bool Read(byte[] buffer, CancellationToken token)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var n = pipe!.ReadAsync(buffer.AsMemory(read), token).AsTask().GetAwaiter().GetResult();
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    private CapturedPixels? Fail(string reason)
    {
        Stop();
        Failure = reason;
        return null;
    }

    /// <summary>Closing the pipe ends the worker's loop; the kill covers a worker that hangs.</summary>
    private void Stop()
    {
        pipe?.Dispose();
        pipe = null;
        try { if (worker is { HasExited: false }) worker.Kill(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        worker?.Dispose();
        worker = null;
    }

    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            Stop();
        }
    }

    private sealed class WorkerUnavailableException : Exception;
}
