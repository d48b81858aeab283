/*
 * Text serializer contract whose generic default methods pass typeof(T) as the declared type;
 * Write<T> forwards an optional version, while Read<T> always leaves useVersioning false.
 */
using System;
using System.IO;

namespace Core.Serializer;

public interface ITextSerializer
{
	public void Write<T>(TextWriter w, T obj, Version version = null, bool circularReferences = true)
	{
		Write(w, typeof(T), obj, version, circularReferences);
	}

	public T Read<T>(TextReader r)
	{
		return (T)Read(r, typeof(T));
	}

	void Write(TextWriter w, Type declaredType, object obj, Version? version = null, bool circularReferences = true);

	object Read(TextReader r, Type declaredType, bool useVersioning = false);
}
