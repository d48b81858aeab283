/*
 * Command byte values grouped by high nibble: 0x1_ presets, 0x2_ pressure and vacuum parameters,
 * 0x3_ control and screenshots, 0x4_ results, 0x5_ firmware update and 0x6_ error log entries.
 */
namespace CalraNo.solmelor.Protocol;

public enum CommandId : byte
{
    PresetGetCount = 0x10,
    PresetGet = 0x11,
    PresetDelete = 0x12,
    PresetAdd = 0x13,
    PresetEdit = 0x14,
    PresetApply = 0x15,

    ParametersPressureGet = 0x20,
    ParametersPressureSet = 0x21,
    ParametersVacuumGet = 0x22,
    ParametersVacuumSet = 0x23,

    ControlStart = 0x30,
    ControlStop = 0x31,
    ControlStatusGet = 0x32,
    ControlPressButton = 0x33,
    ControlGetScreenshot = 0x34,
    ControlTakeScreenshot = 0x35,
    ControlShowConnectScreen = 0x36,

    ResultGetCount = 0x40,
    ResultGetInfo = 0x41,
    ResultGetData = 0x42,
    ResultDelete = 0x43,

    FirmwareUpdateStart = 0x50,
    FirmwareUpdateChunk = 0x51,
    FirmwareUpdateStatusGet = 0x52,
    FirmwareUpdateFinish = 0x53,
    FirmwareUpdateAbort = 0x54,

    ErrorGetCount = 0x60,
    ErrorGet = 0x61,
    ErrorDelete = 0x62,
    ErrorClear = 0x63
}
