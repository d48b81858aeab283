using Core.Net.Misc;
using Core.Net.UDP;
using Core.Ext;
using System;
using System.Text;

namespace ArtNet.Packets
{
    /// <summary>
    /// Attribute to hold OpCode for Packets
    /// </summary>
    public class OpCodeAttribute : Attribute
	{
		public ArtNetParser.OpCode Value;
		public OpCodeAttribute()
		{ }
		public OpCodeAttribute(ArtNetParser.OpCode o)
		{
			Value = o;
		}
	}

	public abstract class ArtNetPacket : UDPPacket
	{
		/// <summary>
		/// Eight bytes including the trailing NUL, which is part of the header.
		/// </summary>
		public const string ID = "Art-Net\0";
		public const ushort ProtVer = 14;

		protected override void Compile(NetworkWriter w)
		{
			// Each concrete packet needs an OpCode attribute; without one, GetAttribute likely
			// returns null and the .Value access throws.
			ArtNetParser.OpCode key = GetType().GetAttribute<OpCodeAttribute>(true).Value;

			w.Write(Encoding.ASCII.GetBytes(ID));
			w.WriteLittleEndian((ushort)key);
		}

		public override void Parse(NetworkReader r)
		{
			// Skips the 8 ID bytes plus the 2-byte opcode; derived Parse methods start reading
			// right after them.
			r.ReadBytes(ID.Length + 2); // we dont need to op code we already got that. just advance to skip the header
		}
	}
}
