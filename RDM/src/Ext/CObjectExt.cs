/*
 * Serializes and deserializes property bags in the parameter-data wire format through
 * network-order writer and reader wrappers. The data is either bare or preceded by a one-byte
 * length. The byte-array overloads wrap the stream-based ones in a MemoryStream.
 */
using Core;
using Core.Ext;
using Core.Net.Misc;
using RDM.PID.PD;
using System.IO;
using System.Runtime.CompilerServices;



namespace RDM.Ext;

public static class CObjectExt
{
	public static void ToBinary ( this PropertyBag o, BinaryWriter writer_o )
	{
		using PDWriter a = new(new NetworkWriter(writer_o), leaveOpen: false);
		a.Write(o);
	}

	public static byte[] ToBinary ( this PropertyBag o )
	{
		using MemoryStream memoryStream = new();
		using BinaryWriter b = new(memoryStream);
		o.ToBinary(b);
		return memoryStream.ToArray();
	}

	public static void ToBinaryWithLength ( this PropertyBag o, BinaryWriter writer_o )
	{
		MemoryStream ms = new();
		BinaryWriter b = new(ms);
		o.ToBinary(b);

		byte[] packed = ms.ToArray();
		// The cast keeps only the low 8 bits, so a 300-byte bag gets the prefix 44.
		writer_o.Write((byte)packed.Length);
		writer_o.Write(packed);
	}

	public static byte[] ToBinaryWithLength ( this PropertyBag o )
	{

		using MemoryStream memoryStream = new();
		using BinaryWriter b = new(memoryStream);
		o.ToBinaryWithLength(b);
		return memoryStream.ToArray();
	}

	public static T FromBinary<T> ( this T o, byte[] test_bytes )
	where T : PropertyBag
	{
		using var ms = new MemoryStream(test_bytes);
		using var reader = new BinaryReader(ms);
		using PDReader d = new(new NetworkReader(reader, leaveOpen: true));
		// The whole array length is used as the bag length, so this input must not carry a length
		// prefix.
		d.ReadPropertyBag(o, (byte)test_bytes.Length);
		return o;
	}
	public static T FromPDBinary<T> ( this T o, BinaryReader b )
	where T : PropertyBag
	{
		// This reads the prefix written by ToBinaryWithLength; that many following bytes then form
		// the bag.
		byte length = new NetworkReader(b, true).ReadByte();
		PDReader d = new(new(b, leaveOpen: true));
		d.ReadPropertyBag(o, length);
		return o;
	}
	public static void FromPDBinary<T> ( this T o, byte[] a )
	where T : PropertyBag
	{
		using var ms = new MemoryStream(a);
		using var reader = new BinaryReader(ms);

		// This is the counterpart of ToBinaryWithLength(); the array must start with the length
		// byte.
		o.FromPDBinary(reader);
	}
}
