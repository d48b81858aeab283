/*
 * Holds a node's poll reply, which Compile writes and Parse reads field by field in one shared
 * order after the common header, so a change to one order must be made in the other. The defaults
 * fill the fields when this side sends a reply. CompareTo orders replies by BindIndex.
 */
using Core.Net.Misc;
using Core.Net.Ext;
using System;
using System.Net;
using System.Net.NetworkInformation;
using Core;

namespace ArtNet.Packets
{
    [OpCode(ArtNetParser.OpCode.OpPollReply)]
	public class ArtPollReply : ArtNetPacket, IComparable<ArtPollReply>
	{
		public IPAddress Address = IPAddress.Any;
		public ushort PortNumber = 6454;
		public byte VersionMajor = 1;
		public byte VersionMinor;
		public byte NetSwitch;
		public byte SubSwitch;
		public ushort Oem = 0x360;
		public byte UbeaVersion;

		public byte Status1 = 0xd0;
		public ushort EstaManufacturerId;
		public string ShortName;
		public string LongName;
		public string NodeReport = string.Empty;
		public ushort NumPorts;
		/// <summary>
		/// Must hold exactly 4 bytes, like the other port arrays: Compile writes each array as it
		/// is, but Parse reads back 4 bytes for each.
		/// </summary>
		public byte[] PortTypes = new byte[4];

		public byte[] GoodInput = new byte[4];

		public byte[] GoodOutputA = new byte[4];

		public byte[] SwIn = new byte[4];

		public byte[] SwOut = new byte[]
		{
            1,0,0,0
		};

		public byte SwVideo;
		public byte[] Spare = new byte[3];
		public byte SwMacro;
		public byte SwRemote;
		public byte Style;
		/// <summary>
		/// Compile writes every address byte and Parse always reads 6, so the address must be 6
		/// bytes long.
		/// </summary>
		public PhysicalAddress Mac = new PhysicalAddress(new byte[] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x0 });
		public IPAddress BindIp = IPAddress.Any;
		public byte BindIndex = 1;
		public byte Status2;

		public byte[] GoodOutputB = new byte[4];

		public byte Status3;

		public byte[] RDMNetDefaultResponderUID = new byte[6];

		public ushort UserSpecific;

		public byte BackgroundQueuePolicy;

		/// <summary>
		/// Ten padding bytes that close the packet; Parse reads them back into this field.
		/// </summary>
		byte[] Filler = new byte[10];

		protected override void Compile(NetworkWriter w)
		{
			base.Compile(w);

			w.Write(Address);
			w.Write(PortNumber);
			w.Write(VersionMajor);
			w.Write(VersionMinor);
			w.Write(NetSwitch);

			w.Write(SubSwitch);
			w.Write(Oem);
			w.Write(UbeaVersion);
			w.Write(Status1);
			w.WriteLittleEndian(EstaManufacturerId);
			// Truncate caps each string at its buffer width (18, 64, 64) before it goes into that
			// fixed-size field.
			w.WriteStringBuffer(ShortName.Truncate(18), 18);
			w.WriteStringBuffer(LongName.Truncate(64), 64);
			w.WriteStringBuffer(NodeReport.Truncate(64), 64);
			w.Write(NumPorts);

			w.Write(PortTypes);
			w.Write(GoodInput);
			w.Write(GoodOutputA);
			w.Write(SwIn);
			w.Write(SwOut);
			w.Write(SwVideo);
			w.Write(SwMacro);
			w.Write(SwRemote);
			// Spare comes after SwMacro and SwRemote, in Parse too.
			w.Write(Spare);
			w.Write(Style);
			w.Write(Mac.GetAddressBytes());
			w.Write(BindIp);
			w.Write(BindIndex);
			w.Write(Status2);
			w.Write(GoodOutputB);
			w.Write(Status3);
			w.Write(RDMNetDefaultResponderUID);
			w.Write(UserSpecific);
			w.Write(BackgroundQueuePolicy);
			w.Write(Filler);
		}

		public override void Parse(NetworkReader r)
		{
			base.Parse(r);

			Address = r.ReadIPAddress();
			PortNumber = r.ReadUInt16();
			VersionMajor = r.ReadByte();
			VersionMinor = r.ReadByte();
			NetSwitch = r.ReadByte();
			SubSwitch = r.ReadByte();
			Oem = r.ReadUInt16();
			UbeaVersion = r.ReadByte();
			Status1 = r.ReadByte();
			// Only this field is little-endian on the wire (EstaManLo first), in Compile as here.
			EstaManufacturerId = r.ReadUInt16LittleEndian(); 

			// Nulls left over from the fixed buffers are trimmed from both names, while NodeReport
			// below keeps them.
			ShortName = r.ReadStringBuffer(18).Trim('\0'); 
			LongName = r.ReadStringBuffer(64).Trim('\0');
			NodeReport = r.ReadStringBuffer(64);
			NumPorts = r.ReadUInt16();
			PortTypes = r.ReadBytes(4);
			GoodInput = r.ReadBytes(4);
			GoodOutputA = r.ReadBytes(4);
			SwIn = r.ReadBytes(4);
			SwOut = r.ReadBytes(4);
			SwVideo = r.ReadByte();
			SwMacro = r.ReadByte();
			SwRemote = r.ReadByte();
			Spare = r.ReadBytes(3);
			Style = r.ReadByte();
			Mac = new PhysicalAddress(r.ReadBytes(6));
			BindIp = r.ReadIPAddress();
			BindIndex = r.ReadByte();
			Status2 = r.ReadByte();
			GoodOutputB = r.ReadBytes(4);
			Status3 = r.ReadByte();
			RDMNetDefaultResponderUID = r.ReadBytes(6);
			UserSpecific = r.ReadUInt16();
			BackgroundQueuePolicy = r.ReadByte();
			Filler = r.ReadBytes(10);
		}

		public int CompareTo(ArtPollReply other)
		{
			// Both values are bytes, so the difference stays within -255..255; BindIndex 1 against
			// 3 gives -2, which puts the first reply earlier.
			return BindIndex - other.BindIndex;
		}
	}
}
