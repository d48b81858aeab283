/*
 * Holds a six-byte RDM UID: two bytes of manufacturer id, two of device type and two of instance,
 * each read and written big-endian through the shared Bytes array. UIDs can be built from raw
 * bytes, from the three numbers, or by parsing the "MMMM:DDDDDDDD" hex text that ToString
 * produces. Equality and hashing compare all six bytes. Static members give the broadcast UID and
 * the per-manufacturer broadcast UIDs.
 */
using Core.Net;
using Core.Net.Ext;
using Core.Serializer;
using Core.Serializer.Json;
using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace RDM
{
    public class RdmUid : IEquatable<RdmUid>
    {
        public static ushort Test = 0xFFFF;
        public static ushort VelvoVan = 0x08A4;
        public static ushort Singularity = 0x5379;
        public static RdmUid Broadcast { get
            {
                // A new instance is returned on each access, so changing its Bytes does not affect
                // later broadcasts.
                RdmUid o = new RdmUid();
                o.Bytes = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
                return o;
            } 
        }

        public static RdmUid ManufacturerBroadcast(ushort manufacturerId)
        {
            RdmUid o = new RdmUid();
            var id = NetExt.ShortToBigEndian(manufacturerId);
            // The manufacturer id goes first in big-endian order; for 0x1234 the bytes are 12 34
            // FF FF FF FF.
            o.Bytes = new byte[] { id[0], id[1], 0xFF, 0xFF, 0xFF, 0xFF };
            return o;
        }

        [SerializerIgnore]
        public ushort ManufacturerId { 
            get => BinaryPrimitives.ReadUInt16BigEndian(Bytes.AsSpan(0,2)); 
            set => Array.Copy(value.ShortToBigEndian(), 0, Bytes, 0, 2); 
        }
        [SerializerIgnore]
        public ushort DeviceTypeId { 
            get => BinaryPrimitives.ReadUInt16BigEndian(Bytes.AsSpan(2,2)); 
            set => Array.Copy(value.ShortToBigEndian(), 0, Bytes, 2, 2); 
        }
        public ushort InstanceId { 
            get => BinaryPrimitives.ReadUInt16BigEndian(Bytes.AsSpan(4,2)); 
            set => Array.Copy(value.ShortToBigEndian(), 0, Bytes, 4, 2); 
        }

        [SerializerIgnore]
        public bool IsValid { get => !Array.TrueForAll(Bytes, x => x == (byte)0); }

        public byte[] Bytes = new byte[6];

        public RdmUid()
        {

        }

        public RdmUid(byte[] bytes, bool isModelFilter = false)
        {
            // The given array is kept, not copied, so later changes to it show through this UID.
            Bytes = bytes;
        }

        public RdmUid(string s)
        {
            // Each pair of hex digits on either side of the colon is captured into the one named
            // group, in order; "12AB:0000000F" fills Bytes with 12 AB 00 00 00 0F.
            var regex = new Regex("(?<digits>[\\da-fA-F]{2})*:(?<digits>[\\da-fA-F]{2})*");
            var hex = regex.Match(s).Groups["digits"].Captures;

            for(int i = 0; i < hex.Count; i++)
            {
                Bytes[i] = byte.Parse(hex[i].ToString(), System.Globalization.NumberStyles.HexNumber);
            }
        }

        public RdmUid(ushort ManufacturerId, ushort ModelId, ushort DeviceId)
        {
            this.ManufacturerId = ManufacturerId;
            this.InstanceId = ModelId;
            this.DeviceTypeId = DeviceId;
        }

        public string ToStringWithManufacturer()
        {
            var sb = new StringBuilder();
            // When a name is known for the manufacturer id, the text becomes "Name
            // (12AB):0000000F"; otherwise it matches ToString.
            var s = Manufacturers.Get(ManufacturerId); var hasManu = s is not null;
            if (hasManu)
            {
                sb.Append(s);
                sb.Append(" (");
            }
            for(int i = 0; i < 2; i++)
            {
                sb.Append(Bytes[i].ToString("X2"));
            }
            if (hasManu)
            {
                sb.Append(")");
            }
            sb.Append(':');
            for(int i = 2; i < Bytes.Length; i++)
            {
                sb.Append(Bytes[i].ToString("X2"));               
            }
            return sb.ToString();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < 2; i++)
            {
                sb.Append(Bytes[i].ToString("X2"));
            }
            sb.Append(':');
            for (int i = 2; i < Bytes.Length; i++)
            {
                sb.Append(Bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public bool Equals(RdmUid? o)
        {
            // Delegates to the object overload so both comparisons share one byte-by-byte test.
            return this.Equals((object?)o);
        }

        public override bool Equals(object? o)
        {
            if(o is RdmUid rdmUid)
            {
                for(int i = 0; i < 6; i++)
                {
                    if (Bytes[i] != rdmUid.Bytes[i])
                        return false;
                }
                return true;
            }
            return false;
        }

        public long ToLong()
        {
            Span<byte> b = stackalloc byte[8];
            b.Clear();
            // The six UID bytes fill the low six bytes of a big-endian 64-bit value; 12 AB 00 00
            // 00 0F becomes 0x12AB0000000F.
            Bytes.AsSpan().CopyTo(b.Slice(2));
            return BinaryPrimitives.ReadInt64BigEndian(b);
        }

        public override int GetHashCode()
        {
            // Hashing the same value that equality compares keeps equal UIDs in the same hash
            // bucket.
            return ToLong().GetHashCode();
        }
    }
}
