/*
 * Parses RDM parameter data from a NetworkReader into PropertyBag sections. ReadPropertyBag walks
 * a bag's properties and works out a byte length for each one, either from its LengthHint, from
 * the bytes left in the stream, or, for the single flexible property, from a caller's sizeHint. It
 * then hands that length to Read, which dispatches by type to enums, generic lists, nested
 * CObjects or a per-type handler registered in the constructor. Runtime List properties go through
 * ParseRuntimeList, which clones an element template for each entry. Errors are rethrown as
 * PartialParseException, which carries the half-filled bag.
 */
using Core;
using Core.Ext;
using Core.Net.Ext;
using Core.Net.Misc;
using RDM.DeviceComponents;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static RDM.PID.PD.PDReader;

namespace RDM.PID.PD
{
    /// <summary>
    /// Marks a property whose length comes from whatever the rest of the section leaves over.
    /// </summary>
    public class PDFlexibleSizeHint : Attribute { }

    /// <summary>
    /// Represents a list of runtime defined PD sections.
    /// </summary>
    [Serializable]
    public class List
    {
        /// <summary>
        /// Element type of the list.
        /// </summary>
        public CObject ElementType = CObject.Create();

        /// <summary>
        /// List of PD Section elements.
        /// </summary>
        public List<CObject> Elements = new List<CObject>();
        /// <summary>
        /// The argument replaces the initializer's value, so new List() leaves ElementType null.
        /// ParseRuntimeList needs ElementType set in order to clone elements.
        /// </summary>
        public List(CObject elementType = null)
        {
            ElementType = elementType;
        }

