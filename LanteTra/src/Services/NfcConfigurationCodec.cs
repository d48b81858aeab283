using System;
using System.Collections.Generic;
using System.Linq;
using CalraNo.zalleria;
using LanteTra.Models.DeviceConfiguration;

namespace LanteTra.Services;

/// <summary>
/// Converts between the fixture's NFC PIDs and the generic <see cref="DeviceConfiguration"/> model.
///
/// DEVICE_INFO carries several data elements. Each element is assigned by name, not by position.
/// </summary>
public static class NfcConfigurationCodec
{
    private const string LogSource = "NfcConfigurationCodec";

    /// <summary>
    /// Applies all values read from a fixture onto a configuration.
    /// </summary>
    /// <param name="configuration">The already initialized configuration.</param>
    /// <param name="pids">The PIDs read via NFC.</param>
    public static void ApplyToConfiguration(DeviceConfiguration configuration, IEnumerable<GenericPID> pids)
    {
        int applied = 0;

        foreach (GenericPID pid in pids)
        {
            // DEVICE_INFO is decoded by element name; every other PID maps to one parameter by its
            // PID number.
            if (pid.PID == PIDType.DEVICE_INFO)
            {
                applied += ApplyDeviceInfo(configuration, pid);
            }
            else if (configuration.FindByPid((ushort)pid.PID) is { } parameter && TryReadValue(pid, out int value))
            {
                // PIDs without a matching parameter or with an unreadable first element are
                // skipped, not counted.
                parameter.Value = value;
                applied++;
            }
        }

        LogService.Instance.Info(LogSource, $"Applied {applied} of {configuration.Parameters.Count} parameters from the fixture.");
    }

    /// <summary>
    /// Copies the elements whose names match onto their parameters.
    /// </summary>
    private static int ApplyDeviceInfo(DeviceConfiguration configuration, GenericPID deviceInfo)
    {
        int applied = 0;

        if (TryReadElement(deviceInfo, "DMX Personality Current", out int personality)
            && configuration.FindByName("DMX_PERSONALITY") is { } personalityParameter)
        {
            personalityParameter.Value = personality;
            applied++;
        }

        if (TryReadElement(deviceInfo, "DMX Start Address", out int startAddress)
            && configuration.FindByName("DMX_START_ADDRESS") is { } startAddressParameter)
        {
            startAddressParameter.Value = startAddress;
            applied++;
        }

        return applied;
    }

    /// <summary>
    /// Reads the value of an element by name, independent of its position.
    /// </summary>
    private static bool TryReadElement(GenericPID pid, string name, out int value)
    {
        value = 0;
        // The first element with the exact name and a byte or short type wins; elements of other
        // types are passed over.
        foreach (PIDDataElement element in pid.DataElements)
        {
            if (!string.Equals(element.Name, name, StringComparison.Ordinal))
            {
                continue;
            }

            if (element is PIDDataElementByte byteElement)
            {
                value = byteElement.Value;
                return true;
            }

            if (element is PIDDataElementShort shortElement)
            {
                value = shortElement.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the PIDs needed to write the marked values of a configuration via SET_COMMAND.
    /// </summary>
    /// <remarks>
    /// Only marked parameters are written. The state of all untouched parameters stays unchanged
    /// on the fixture.
    /// </remarks>
    public static List<GenericPID> BuildWritePids(DeviceConfiguration configuration)
    {
        var result = new List<GenericPID>();

        foreach (DeviceParameter parameter in configuration.MarkedParameters)
        {
            if (CreatePid(parameter) is { } pid)
            {
                result.Add(pid);
            }
        }

        return result;
    }

    /// <summary>
    /// Builds a PID from a parameter with the parameter's own data element name.
    /// </summary>
    public static GenericPID? CreatePid(DeviceParameter parameter)
    {
        DeviceParameterDefinition definition = parameter.Definition;

        // Parameters whose PID the NFC library does not define are logged and left out of the
        // write list instead of failing it.
        if (!Enum.IsDefined(typeof(PIDType), (int)definition.Pid))
        {
            LogService.Instance.Warning(LogSource, $"Parameter '{definition.Name}' uses PID 0x{definition.Pid:X4}, which is unknown to the NFC library.");
            return null;
        }

        // The cast truncates values outside the type's range, e.g. 300 written as a byte becomes
        // 44.
        PIDDataElement element = definition.DataType == DeviceParameterDataType.UInt16
            ? new PIDDataElementShort(definition.DisplayName) { Value = (ushort)parameter.Value }
            : new PIDDataElementByte(definition.DisplayName) { Value = (byte)parameter.Value };

        // The element is named by the display name, unlike DEVICE_INFO reads, which match fixed
        // element names.
        return new GenericPID((PIDType)definition.Pid, [element]);
    }

    /// <summary>
    /// Reads the value of a GenericPID (first data element), regardless of its concrete type.
    /// </summary>
    private static bool TryReadValue(GenericPID pid, out int value)
    {
        value = 0;
        if (pid.DataElements.Count == 0)
        {
            return false;
        }

        if (pid.DataElements[0] is PIDDataElementByte byteElement)
        {
            value = byteElement.Value;
            return true;
        }

        if (pid.DataElements[0] is PIDDataElementShort shortElement)
        {
            value = shortElement.Value;
            return true;
        }

        return false;
    }
}
