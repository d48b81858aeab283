/*
 * Maps an update progress state to a status icon. PendingValidation, ModelInfo, ParameterMembers
 * and ParameterMembersCompleted show the clock_00, clock_15, clock_30 and clock_45 icons, and
 * ModelInfoCompleted shows a disk. NoDevice, any other state and any non-UpdateState value give
 * null, so no image is shown.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaCommon.Misc;
using RDM;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;

namespace AvaloniaCommon.Converters;

public class UpdateStateToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is UpdateState state)
        {
            // Each call loads the icon from resources again, because nothing is cached here.
            return state switch
            {
                UpdateState.NoDevice => null,
                UpdateState.PendingValidation =>
                    ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/clock_00.svg")),
                UpdateState.ModelInfo =>
                    ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/clock_15.svg")),
                UpdateState.ModelInfoCompleted =>
                    ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/disk.svg")),
                UpdateState.ParameterMembers =>
                    ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/clock_30.svg")),
                UpdateState.ParameterMembersCompleted =>
                    ImageHelper.LoadFromResource(new Uri("avares://AvaloniaCommon/Assets/Icons/clock_45.svg")),
                _ => null
            };
        }

        return null;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
