/*
 * Holds the network address, port ID, port address and RDM UID of one endpoint, and splits the
 * 16-bit port address into Net and Address bytes.
 */
using System.Net;

namespace RDM
{
    public class RdmEndpoint
    {
        public IPEndPoint IPEndpoint;
        public ushort PortAddress;
        public ushort PortId;

        /// <summary>
        /// For PortAddress 0x1203, Net is 0x12 and Address is 0x03.
        /// </summary>
        public byte Net { get => (byte)((this.PortAddress & 0xFF00) >> 8);  }
        public byte Address { get => (byte)((this.PortAddress & 0xFF)); }

        public RdmUid RdmUid = new RdmUid();

        /// <summary>
        /// Validity depends only on the UID, not on the IP endpoint or port values.
        /// </summary>
        public bool IsValid => RdmUid.IsValid;

        public RdmEndpoint(IPEndPoint ip, ushort portId, ushort portAddress, RdmUid uid)
        {
            IPEndpoint = ip;
            PortId = portId;
            PortAddress = portAddress;
            RdmUid = uid;
        }

        public void Assign(RdmEndpoint other)
        {
            // The IPEndPoint is copied by reference, so both endpoints share the same instance
            // afterwards.
            IPEndpoint = other.IPEndpoint;
            PortAddress = other.PortAddress;
            PortId = other.PortId;
            RdmUid = other.RdmUid;
        }

        public override string ToString()
        {
            return $"{IPEndpoint.ToString()}:Port {PortAddress}:{RdmUid.ToString()}";
        }
    }
}
