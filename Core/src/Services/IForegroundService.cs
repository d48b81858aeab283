/*
 * Declares a disposable service with Acquire and Release operations.
 */
using System;

namespace Core.Services {
  public interface IForegroundService : IDisposable {
    void Acquire();
    void Release();
  }
}
