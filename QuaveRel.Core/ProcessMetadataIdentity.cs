/*
 * Identifies a process by id, name and start time, and records the outcome of reading its product
 * name.
 */
namespace QuaveRel.Core;

public readonly record struct ProcessMetadataIdentity(
    int ProcessId,
    string ProcessName,
    long StartedAtUtcTicks);

public readonly record struct ProcessProductRead(bool Succeeded, string Product);
