using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace CalraNo.zalleria
{
    /// <summary>
    /// This class represents a generic Product ID (PID) that can hold multiple PID data elements, map them and read and write them to a byte array.
    /// </summary>
    public class GenericPID
    {
        /// <summary>
        /// This constructor creates a new generic PID with the given PID type and list of data elements.
        /// </summary>
        /// <param name="inpPID">The PID type.</param>
        /// <param name="inpDataElements">The list of data elements.</param>
        public GenericPID(PIDType inpPID, List<PIDDataElement> inpDataElements)
        {
            // The given list is stored as-is and shared with the caller.
            this.PID = inpPID;
            this.DataElements = inpDataElements;
        }

        /// <summary>
        /// This map defines the data elements that belong to each PID type.
        /// </summary>
        public static Dictionary<PIDType, List<PIDDataElement>> PIDMap = new()
        {
            { PIDType.DEVICE_INFO, new() { new PIDDataElementShort("RDM Protocol Version"), new PIDDataElementShort("Device Model ID"), new PIDDataElementShort("Product Category"), new PIDDataElementInt("Software Version ID"), new PIDDataElementShort("DMX Footprint"), new PIDDataElementByte("DMX Personality Current"), new PIDDataElementByte("DMX Personality Total"), new PIDDataElementShort("DMX Start Address"), new PIDDataElementShort("Sub-Device Count"), new PIDDataElementByte("Sensor Count") } },
            { PIDType.DEVICE_LABEL, new() { new PIDDataElementString("Device Label") } },
            { PIDType.SOFTWARE_VERSION_LABEL, new() { new PIDDataElementString("Software Version Label") } },
            { PIDType.DMX_PERSONALITY, new() { new PIDDataElementByte("Personality") } },
            { PIDType.DMX_START_ADDRESS, new() { new PIDDataElementShort("Start Address") } },
            { PIDType.CURVE, new() { new PIDDataElementByte("Curve"), new PIDDataElementByte("Number of Curves") } },
            { PIDType.OUTPUT_RESPONSE_TIME, new() { new PIDDataElementByte("Output Response Time"), new PIDDataElementByte("Number of Response Times") } },
            { PIDType.MODULATION_FREQUENCY, new() { new PIDDataElementByte("Modulation Frequency"), new PIDDataElementByte("Number of Modulation Frequencies") } },
            { PIDType.DEVICE_HOURS, new() { new PIDDataElementInt("Device Hours") } },
            { PIDType.DISPLAY_INVERT, new() { new PIDDataElementByte("Display Invert") } },
            { PIDType.PAN_INVERT, new() { new PIDDataElementByte("Pan Invert") } },
            { PIDType.TILT_INVERT, new() { new PIDDataElementByte("Tilt Invert") } },
            { PIDType.IPV4_STATIC_ADDRESS, new() { new PIDDataElementInt("Interface Identifies"), new PIDDataElementInt("IPv4 Address"), new PIDDataElementByte("Subnet Mask") } },
            { PIDType.NETWORK_PROTOCOL, new() { new PIDDataElementByte("Active Network Protocol") } },
            { PIDType.ARTNET_UNIVERSE, new() { new PIDDataElementShort("Universe") } },
            { PIDType.SACN_UNIVERSE, new() { new PIDDataElementShort("Universe") } },
            { PIDType.NETWORK_SIGNAL_ROUTING, new() { new PIDDataElementByte("Signal Routing") } },
            { PIDType.WIRELESS_STATE, new() { new PIDDataElementByte("Wireless State") } },
            { PIDType.WIRELESS_OPERATING_MODE, new() { new PIDDataElementByte("Wireless Operating Mode") } },
            { PIDType.WIRELESS_LINKING_KEY, new() { new PIDDataElementInt("Wireless Linking Key") } },
            { PIDType.WIRELESS_LINKING_KEY_MODE, new() { new PIDDataElementByte("Wireless Linking Key Mode") } },
            { PIDType.WIRELESS_LINKING_KEY_UNIT_CRMX, new() { new PIDDataElementByte("Setting") } },
            { PIDType.WIRELESS_LINKING_KEY_UNIT_CRMX2, new() { new PIDDataElementByte("Setting") } },
            { PIDType.WIRELESS_UNI_META_CCODE, new() { new PIDDataElementByte("Red"), new PIDDataElementByte("Green"), new PIDDataElementByte("Blue") } },
            { PIDType.WIRELESS_UNI_META_NAME, new() { new PIDDataElementString("Universe Name") } },
            { PIDType.WIRELESS_SIGNAL_ROUTING, new() { new PIDDataElementByte("Setting") } },
            { PIDType.DISPLAY_OFF_TIMER, new() { new PIDDataElementByte("Setting") } },
            { PIDType.DISPLAY_AUTOLOCK, new() { new PIDDataElementByte("Setting") } },
            { PIDType.REDSHIFT, new() { new PIDDataElementByte("Setting") } },
            { PIDType.COLOR_OPTIMIZATION_MODE, new() { new PIDDataElementByte("Setting") } },
            { PIDType.COLOR_COLOR_SPACE, new() { new PIDDataElementByte("Setting") } },
            { PIDType.COLOR_WHITEPOINT, new() { new PIDDataElementByte("Setting") } },
            { PIDType.COLOR_CCT_BRIGHTNESS, new() { new PIDDataElementByte("Setting") } },
            { PIDType.PAN_ANGLE, new() { new PIDDataElementByte("Setting") } },
            { PIDType.PAN_TILT_FEEDBACK, new() { new PIDDataElementByte("Setting") } },
            { PIDType.PAN_TILT_BLACKOUT, new() { new PIDDataElementByte("Setting") } },
            { PIDType.SILENT_MOVEMENT, new() { new PIDDataElementByte("Setting") } },
            { PIDType.PAN_TILT_RESET_MODE, new() { new PIDDataElementByte("Setting") } },
            { PIDType.GOBOW_POSITION, new() { new PIDDataElementByte("Setting") } },
            { PIDType.GOBOW_MOVEMENT, new() { new PIDDataElementByte("Setting") } },
            { PIDType.GOBOW_COLORCORRECTION, new() { new PIDDataElementByte("Setting") } },
            { PIDType.COLORW_POSITION, new() { new PIDDataElementByte("Setting") } },
            { PIDType.COLORW_MOVEMENT, new() { new PIDDataElementByte("Setting") } },
            { PIDType.WHEEL_BLACKOUT, new() { new PIDDataElementByte("Setting") } },
            { PIDType.FRAMING_CONTROL, new() { new PIDDataElementByte("Setting") } },
            { PIDType.SUNPROTECTION, new() { new PIDDataElementByte("Setting") } },
            { PIDType.FAN_MODE, new() { new PIDDataElementByte("Setting") } },
            { PIDType.SIGNAL_FAIL, new() { new PIDDataElementByte("Setting") } },
            { PIDType.PIXEL_MIRROR, new() { new PIDDataElementByte("Setting") } },
            { PIDType.CLEAR_ERROR_LOG, new() { new PIDDataElementShort("Key") } },
            { PIDType.FIRMWARE_VERSIONS, new() { new PIDDataElementStringList16("Firmware Versions") } },
            { PIDType.WIRELESS_MODULE, new() { new PIDDataElementByte("Setting") } },
            { PIDType.RUNTIME_COUNTERS, new() { new PIDDataElementShort("Total Runtime Counter"), new PIDDataElementShort("Operation Hours Counter"), new PIDDataElementShort("LED Hours Counter"), new PIDDataElementShort("Service Hours Counter") } },
            { PIDType.SERIAL_NUMBER, new() { new PIDDataElementInt("Serial Number") } }
        };

        /// <summary>
        /// Gets the PID type of the generic PID.
        /// </summary>
        public PIDType PID { get; private set; }

        /// <summary>
        /// Gets the list of data elements of the generic PID.
        /// </summary>
        public List<PIDDataElement> DataElements { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the generic PID has been filled with data from a byte array.
        /// </summary>
        public bool Filled { get; set; } = false;

        /// <summary>
        /// Gets the total length of the generic PID in bytes, including the PID type and data length fields.
        /// </summary>
        public byte TotalLength => (byte)(3 + DataElements.Sum(x => x.Length));

        /// <summary>
        /// Gets the length of the data elements in bytes, excluding the PID type and data length fields.
        /// </summary>
        public byte DataLength => (byte)DataElements.Sum(x => x.Length);

        /// <summary>
        /// This constructor creates a new generic PID with the given PID type and the data elements mapped for it, or an empty list for unmapped types.
        /// </summary>
        /// <param name="inpPID">The PID type.</param>
        public GenericPID(PIDType inpPID)
        {
            this.PID = inpPID;
            if (PIDMap.ContainsKey(inpPID))
            {
                // Fresh elements, as FromBytes makes them, keep the shared template objects in
                // PIDMap unchanged.
                this.DataElements = PIDMap[inpPID].Select(item => (PIDDataElement)Activator.CreateInstance(item.GetType(), item.Name)!).ToList();
            }
            else
            {
                this.DataElements = [];
            }
        }

        /// <summary>
        /// This method creates a new generic PID from a byte array.
        /// </summary>
        /// <param name="bytes">The byte span containing the PID type, the data length and the data.</param>
        /// <returns>The generic PID read from the bytes.</returns>
        /// <exception cref="ArgumentException">Thrown when the byte span is too small or the PID is unknown.</exception>
        [UnconditionalSuppressMessage(
            "Trimming",
            "IL2072",
            Justification = "Die PIDDataElement-Typen sind in PIDMap statisch referenziert.")]
        public static GenericPID FromBytes(ReadOnlySpan<byte> bytes)
        {
            // The first two bytes are the PID in big-endian form, the third is the data length,
            // and the data follows.
            if (!BinaryPrimitives.TryReadUInt16BigEndian(bytes[..2], out var pidValue))
            {
                throw new ArgumentException("Byte array length too small");
            }
            var pid = (PIDType)pidValue;
            var dataLength = bytes[2];
            // Slice throws when fewer bytes follow than the length byte announces.
            var data = bytes.Slice(3, dataLength);
            var dataElements = new List<PIDDataElement>();
            if (PIDMap.ContainsKey(pid))
            {
                var pos = 0;
                foreach (var item in PIDMap[pid])
                {
                    // A fresh element per read keeps the shared template objects in PIDMap
                    // unchanged.
                    var element = (PIDDataElement)Activator.CreateInstance(item.GetType(), item.Name)!
                        ?? throw new InvalidOperationException($"Cannot create instance of {item.GetType()}");
                    // Each element gets all remaining data; fixed elements read only their own
                    // size, while strings stop at a zero byte.
                    element.ReadFromBytes(data.Slice(pos, data.Length - pos));
                    dataElements.Add(element);
                    // The position moves on by the length the element reports after reading.
                    pos += element.Length;
                }
            }
            else
            {
                // Types without a map entry, such as FACTORY_DEFAULTS, are rejected.
                throw new ArgumentException($"Unknown PID 0x{pidValue:X4}");
            }
            return new GenericPID(pid, dataElements);
        }

        /// <summary>
        /// This method fills the data elements of the generic PID from a byte array.
        /// </summary>
        /// <param name="bytes">The byte span containing the data.</param>
        /// <exception cref="ArgumentException">Thrown when the byte span length doesn't match the expected length.</exception>
        public void FillDataElementsFromBytes(ReadOnlySpan<byte> bytes)
        {
            // The exact length check is only possible when every element has a fixed size.
            if (!this.DataElements.Any(de => de is PIDDataElementString) && !this.DataElements.Any(de => de is PIDDataElementStringList16))
            {
                if (bytes.Length != this.DataLength)
                    throw new ArgumentException("Byte array length not matching");
            }

            var pos = 0;
            foreach (var dataElement in this.DataElements)
            {
                if (dataElement is PIDDataElementString)
                {
                    // A variable-length element must be last, because its size is known only after
                    // it has read the rest.
                    if (dataElement != this.DataElements.Last())
                    {
                        throw new ArgumentException("Can only handle strings when they are at the end of the data elements");
                    }
                    var slice = bytes.Slice(pos, bytes.Length - pos);
                    dataElement.ReadFromBytes(slice);
                    break;
                }
                if (dataElement is PIDDataElementStringList16)
                {
                    if (dataElement != this.DataElements.Last())
                    {
                        throw new ArgumentException("Can only handle string lists when they are at the end of the data elements");
                    }
                    var slice = bytes.Slice(pos, bytes.Length - pos);
                    dataElement.ReadFromBytes(slice);
                    break;
                }
                else
                {
                    // Guards against slicing past the end when the input is shorter than expected.
                    if (pos + dataElement.Length > bytes.Length)
                        throw new ArgumentException("Byte array length not matching for data element");
                    ReadOnlySpan<byte> slice = bytes.Slice(pos, dataElement.Length);
                    dataElement.ReadFromBytes(slice);
                    pos += dataElement.Length;
                }
            }
            // Marks the data as present only after every element has been read.
            Filled = true;
        }

        /// <summary>
        /// This method gets the bytes to write the generic PID data to NFC.
        /// </summary>
        /// <returns>The bytes to write.</returns>
        public byte[] GetNFCWriteBytes()
        {
            // Three header bytes plus the data; DEVICE_INFO gives 3 + 19 = 22.
            var result = new byte[TotalLength];
            var span = new Span<byte>(result);
            BinaryPrimitives.WriteUInt16BigEndian(
                span[..2],
                (ushort)PID);
            // The length byte wraps if the data grows beyond 255 bytes.
            span[2] = this.DataLength;

            var pos = 3;

            foreach (var dataElement in this.DataElements)
            {
                // Each element gets exactly its Length bytes, in map order.
                var slice = span.Slice(pos, dataElement.Length);
                dataElement.WriteToBytes(slice);
                pos += dataElement.Length;
            }

            return result;
        }

        /// <summary>
        /// This method creates a string representation of the generic PID.
        /// </summary>
        /// <returns>A string representation of the generic PID.</returns>
        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var dataElement in this.DataElements)
            {
                sb.Append($"{dataElement} ");
            }
            return sb.ToString();
        }
    }
}
