using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace CalraNo.solmelor.Platform;

/// <summary>
/// Reads the present serial ports from the Windows device manager (SetupAPI, device class "Ports"):
/// per port name the friendly name, the manufacturer and the first hardware ID.
/// </summary>
[SupportedOSPlatform( "windows" )]
internal static class WindowsSerialPortEnumerator {

    private static readonly Guid PortsClassGuid = new( "4d36e978-e325-11ce-bfc1-08002be10318" );
    private static readonly IntPtr InvalidHandle = new( -1 );

    private const uint DigcfPresent = 0x02;
    private const uint SpdrpDeviceDesc = 0x00;
    private const uint SpdrpHardwareId = 0x01;
    private const uint SpdrpMfg = 0x0B;
    private const uint SpdrpFriendlyName = 0x0C;
    private const uint DicsFlagGlobal = 0x01;
    private const uint DiregDev = 0x01;
    private const int KeyRead = 0x20019;

    /// <summary>
    /// Returns the description of every present port, keyed by port name (case-insensitive).
    /// </summary>
    public static IReadOnlyDictionary<string, (string Label, string Manufacturer, string Description)> GetPortDescriptions() {
        var result = new Dictionary<string, (string Label, string Manufacturer, string Description)>( StringComparer.OrdinalIgnoreCase );
        var classGuid = PortsClassGuid;
        var deviceSet = SetupDiGetClassDevsW( ref classGuid, IntPtr.Zero, IntPtr.Zero, DigcfPresent );
        if (deviceSet == InvalidHandle) {
            return result;
        }
        try {
            var device = new SpDevInfoData { CbSize = (uint) Marshal.SizeOf<SpDevInfoData>() };
            for (uint index = 0; SetupDiEnumDeviceInfo( deviceSet, index, ref device ); index++) {
                var portName = ReadPortName( deviceSet, ref device );
                if (string.IsNullOrEmpty( portName )) {
                    continue;
                }
                var label = ReadProperty( deviceSet, ref device, SpdrpFriendlyName );
                if (label.Length == 0) {
                    label = ReadProperty( deviceSet, ref device, SpdrpDeviceDesc );
                }
                result[portName] = (label, ReadProperty( deviceSet, ref device, SpdrpMfg ), ReadProperty( deviceSet, ref device, SpdrpHardwareId ));
            }
        } finally {
            SetupDiDestroyDeviceInfoList( deviceSet );
        }
        return result;
    }

    /// <summary>
    /// The port name (e.g. COM3) is the "PortName" value of the device's hardware key.
    /// </summary>
    private static string? ReadPortName( IntPtr deviceSet, ref SpDevInfoData device ) {
        var keyHandle = SetupDiOpenDevRegKey( deviceSet, ref device, DicsFlagGlobal, 0, DiregDev, KeyRead );
        if (keyHandle == InvalidHandle || keyHandle == IntPtr.Zero) {
            return null;
        }
        using var key = RegistryKey.FromHandle( new SafeRegistryHandle( keyHandle, ownsHandle: true ) );
        return key.GetValue( "PortName" ) as string;
    }

    /// <summary>
    /// Reads a string property; of a multi-string (hardware IDs) the first entry. Empty when the
    /// device has none.
    /// </summary>
    private static string ReadProperty( IntPtr deviceSet, ref SpDevInfoData device, uint property ) {
        var buffer = new byte[1024];
        if (!SetupDiGetDeviceRegistryPropertyW( deviceSet, ref device, property, out _, buffer, (uint) buffer.Length, out var required )) {
            return string.Empty;
        }
        var text = Encoding.Unicode.GetString( buffer, 0, (int) Math.Min( required, (uint) buffer.Length ) );
        var end = text.IndexOf( '\0' );
        return (end < 0 ? text : text[..end]).Trim();
    }

    [StructLayout( LayoutKind.Sequential )]
    private struct SpDevInfoData {
        public uint CbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }

    [DllImport( "setupapi.dll", SetLastError = true )]
    private static extern IntPtr SetupDiGetClassDevsW( ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, uint flags );

    [DllImport( "setupapi.dll", SetLastError = true )]
    [return: MarshalAs( UnmanagedType.Bool )]
    private static extern bool SetupDiEnumDeviceInfo( IntPtr deviceInfoSet, uint memberIndex, ref SpDevInfoData deviceInfoData );

    [DllImport( "setupapi.dll", SetLastError = true )]
    [return: MarshalAs( UnmanagedType.Bool )]
    private static extern bool SetupDiGetDeviceRegistryPropertyW( IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData, uint property,
        out uint propertyRegDataType, byte[] propertyBuffer, uint propertyBufferSize, out uint requiredSize );

    [DllImport( "setupapi.dll", SetLastError = true )]
    private static extern IntPtr SetupDiOpenDevRegKey( IntPtr deviceInfoSet, ref SpDevInfoData deviceInfoData, uint scope, uint hwProfile, uint keyType, int samDesired );

    [DllImport( "setupapi.dll", SetLastError = true )]
    [return: MarshalAs( UnmanagedType.Bool )]
    private static extern bool SetupDiDestroyDeviceInfoList( IntPtr deviceInfoSet );
}
