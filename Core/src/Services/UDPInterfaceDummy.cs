/*
 * Interface description with no backing adapter that holds a caller-given name, description and
 * hardware address; it takes part in subnet and broadcast calculations but refuses to open
 * sockets.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Core.Services;
public class UDPInterfaceDummy : UDPInterfaceBase
{
    public override string Name { get; }

    public override string Description { get; }

    public override PhysicalAddress PhysicalAddress { get; }

    public UDPInterfaceDummy(string name, string description, IPAddress ipAddress, IPAddress mask, PhysicalAddress? physicalAddress = null)
        : base(networkInterface: null, ipAddress, mask, bindToInterfaceIP: true)
    {
        Name = name;
        Description = description;
        // A null hardware address becomes PhysicalAddress.None, matching the base class default.
        PhysicalAddress = physicalAddress ?? PhysicalAddress.None;
    }

    public override IUDPSocket Create(int localPort, IPEndPoint? broadcastEndpoint = null)
        => throw new NotSupportedException("DummyInterface does not support creating sockets.");
}
