/*
 * Declares a callback that receives a value together with its Type.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;

namespace Core.Ext {
  public delegate void Visitor(Type t, object value);
}
