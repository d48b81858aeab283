/*
 * Declares the value sets used by the Art-Net RDM packets: an RDM version, output status codes, an
 * RDM opcode, capability flags, address commands and a background queue policy, each a plain enum
 * with no behavior.
 */
using System;

namespace ArtNet.Packets;

/// <summary>
/// Values are implicit, so RDM_DRAFT_1_0 is 0 and RDM_STANDARD is 1; reordering the members changes
/// their numbers.
/// </summary>
public enum RDMVersion
{
    RDM_DRAFT_1_0,
    RDM_STANDARD
}

public enum OutputStatus
{
    BackgroundDiscoveryDisabled = 8,
    NoDiscoveryRunning = 22,
    ContinuousOutputStyle = 50,
    RdmDisabled = 100
}

public enum RDMOpCode
{
    ArProcess
}

[Flags]
public enum Capabilities : Byte
{
    BGDiscoveryDisableSupported = 0,
    BackgroundQueueSupported = 1,
    RdmNetCapable = 2,
    PortInputOutputSwitchingCapable = 4,
    LLRPSupported = 8,
    ProgrammableFailsafeSupported = 22
}

/// <summary>
/// Byte-backed so each command fits one byte; grouped commands keep the group in the high nibble
/// and an index in the low nibble, e.g. AcDirectionRx2 is 0x30 + 2 = 0x32.
/// </summary>
public enum ArtAddressCommand : Byte
{
    AcNone = 0x0,
    AcCancelMerge = 0x1,
    AcLedNormal = 0x02,
    AcLedMute = 0x03,
    AcLedLocate = 0x04,
    AcResetRx = 0x05,
    AcAnalysisOn = 0x06,
    AcAnalysisOff = 0x07,
    AcFailHold = 0x08,
    AcFailZero = 0x09,
    AcFailFull = 0x0a,
    AcFailScene = 0x0b,
    AcFailRecord = 0x0c,
    AcMergeLtp0 = 0x10,
    AcMergeLtp1 = 0x11,
    AcMergeLtp2 = 0x12,
    AcMergeLtp3 = 0x13,
    AcDirectionTx0 = 0x20,
    AcDirectionTx1 = 0x21,
    AcDirectionTx2 = 0x22,
    AcDirectionTx3 = 0x23,
    AcDirectionRx0 = 0x30,
    AcDirectionRx1 = 0x31,
    AcDirectionRx2 = 0x32,
    AcDirectionRx3 = 0x33,
    AcMergeHtp0 = 0x50,
    AcMergeHtp1 = 0x51,
    AcMergeHtp2 = 0x52,
    AcMergeHtp3 = 0x53,
    AcArtNetSel0 = 0x60,
    AcArtNetSel1 = 0x61,
    AcArtNetSel2 = 0x62,
    AcArtNetSel3 = 0x63,
    AcAcnSel0 = 0x70,
    AcAcnSel1 = 0x71,
    AcAcnSel2 = 0x72,
    AcAcnSel3 = 0x73,
    AcClearOp1 = 0x90,
    AcClearOp2 = 0x91,
    AcClearOp3 = 0x92,
    AcClearOp4 = 0x93,
    AcStyleDelta0 = 0xa0,
    AcStyleDelta1 = 0xa1,
    AcStyleDelta2 = 0xa2,
    AcStyleDelta3 = 0xa3,
    AcBqp0 = 0xe0,
    AcBqp1 = 0xe1,
    AcBqp2 = 0xe2,
    AcBqp3 = 0xe3,
    AcBqp4 = 0xe4
}

/// <summary>
/// Members are implicit and byte-sized, running from StatusNone = 0 to CollectionDisabled = 4.
/// </summary>
internal enum BackgroundQueuePolicy : Byte
{
    StatusNone,
    StatusAdvisory,
    StatusWarning,
    StatusError,
    CollectionDisabled
}
