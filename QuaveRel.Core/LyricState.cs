/*
 * Immutable records for the shown lyric line, bundled resource checks and running player versions.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace QuaveRel.Core;

/// <summary>
/// Presentation is optional and defaults to null.
/// </summary>
public record LyricState(
    long Revision,
    string SourceId,
    string Player,
    string Text,
    bool Visible,
    string Status,
    LyricPresentation? Presentation = null);

public sealed record ResourceDiagnostic(string Resource, bool Present, long Bytes);

/// <summary>
/// Record equality compares Versions by list reference, not by contents.
/// </summary>
public sealed record PlayerVersionDiagnostic(string Player, int Instances, IReadOnlyList<string> Versions, string State);
