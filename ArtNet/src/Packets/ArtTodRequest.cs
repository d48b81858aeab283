using Core;
using Core.Net.Misc;
using System.Collections.Generic;
using System.Linq;

namespace ArtNet.Packets
{

    /// <summary>
    /// Table of Devices (ToD) Request packet
    /// </summary>
    [OpCode(ArtNetParser.OpCode.OpTodRequest)]
    public class ArtTodRequest : ArtNetPacket
    {
        /// <summary>
        /// Net is written straight after the reserved bytes, before Command.
        /// </summary>
        public byte Net;

        /// <summary>
        /// Indicates requests mode.
        /// </summary>
        public MessageType Command;

        /// <summary>
        /// List of addresses.
        /// </summary>
        public ICollection<byte> Addresses = new List<byte>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ArtTodRequest()
        {
        }


        /// <inheritdoc/>
        protected override void Compile(NetworkWriter w)
        {
            base.Compile(w);

            // Protocol Version - must be 0x0E
            w.Write((ushort)14);

            // Filler
            w.Write(new byte[2]);

            // reserved bytes remain 0
            w.Write(new byte[7]);

            w.Write(Net);
            w.Write((byte)Command);
            // The count is cast to a byte, so more than 255 addresses would wrap around in this
            // field.
            w.Write((byte)Addresses.Count);

            // Addresses are written in the order the collection enumerates them.
            foreach (var item in Addresses)
            {
                w.Write(item);
            }

            //fill in rest with empty values - 32 supported per universe
            for (var i = 0; i < 32 - Addresses.Count; i++)
            {
                // This pads the address block to 32 bytes. With 32 or more addresses the loop
                // writes nothing, so the packet grows past the fixed size.
                w.Write((byte)0);
            }
        }



        /// <summary>
        /// Indicates the requested mode.
        /// </summary>
        public enum MessageType
        {
            /// <summary>
            /// The full ToD is being provided.
            /// </summary>
            TodFull = 0x00,

            /// <summary>
            /// RDM not supported.
            /// </summary>
            TodNack = 0xFF
        }
    }
}
