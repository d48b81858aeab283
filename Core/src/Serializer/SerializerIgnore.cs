/*
 * Marker attribute with no members; it carries no data itself.
 */
using System;

namespace Core.Serializer;

public class SerializerIgnore : Attribute
{
}
