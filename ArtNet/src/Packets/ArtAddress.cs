/*
 * Builds an ArtAddress packet. Compile writes the base header and then each field in wire order,
 * which differs from declaration order: SubSwitch, AcnPriority and Command come after the port
 * switch arrays.
 */
using Core.Net.Misc;

namespace ArtNet.Packets
{
    [OpCode(ArtNetParser.OpCode.OpAddress)]
	public class ArtAddress : ArtNetPacket
	{
		public byte NetSwitch;
		public byte BindIndex;
		public byte SubSwitch;
		public byte AcnPriority;
		public ArtAddressCommand Command;
		/// <summary>
		/// Each array is written whole, so replacing one with an array of a different length shifts
		/// every field written after it.
		/// </summary>
		public byte[] PortName = new byte[18];
		public byte[] LongName = new byte[64];
		public byte[] SwIn = new byte[4];
		public byte[] SwOut = new byte[4];

		/// <summary>
		/// Fields in Art-Net order after the header: version, switches, names, port switches, command.
		/// </summary>
		protected override void Compile(NetworkWriter w)
		{
			base.Compile(w);

			w.Write(ProtVer);
			w.Write(NetSwitch);
			w.Write(BindIndex);
			w.Write(PortName);
			w.Write(LongName);
			w.Write(SwIn);
			w.Write(SwOut);
			w.Write(SubSwitch);
			w.Write(AcnPriority);
			w.Write((byte)Command);
		}
	}
}
