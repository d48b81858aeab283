/*
 * Counts active leases per node IP and port address in a concurrent map, where a key exists only
 * while its count is at least one. Acquire increments the count and raises the busy event on the
 * step from zero to one. Disposing a lease decrements the count through a compare-and-swap loop
 * and raises the free event when the entry is removed.
 */
using System.Collections.Concurrent;
using System.Net;

namespace CalraNo.telrebex;

/// <summary>
/// Tracks which ports of a node are currently busy with a task, so other work, like RDM device
/// discovery, can be kept off the port until it's free again.
/// </summary>
public sealed class ArtNetPortActivityRegistry
{
    /// <summary>
    /// Maps each port key to its number of outstanding leases.
    /// </summary>
    private readonly ConcurrentDictionary<PortKey, int> _busyPorts = new();

    public event EventHandler<ArtNetPortActivityChangedEventArgs>? PortActivityChanged;

    public bool IsBusy(ArtNetRdmDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return _busyPorts.ContainsKey(PortKey.FromDevice(device));
    }

    public bool IsBusy(IPAddress nodeIP, ArtNetPortAddress portAddress)
    {
        // A null IP maps to IPAddress.None, the same as FromDevice, so both overloads look up
        // identical keys.
        return _busyPorts.ContainsKey(new PortKey((nodeIP ?? IPAddress.None).ToString(), portAddress.Combined));
    }

    public bool HasBusyPorts => !_busyPorts.IsEmpty;

    /// <summary>
    /// Marks the port of the <paramref name="device"/> as busy until the returned lease is disposed.
    /// Leases are reference counted, a port stays busy while any lease is held for it.
    /// </summary>
    public PortLease Acquire(ArtNetRdmDevice device)
    {
        ArgumentNullException.ThrowIfNull(device);

        var key = PortKey.FromDevice(device);
        var count = _busyPorts.AddOrUpdate(key, 1, (_, current) => current + 1);

        // A count of 1 means this was the first lease, so only that acquire reports the port as
        // busy.
        if (count == 1)
        {
            PortActivityChanged?.Invoke(this, new ArtNetPortActivityChangedEventArgs(
                device.NodeIP, device.PortAddress, isBusy: true));
        }

        return new PortLease(this, key, device.NodeIP, device.PortAddress);
    }

    private void Release(PortKey key, IPAddress nodeIP, ArtNetPortAddress portAddress)
    {
        // Retries until a decrement or removal succeeds against the value just read, since other
        // threads may change the count in between.
        while (true)
        {
            if (!_busyPorts.TryGetValue(key, out var count))
            {
                // The entry is already gone, so no event is raised.
                return;
            }

            if (count > 1)
            {
                if (_busyPorts.TryUpdate(key, count - 1, count))
                {
                    return;
                }

                continue;
            }

            // Removes the entry only if it still holds the count read above; if a concurrent
            // acquire raised it to 2, removal fails and the loop takes the decrement path.
            if (_busyPorts.TryRemove(new KeyValuePair<PortKey, int>(key, count)))
            {
                break;
            }
        }

        PortActivityChanged?.Invoke(this, new ArtNetPortActivityChangedEventArgs(
            nodeIP, portAddress, isBusy: false));
    }

    public sealed class PortLease : IDisposable
    {
        private readonly ArtNetPortActivityRegistry _registry;
        private readonly PortKey _key;
        private readonly IPAddress _nodeIP;
        private readonly ArtNetPortAddress _portAddress;
        private int _disposed;

        internal PortLease(ArtNetPortActivityRegistry registry, PortKey key, IPAddress nodeIP,
            ArtNetPortAddress portAddress)
        {
            _registry = registry;
            _key = key;
            _nodeIP = nodeIP;
            _portAddress = portAddress;
        }

        public void Dispose()
        {
            // Only the first Dispose call releases the lease, so the count is never decremented
            // twice for one lease.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _registry.Release(_key, _nodeIP, _portAddress);
        }
    }

    /// <summary>
    /// The IP is kept as text together with the combined port address, so two equal addresses give
    /// equal keys.
    /// </summary>
    internal readonly record struct PortKey(string NodeIP, ushort PortAddress)
    {
        public static PortKey FromDevice(ArtNetRdmDevice device)
        {
            return new PortKey((device.NodeIP ?? IPAddress.None).ToString(), device.PortAddress.Combined);
        }
    }
}

public sealed class ArtNetPortActivityChangedEventArgs : EventArgs
{
    public ArtNetPortActivityChangedEventArgs(IPAddress nodeIP, ArtNetPortAddress portAddress, bool isBusy)
    {
        NodeIP = nodeIP;
        PortAddress = portAddress;
        IsBusy = isBusy;
    }

    public IPAddress NodeIP { get; }

    public ArtNetPortAddress PortAddress { get; }

    public bool IsBusy { get; }
}
