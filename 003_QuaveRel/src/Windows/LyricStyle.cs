/*
 * The lyric display style that RuntimeState keeps, checks and saves as style.json, and the
 * lyric-and-style pair a renderer reads in one step. Property names match the LogSetting names, so
 * LyricStyleDiagnostics can log each field under its own setting.
 */
using QuaveRel.Core;

namespace QuaveRel.Windows;

public sealed record LyricStyle(
    string Font, int Size, int Weight, int Duration, string Motion, string Color, int Spacing,
    int Position, string Align, bool Shadow, bool Smart, double Outline, string StrokeTone,
    double Glow, int Opacity, string Layout, int Width, double Leading, string ProgressMode,
    string ProgressColor, string Background, string BackgroundScope, string BackgroundColor,
    int BackgroundOpacity, int BackgroundSpeed, int BackgroundRadius, int BackgroundPadding,
    string SceneMode, int SceneStrength, int SceneBackdropOpacity, int SceneEffectOpacity,
    string SceneAtmosphere, string SceneImage);

/// <summary>
/// The masked lyric, the style and the capture generation, read under one lock.
/// </summary>
public sealed record NativeRenderState(LyricState Lyric, LyricStyle Style, long Generation);
