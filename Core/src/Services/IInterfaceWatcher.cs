/*
 * Holds a DynamicData cache of active UDP interfaces keyed by uint, and checks IP reachability.
 */
using System;
using System.Net;
using DynamicData;

namespace Core.Services {
  public interface IInterfaceWatcher : IDisposable {
    SourceCache<IUDPInterface, uint> ActiveInterfaces { get; }
    bool IsReachableIP(IPAddress address);
  }
}
