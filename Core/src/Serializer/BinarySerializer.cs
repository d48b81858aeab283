/*
 * Resolves a registered IBinarySerializer implementation by interface type and forwards reads and
 * writes to it, with a helper that serializes a value into a fresh byte array.
 */
using System;
using System.IO;
using Core.Ext;
using Core.Misc;

namespace Core.Serializer;

internal class BinarySerializer
{
	protected static Registry<IBinarySerializer> Registry = new Registry<IBinarySerializer>();

	public static T Get<T>() where T : class, IBinarySerializer
	{
		return Registry.Get<T>().Items.FirstOrException<IBinarySerializer>($"No serializer implementation found for interface {typeof(T)}.") as T;
	}

	public static void Write<T>(BinaryWriter w, object o) where T : class, IBinarySerializer
	{
		// Passes the runtime type of o as the declared type, not T, so the implementation sees the
		// value's concrete type.
		Get<T>().Write(w, o.GetType(), o);
	}

	public static byte[] WriteToArray<T, DeclType>(DeclType o) where T : class, IBinarySerializer
	{
		using MemoryStream ms = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(ms);
		Get<T>().Write(w, o);
		return ms.ToArray();
	}

	public static object Read<T>(BinaryReader r, Type declType) where T : class, IBinarySerializer
	{
		return Get<T>().Read(r, declType);
	}

	public static DeclType Read<T, DeclType>(BinaryReader r) where T : class, IBinarySerializer
	{
		return Get<T>().Read<DeclType>(r);
	}
}
