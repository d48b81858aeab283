/*
 * Abstracts a reflected member: its name, value type, underlying MemberInfo and attributes, plus
 * reading and writing its value on a given instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Core.Reflection {
  public interface IMember {
    string Name { get; }
    Type ValueType { get; }
    MemberInfo MemberInfo { get; }
    IEnumerable<Attribute> Attributes { get; }
    T? GetAttribute<T>() where T : Attribute;
    bool HasAttribute<T>() where T : Attribute;
    void Set(object o, object value);
    object Get(object o);
  }
}
