/*
 * Declares JSON handlers that read and write the types they list through a JSerializer, given the
 * declared type, and ISerializeAsValue, whose Value is serialized as the type it reports.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Core.Serializer.Json {
  public interface IJSerializerHandler {
    List<Type> HandledTypes { get; }
    object Read(JSerializer s, Type declaredType);
    void Write(JSerializer s, Type declaredType, object o);
  }

  public interface ISerializeAsValue {
    Type GetSerializeType();
    object Value { get; set; }
  }
}
