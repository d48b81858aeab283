using Core;
using Core.Net.Misc;

namespace ArtNet.Packets
{
    /// <summary>
    /// Table of Devices (ToD) Control
    /// </summary>
    [OpCode(ArtNetParser.OpCode.OpTodControl)]
    public class ArtTodControl : ArtNetPacket
    {
        /// <summary>
        /// The value of Net must be written to Port-Address Top bits.
        /// </summary>
        public byte Net;

        /// <summary>
        /// An RDM Controller can request a filtered ToD by writing the relevant
        /// Port-addresses Bottom bits into Address.
        /// </summary>
        public byte Address;

        /// <summary>
        /// Get specific internal information at runtime.
        /// </summary>
        public MessageType Command = MessageType.AtcResend;

        /// <summary>
        /// Constructor
        /// </summary>
        public ArtTodControl()
        {
        }

        /// <inheritdoc/>
        protected override void Compile(NetworkWriter w)
        {
            // The base writes the common header first; the fields below must follow it in exactly
            // this order to match the fixed packet layout.
            base.Compile(w);

            // Protocol Version - must be 0x0E
            w.Write((ushort)14);

            // Filler
            w.Write(new byte[2]);

            // reserved bytes remain 0
            w.Write(new byte[7]);

            // Net, Command and Address are written back to back, so reordering these three lines
            // changes what the receiver reads for each.
            w.Write(Net);
            // The enum is cast to a byte, so only values up to 0xFF fit; the default AtcResend
            // asks the node to answer with ArtTodData.
            w.Write((byte)Command);
            w.Write(Address);
        }

        /// <summary>
        /// Specific internal information at runtime.
        /// </summary>
        public enum MessageType
        {
            /// <summary>
            /// This value means no action and should never be used.
            /// </summary>
            AtcNone = 0x00,

            /// <summary>
            /// Flush the Table of Devices. The internal ToD is emptied and a full new discovery shall run.
            /// </summary>
            AtcFlush = 0x01,

            /// <summary>
            /// Respond with ArtTodData
            /// </summary>
            AtcResend = 0x02
        }
    }
}
