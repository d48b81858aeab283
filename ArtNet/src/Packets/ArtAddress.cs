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
		public byte[] PortName = new byte[18];
		/// <summary>
		/// Hides the base ProtVer constant; this 64-byte array is written in place of the 2-byte
		/// version field.
		/// </summary>
		public new byte[] ProtVer = new byte[64];
		public byte[] SwIn = new byte[4];
		public byte[] SwOut = new byte[4];

		/// <summary>
		/// Only the header and ProtVer are written; the other fields never reach the wire.
		/// </summary>
		protected override void Compile(NetworkWriter w)
		{
			base.Compile(w);

			w.Write(ProtVer);
		}
	}
}
