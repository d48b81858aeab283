using CalraNo.solmelor.Models;

namespace LanteTra.Models.IpTester;

/// <summary>A preset as read from the device, with its zero-based slot.</summary>
public sealed record IpTesterStoredPreset(byte Id, Preset Preset);

/// <summary>A custom preset that had to take another name.</summary>
public sealed record IpTesterPresetRename(string OldName, string NewName);
