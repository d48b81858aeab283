/*
 * Declares a platform service that opens a given Uri.
 */
using System;

namespace Core.Services {
  public interface IBrowserIntegration {
    void Open(Uri uri);
  }
}
