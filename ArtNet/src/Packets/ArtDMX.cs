/*
 * Serialises a DMX frame: shared header, protocol version, sequence, physical port, little-endian
 * universe, then the channel bytes after their count.
 */
using Core.Net.Misc;

namespace ArtNet.Packets
{
    [OpCode(ArtNetParser.OpCode.OpArtDMX)]
	public class ArtDmx : ArtNetPacket
	{
		public byte SequenceNumber;
		public byte Physical;
		public ushort Universe;
		public byte[] ChannelData = new byte[512];
		
		public ArtDmx(ushort universeId, byte[] channelData)
		{
			Universe = universeId;
			ChannelData = channelData;
		}

		public ArtDmx()
		{ }

		protected override void Compile(NetworkWriter w)
		{
			base.Compile(w);

			w.Write(ProtVer);
			w.Write(SequenceNumber);
			w.Write(Physical);
			w.WriteLittleEndian(Universe);
			// Count uses plain Write, so its byte order differs from Universe.
			w.Write((ushort)ChannelData.Length);
			w.Write(ChannelData);
		}
	}
}
