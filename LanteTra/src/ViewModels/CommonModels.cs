/*
 * Shared view-model enums covering the NFC flow steps, device update activity, DMX start-address
 * assignment, template manager modes and several IP tester states.
 */
using LanteTra.Interfaces;
using LanteTra.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace LanteTra.ViewModels;

public enum NFCConfigAndTemplatesState
{
    SourceSelection,
    ReadConfig,
    ConfigAndWrite,
    WriteConfig
}
public enum DeviceActivityState
{
    None,
    /// <summary>
    /// Idle has the same value as None, so the two compare equal, and a switch cannot list them as
    /// separate cases.
    /// </summary>
    Idle = None,
    Updating,
    WaitingForDevice,
    UpdateCompleted
}
public enum DmxStartAddressMode
{
    NoChange,
    Fixed,
    AutoIncrement
}

public enum TemplateManagerMode
{
    Manage,
    Apply,
    Extract
}

public enum NfcNotificationKind
{
    Information,
    Success,
    Warning,
    Error
}

public enum IpTesterControlMode
{
    Preset,
    Manual,
    Dehumidify
}

public enum IpTesterPresetFilter
{
    All,
    Official,
    Custom
}

public enum IpTesterPresetOrigin
{
    Official,
    Custom,
    DeviceOnly
}

public enum IpTesterFirmwareStepState
{
    Pending,
    Active,
    Done,
    Failed
}

public enum IpTesterNotificationKind
{
    Information,
    Success,
    Warning,
    Error
}
