using Core;
using Core.Net.Misc;
using RDM;
using System.Collections.Generic;
using System.Numerics;

namespace ArtNet.Packets
{
    /// <summary>
    /// Table of Devices (ToD) Data packet
    /// </summary>
    [OpCode(ArtNetParser.OpCode.OpTodData)]
    public class ArtTodData : ArtNetPacket
    {
        /// <summary>
        /// Protocol version - must be 14
        /// </summary>
        public ushort ProtVersion;

        /// <summary>
        /// RDM version used by the node.
        /// </summary>
        public byte RdmVersion;

        /// <summary>
        /// Index to Physical port field of ArtPollReply
        /// </summary>
        public byte PhysicalPortIndex;

        /// <summary>
        /// Reply to a request.
        /// </summary>
        public byte BindIndex;

        /// <summary>
        /// Most significant byte of the universe.
        /// </summary>
        public byte UniAddressHigh;

        /// <summary>
        /// Returned message type
        /// </summary>
        public ArtTodRequest.MessageType MessageType;

        /// <summary>
        /// Least significant byte of the universe.
        /// </summary>
        public byte UniAddressLow;

        /// <summary>
        /// Request universe
        /// </summary>
        public ushort UniAddress => (ushort)((UniAddressHigh << 8) + UniAddressLow);

        /// <summary>
        /// Number of Uids in the array
        /// </summary>
        public ushort NumDiscoveredDevices;

        /// <summary>
        /// Data packet shows one element
        /// </summary>
        public byte BlockCount;

        /// <summary>
        /// List of UIDs.
        /// </summary>
        public List<RdmUid> Uids = new List<RdmUid> { };

        /// <summary>
        /// Constructor
        /// </summary>
        public ArtTodData()
        {
        }


        /// <inheritdoc/>
        public override void Parse(NetworkReader r)
        {
            // Reads must follow the wire order exactly, because each read advances the reader.
            base.Parse(r);

            ProtVersion = r.ReadUInt16();
            RdmVersion = r.ReadByte();
            PhysicalPortIndex = r.ReadByte();
            // These six filler bytes are read and thrown away to keep later fields at their proper
            // offsets.
            r.ReadBytes(6); // Filler
            BindIndex = r.ReadByte();
            // The high and low universe bytes are not next to each other on the wire; MessageType
            // sits between them. For example, high 0x01 and low 0x02 give UniAddress 0x0102 = 258.
            UniAddressHigh = r.ReadByte();
            MessageType = (ArtTodRequest.MessageType)r.ReadByte();
            UniAddressLow = r.ReadByte();
            // This is the total reported by the node. It can be larger than the number of UIDs
            // carried in this one packet.
            NumDiscoveredDevices = r.ReadUInt16();

            // Indicates we have a data packet
            // Block count should always be set to zero in a request packet.
            BlockCount = r.ReadByte();
            // The per-packet UID count is a single byte, so this loop reads at most 255 six-byte
            // UIDs.
            var nDevices = r.ReadByte();
            for (int i = 0; i < nDevices; i++)
            {
                var uid = new RdmUid();
                var bytes = r.ReadBytes(6);
                // Each UID takes the six raw bytes just read, in wire order.
                uid.Bytes = bytes;
                Uids.Add(uid);
            }
        }
    }
}
