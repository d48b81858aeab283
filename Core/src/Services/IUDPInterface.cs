using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Core.Services {
  /// <summary>
  /// Equivalent of the C# native NetworkInterface class, Described here: https://learn.microsoft.com/en-us/dotnet/api/system.net.networkinformation.networkinterface?view=net-9.0
  /// implementing the minimum functionality required for this application, review here: https://learn.microsoft.com/en-us/dotnet/api/system.net.sockets?view=net-9.0
  /// </summary>
  public interface IUDPInterface : IDisposable {
    string Name { get; }
    string Description { get; }
    IPAddress IPAddress { get; }
    IPAddress BroadcastAddress { get; }
    IPAddress Netmask { get; }
    PhysicalAddress PhysicalAddress { get; }
    NetworkInterface NetworkInterface { get; }
    /// <summary>
    /// The broadcast endpoint defaults to null; the null-forgiving default only suppresses the
    /// nullable warning.
    /// </summary>
    IUDPSocket Create(int localPort, IPEndPoint broadcastEndpoint = null!);
  }
}
