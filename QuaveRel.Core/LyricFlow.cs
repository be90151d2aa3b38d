/*
 * Enumerations for lyric text direction and which style a preview shows.
 */
using System.Text.Json;

namespace QuaveRel.Core;

public enum LyricFlow { Horizontal, Vertical }

public enum PreviewPane { Applied, Draft, Hover }
