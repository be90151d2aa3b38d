using System.Collections.Generic;

namespace QuaveRel.Core;

/// <summary>
/// One top-level window as a native observation produced it.
///
/// <para>
/// This is the unit of truth crossing the native boundary: process, title,
/// geometry and styles together, not titles alone. The live application
/// publishes exactly this, and <c>Policy</c> consumes exactly this, so the
/// attribution judged in tests is the attribution that runs on the machine.
/// </para>
/// </summary>
public record WindowSnapshot(
    long Handle,
    string Process,
    string Product,
    string Title,
    string ClassName,
    int Width,
    int Height,
    bool Visible,
    bool Minimized,
    bool Layered,
    int ProcessId = 0,
    int Dpi = 96);

/// <summary>
/// Audio output peak level for one process, as the operating system reports it.
///
/// <para>
/// The session records which process opened the stream, so a peak here is
/// attributed to a product rather than to whatever owns the window it happens
/// to play in. That is the whole reason this exists: titles cannot be shared
/// between products, so a platform window carried over from one product to
/// another took its current window's attribution with it.
/// </para>
/// </summary>
public record PlaybackLevel(
    int ProcessId,
    bool Active,
    double Peak,
    bool Muted);

/// <summary>
/// One whole playback reading.
///
/// <para>
/// <paramref name="Available"/> separates "nothing playing" from "we could not
/// read": an unreadable snapshot must not be applied, or a failure to read
/// would silence a window that is actually playing.
/// </para>
/// </summary>
public record PlaybackSnapshot(
    long CapturedAt,
    bool Available,
    IReadOnlyList<PlaybackLevel> Levels);
