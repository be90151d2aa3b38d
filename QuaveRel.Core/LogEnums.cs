/*
 * Enumerations naming the logged session and user actions, the application area an event concerns,
 * and the style, background, scene or player setting involved.
 */
using System.Text.Json;

namespace QuaveRel.Core;

/// <summary>
/// Members take implicit values from zero in listed order, so inserting or reordering one renumbers
/// every later member.
/// </summary>
public enum LogAction {
    SessionStarted, ComputerDetected, WorkbenchOpened, WorkbenchClosed, CategoryChanged, DraftChanged,
    DraftRestored, StyleApplied, LyricsStarted, LyricsStopped, PlayerChanged, CaptureStateChanged,
    PreviewStarted, PreviewStopped, PreviewReplayed, Scrolled, ExportRequested, ExportSucceeded,
    ExportCancelled, ExportFailed, Fault, PerformanceSample, SessionEnded, StudioModeChanged
}
public enum LogArea { Application, Workbench, Style, Font, Progress, Layout, Motion, Source,
    Gallery, NativeRender, Capture, Export }
public enum LogSetting {Font, Size, Weight, Duration, Motion, Color, Spacing, Position, Align,
    Shadow, Smart, Outline, StrokeTone, Glow, Opacity, Layout, Width, Leading, ProgressMode,
    ProgressColor, Background, BackgroundScope, BackgroundColor, BackgroundOpacity,
    BackgroundSpeed, BackgroundRadius, BackgroundPadding, Player, Scene, SceneMode,
    SceneStrength, SceneBackdropOpacity, SceneEffectOpacity, SceneAtmosphere }
