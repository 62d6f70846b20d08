/*
 * Immutable history record with value equality; OutputFilePath is null unless a caller supplies
 * it.
 */
namespace DaldeTia.Core.Models;

public sealed record HistoryEntry(
    string Url,
    string Title,
    string DestinationDirectory,
    OutputKind OutputKind,
    DateTimeOffset Timestamp,
    bool Success,
    string? OutputFilePath = null);
