using System;

namespace Core.Services {
  /// <summary>
  /// Service to acquire a multicast lock.
  /// </summary>
  public interface IMulticastService : IDisposable {
    /// <summary>
    /// Acquire and Release are meant to be used as a pair.
    /// </summary>
    void Acquire();
    void Release();
  }
}
