using ArtNet.Packets;
using Core.Net.UDP;
using RDM;
using System;
using System.Numerics;

namespace ArtNet.Ext
{
    /// <summary>
    /// UDP - Parser Extensions.
    /// </summary>
    public static class UDPParserExt
    {
        /// <summary>
        /// Returns the packet as RDM.
        /// </summary>
        /// <exception cref="ArgumentNullException">Thrown when there was a problem with unwrapping the data.</exception>
        /// <param name="e">The parser result to unwrap.</param>
        /// <returns>The wrapped RDM packet.</returns>
        public static RdmPacket GetRdmPacket(this UDPParser.Result e)
        {
            // The `as` cast yields null for any packet that is not an ArtRdm, so the check below
            // reports that case as ArgumentNullException rather than an invalid cast.
            var artRDM = e.Packet as ArtRdm;
            ArgumentNullException.ThrowIfNull(artRDM, nameof (artRDM));
            // A wrapper without a payload also throws, so callers never receive null.
            ArgumentNullException.ThrowIfNull(artRDM.RdmPacket, "artRDM.RdmPacket");
            return artRDM.RdmPacket;
        }
    }
}
