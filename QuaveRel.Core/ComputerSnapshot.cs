/*
 * Immutable records holding one machine snapshot; ComputerDiagnostic nests the graphics and
 * display records in lists.
 */
namespace QuaveRel.Core;

public sealed record DisplayDiagnostic(int Width, int Height, int RefreshHz, int DpiX, int DpiY, bool Primary);

public sealed record GraphicsDiagnostic(string Name, string DriverVersion, ulong MemoryBytes);

/// <summary>
/// Record equality compares these lists with their own Equals, which for ordinary lists and arrays
/// is reference equality, not contents.
/// </summary>
public sealed record ComputerDiagnostic(
    string OS,
    string OSArchitecture,
    string ProcessArchitecture,
    string Runtime,
    string Cpu,
    int LogicalProcessors,
    ulong PhysicalMemoryBytes,
    IReadOnlyList<GraphicsDiagnostic> Graphics,
    IReadOnlyList<DisplayDiagnostic> Displays,
    int WpfRenderTier,
    string ApplicationSha256,
    IReadOnlyList<string> ProbeFailures)
{
    public static readonly ComputerDiagnostic Empty = new("", "", "", "", "", 0, 0, [], [], 0, "", []);
}
