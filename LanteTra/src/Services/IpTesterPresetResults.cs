/*
 * Two immutable records return counts and lists of preset renames to callers.
 */
using System.Collections.Generic;
using LanteTra.Models.IpTester;

namespace LanteTra.Services;

public sealed record IpTesterCloudRefreshResult(
    bool Success,
    int Count,
    IReadOnlyList<IpTesterPresetRename> Renamed);

/// <summary>
/// Added, Skipped and Invalid are kept as separate tallies.
/// </summary>
public sealed record IpTesterPresetImportResult(
    int Added,
    int Skipped,
    int Invalid,
    IReadOnlyList<IpTesterPresetRename> Renamed);