        /// <summary>
        /// Joins every property value of every element, each followed by a space, with no break
        /// between elements. Two elements of (1, 2) give "1 2 1 2 ", and a null value adds only the
        /// space.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var e in Elements)
            {
                foreach (var p in e)
                    sb.Append(p.Value?.ToString() + " ");
            }
            return sb.ToString();
        }
    }

    public static class NetworkReaderExt
    {
        /// <summary>
        /// An RDM UID is read as its 6 raw bytes.
        /// </summary>
        public static RdmUid ReadRdmUid(this NetworkReader r)
            => new RdmUid(r.ReadBytes(6), false);
    }
    public static class NetworkWriterExt
    {
        public static void Write(this NetworkWriter w, RdmUid rdmUid)
            => w.Write(rdmUid.Bytes);
    }

    /// <summary>
    /// Properties read before the failure hold their parsed values in PartialParsedObject; the
    /// failing property and any after it keep their earlier values.
    /// </summary>
    public class PartialParseException : Exception
    {
        public PropertyBag PartialParsedObject;
        public PartialParseException(string message, PropertyBag partialParsedObject, Exception inner = null) : base(message, inner)
        {
            PartialParsedObject = partialParsedObject;
        }
    }

    public class PDReader : IDisposable
    {
        protected NetworkReader r;
        protected long RemainingLength => r.BaseStream.Length - r.BaseStream.Position;
        public delegate object ReadHandler(byte? lengthHint);
        /// <summary>
        /// Holds one handler per type. Dictionary.Add in RegisterHandler throws if a type is
        /// registered twice, and that includes the built-in types set in the constructor.
        /// </summary>
        Dictionary<Type, ReadHandler> Handlers = new Dictionary<Type, ReadHandler>();
        public PDReader(NetworkReader r)
        {
            this.r = r;
            // Fixed-size types ignore the length hint. The string and ByteData handlers need a
            // hint and throw when it is null.
            RegisterHandler<Boolean>((l) => r.ReadBoolean());
            RegisterHandler<byte>((l) => r.ReadByte());
            RegisterHandler<UInt16>((l) => r.ReadUInt16());
            RegisterHandler<UInt32>((l) => r.ReadUInt32());
            RegisterHandler<Int16>((l) => r.ReadInt16());
            RegisterHandler<Int32>((l) => r.ReadInt32());
            RegisterHandler<string>((l) =>
            {
                if (l == null) throw new Exception("Size hint for reading variable sized string property expected.");
                return r.ReadStringBuffer(l.Value);
            });
            RegisterHandler<ByteData>((l) =>
            {
                if (l == null) throw new Exception("Size hint for reading variable sized byte data expected.");
                return r.ReadByteData((int)l);
            });
        }

        public void RegisterHandler<T>(ReadHandler h)
        {
            Handlers.Add(typeof(T), h);
        }
        public void ReadPropertyBag<T>(T o, byte? sizeHint = null) where T : PropertyBag
        {
            // Counts the flexible properties seen so far; a bag may hold at most one.
            int flexIndex = 0;
            foreach (var p in o)
            {
                try
                {
                    var lengthHint = p.Attributes.GetFirstOrDefault<LengthHint>();
                    var flexible = p.Attributes.GetFirstOrDefault<PDFlexibleSizeHint>();

                    byte currentHintLength = 0;
                    // The (byte) cast on RemainingLength truncates: with 300 bytes left it gives
                    // 44, so lengths above 255 cannot be expressed.
                    if (lengthHint != null)
                    {
                        currentHintLength = Math.Min(lengthHint.Length, (byte)RemainingLength);
                    }
                    else
                    {
                        currentHintLength = (byte)RemainingLength;
                    }

                    if (IsFlexibleSize(p))
                    {
                        if (flexIndex > 0) 
                            throw new Exception("More than one flexible property encountered in pd section layout.");
                        // With a sizeHint, the flexible field gets what remains after the sizes of
                        // all other properties, which are matched by name. For example, a hint of
                        // 20 with the others summing to 7 gives 13. Without a sizeHint, the field
                        // keeps the length computed above.
                        if (sizeHint != null)
                        {
                            int sz = o.Where(x => x.Name != p.Name).Sum(x => x.ValueType.SizeOf());
                            currentHintLength = (byte)(sizeHint - sz);
                        }
                        flexIndex++;
                    }
                    // Runtime lists are filled in place, into the List object the property already
                    // holds, instead of replacing its value.
                    if (typeof(List).IsAssignableFrom(p.ValueType))
                    {
                        ParseRuntimeList((List)p.Value, currentHintLength);
                    }
                    else p.Value = Read(p.ValueType, currentHintLength);
                }
                catch (Exception e)
                {
                    // Wrapping each property's error names the failing field. A failure inside a
                    // nested CObject is wrapped again at each level it passes through.
                    throw new PartialParseException("Error parsing PD section at property " + p.Name, o, e);
                }
            }
        }

        /// <summary>
        /// A LengthHint always makes a property fixed-length, even when it is also marked with
        /// PDFlexibleSizeHint.
        /// </summary>
        protected bool IsFlexibleSize(IProperty p)
            =>  p.Attributes.GetFirstOrDefault<LengthHint>() == null
                && (p.ValueType == typeof(string)
                || p.ValueType == typeof(List)
                || p.ValueType.IsCollection()
                || p.Attributes.GetFirstOrDefault<PDFlexibleSizeHint>() != null);

        public void ParseRuntimeList(List list, byte? lenghtHint)
        {
            if (lenghtHint == null) throw new Exception("Length hint for reading variable sized list expected.");

            // Integer division drops leftover bytes: a hint of 10 with 3-byte elements reads 3
            // elements and leaves 1 byte unread. Each clone is read without a sizeHint and
            // appended to the elements already in the list.
            var elementSize = list.ElementType.Length();
            long? n = lenghtHint / elementSize;
            for (int i = 0; i < n; i++)
            {
                var o = list.ElementType.Clone(true);
                list.Elements.Add(o);
                ReadPropertyBag(o);
            }
        }
        public object Read(Type t, byte? lengthHint = null)
        {
            // Order matters here. Enums are checked before handlers, and any generic type is
            // treated as a list before the CObject or handler lookup runs.
            if (TryParseEnumValue(t, out Enum e)) return e;

            if (TryParseGenericList(t, out IList list, lengthHint)) return list;
            if (TryParseCObject(t, out CObject o, lengthHint)) return o;

            if (TryParseHandler(t, out object result, lengthHint)) return result;

            throw new Exception($"PDReader: Could not find handler to parse type {t}.");
        }

        protected bool TryParseCObject(Type t, out CObject o, byte? lengthHint)
        {
            o = null;
            if (typeof(CObject).IsAssignableFrom(t) == false) return false;
            o = t.CreateInstance<CObject>();
            // The nested object is read with no sizeHint, and lengthHint is not passed on, so any
            // flexible property inside it takes all remaining bytes.
            ReadPropertyBag(o);
            return true;
        }
        protected bool TryParseEnumValue(Type t, out Enum e)
        {
            if (t.IsEnum)
            {
                var dataType = t.GetEnumUnderlyingType();
                // The underlying type is read through Read without a hint, so its size is set by
                // that type's handler.
                e = (Enum)Enum.ToObject(t, Read(dataType));
                return true;
            }
            e = null;
            return false;
        }

        protected bool TryParseGenericList(Type t, out IList list, byte? sizeHint = null)
        {
            list = null;
            if (t.IsGenericType == false) return false;
            // Single() throws unless the type has exactly one generic argument.
            var et = t.GetGenericArguments().Single();
            if (et.IsGenericType == true) throw new Exception("Generic list element types are not supported: " + et.Name);
            list = t.CreateInstance<IList>();
            // A null sizeHint makes the loop condition false and yields an empty list. Otherwise
            // the element count is sizeHint divided by the element size, and each element is read
            // with its own size as the hint.
            for (int i = 0; i < sizeHint / et.SizeOf(); i++)
                list.Add(Read(et, (byte?)et.SizeOf()));
            return true;
        }

        protected bool TryParseHandler(Type t, out Object o, byte? lengthHint)
        {
            if (Handlers.TryGetValue(t, out ReadHandler handler))
            {
                o = handler.Invoke(lengthHint);
                return true;
            }
            o = null;
            return false;
        }

        public void Dispose()
        {
            // Disposing the PDReader also disposes the NetworkReader it was given.
            r?.Dispose();
        }
    }
}
