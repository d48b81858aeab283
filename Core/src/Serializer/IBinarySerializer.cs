/*
 * Binary serializer contract whose generic Write and Read default methods pass typeof(T) as the
 * declared type to the non-generic members that implementers provide.
 */
using System;
using System.IO;

namespace Core.Serializer;

public interface IBinarySerializer
{
	public void Write<T>(BinaryWriter w, T obj, bool circularReferences = true)
	{
		Write(w, typeof(T), obj, circularReferences);
	}

	public T Read<T>(BinaryReader r)
	{
		return (T)Read(r, typeof(T));
	}

	void Write(BinaryWriter w, Type declaredType, object obj, bool circularReferences = true);

	object Read(BinaryReader r, Type declaredType);
}
