/*
 * The lyric display style that RuntimeState keeps, checks and saves as style.json, and the
 * lyric-and-style pair a renderer reads in one step. Property names match the LogSetting names, so
 * LyricStyleDiagnostics can log each field under its own setting. ProgressMode and the settings
 * after it default to RuntimeState's default style, so a style saved before them still loads.
 */
using QuaveRel.Core;

namespace QuaveRel.Windows;

public sealed record LyricStyle(
    string Font, int Size, int Weight, int Duration, string Motion, string Color, int Spacing,
    int Position, string Align, bool Shadow, bool Smart, double Outline, string StrokeTone,
    double Glow, int Opacity, string Layout, int Width, double Leading, string ProgressMode = "both",
    string ProgressColor = "#b4cfe1", string Background = "none", string BackgroundScope = "local",
    string BackgroundColor = "#b4cfe1", int BackgroundOpacity = 35, int BackgroundSpeed = 35,
    int BackgroundRadius = 24, int BackgroundPadding = 12, string SceneMode = "none", int SceneStrength = 45,
    int SceneBackdropOpacity = 0, int SceneEffectOpacity = 75, string SceneAtmosphere = "mist", string SceneImage = "");

/// <summary>
/// The masked lyric, the style and the capture generation, read under one lock.
/// </summary>
public sealed record NativeRenderState(LyricState Lyric, LyricStyle Style, long Generation);
