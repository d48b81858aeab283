/*
 * Wraps an RDM packet in Art-Net: after the shared header come protocol version, RDM version, 1
 * and then 7 filler bytes, net, RDM command and address, then the raw RDM bytes. Parse reads the
 * same layout and lets RdmPacket.Parse consume the rest.
 */
using Core.Ext;
using Core.Net.Misc;
using RDM;
using Core;

namespace ArtNet.Packets
{
    [OpCode(ArtNetParser.OpCode.OpRdm)]
	public class ArtRdm : ArtNetPacket
	{
		public RDMVersion RDMVersion = RDMVersion.RDM_STANDARD;
		public byte Net = 255; // global broadcast
		public RDMOpCode RDMOp;
		public byte Address = 255; // global broadcast
		public RdmPacket RdmPacket;

		public override string Id
		{
			get
			{
				// Requires RdmPacket to be set; the PID's name comes from PIDDefinition.
				return $"ArtRdm: {PIDDefinition.Get(RdmPacket.ParameterId).Name} {RdmPacket.CommandClass}";
			}
		}

		protected override void Compile(NetworkWriter w)
		{
			base.Compile(w);

			w.Write(ProtVer);
			w.Write((byte)RDMVersion);
			w.Write(new byte[1] { 0 }); // filler1
			w.Write(new byte[7] { 0, 0, 0, 0, 0, 0, 0 }); // filler2 / spare

			w.Write(Net);
			w.Write((byte)RDMOp);
			w.Write(Address);
			w.Write(RdmPacket.Data);
		}

		public override void Parse(NetworkReader r)
		{
			base.Parse(r);

			// Protocol version, read and discarded.
			r.ReadUInt16();
			RDMVersion = (RDMVersion)r.ReadByte();
			r.ReadByte(); // filler1
			r.ReadBytes(7);
			Net = r.ReadByte();
			RDMOp = (RDMOpCode)r.ReadByte();
			Address = r.ReadByte();

			RdmPacket = new RdmPacket();
			RdmPacket.Parse(r);
		}
	}
}
