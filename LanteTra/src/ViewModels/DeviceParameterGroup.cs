using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Media.Imaging;
using LanteTra.Dialogs;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.ViewModels;

/// <summary>A display label plus the parameters that share it, in their original order.</summary>
public sealed record DeviceParameterGroup(string Name, IReadOnlyList<DeviceParameter> Parameters, int Order = int.MaxValue)
{
    /// <summary>
    /// Upper-cased for display; Name itself keeps its original case.
    /// </summary>
    public string DisplayName => Name.ToUpperInvariant();
}
