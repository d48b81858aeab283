using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using CalraNo.telrebex.ArtNet;
using CalraNo.telrebex.RDM;
using CalraNo.telrebex.RDM.Ftc;

namespace CalraNo.telrebex;

public enum ArtNetLogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}

/// <summary>
/// Contract for operations run by the runtime: start, periodic tick, packet handling, then stop.
/// </summary>
public interface IArtNetOperation
{
    ValueTask StartAsync(ArtNetRuntime runtime, CancellationToken cancellationToken);
    ValueTask StopAsync(CancellationToken cancellationToken);
    ValueTask TickAsync(ArtNetRuntime runtime, CancellationToken cancellationToken);
    /// <summary>
    /// Receives every parsed packet together with its sender endpoint.
    /// </summary>
    ValueTask HandlePacketAsync(ArtNetRuntime runtime, ArtNetPacket packet, IPEndPoint remoteEndPoint, CancellationToken cancellationToken);
}

/// <summary>
/// Settings of an <see cref="ArtNetRuntime"/>.
/// </summary>
public sealed class ArtNetRuntimeOptions
{
    /// <summary>
    /// Interval of the heartbeat that runs every operation's TickAsync.
    /// </summary>
    public TimeSpan TickInterval { get; init; } = TimeSpan.FromMilliseconds(50);
}

/// <summary>
/// The Art-Net engine: one UDP socket on port 6454 tied to the chosen interface, one FIFO send
/// queue, a receive loop that hands every parsed packet to every operation and one tick loop that
/// runs the operations' TickAsync one after another. It also holds the registries of the nodes and
/// RDM devices the operations discover.
/// </summary>
public sealed class ArtNetRuntime : IAsyncDisposable
{
    private const string LogSource = "ArtNetRuntime";
    private const int ArtNetPort = 6454;

    private readonly NetworkInterface _networkInterface;
    private readonly ArtNetRuntimeOptions _options;
    private readonly Lock _operationsLock = new();
    /// <summary>
    /// Copy-on-write, so the loops iterate a stable array while operations are added or removed.
    /// </summary>
    private IArtNetOperation[] _operations = [];
    private readonly ConcurrentDictionary<string, ArtNetNode> _nodes = new();
    private readonly ConcurrentDictionary<RdmUid, ArtNetRdmDevice> _devices = new();
    private readonly System.Threading.Channels.Channel<(IPEndPoint Target, byte[] Data, ArtNetPacket Packet)> _sendQueue =
        System.Threading.Channels.Channel.CreateBounded<(IPEndPoint, byte[], ArtNetPacket)>(1024);
    private Socket? _socket;
    private CancellationTokenSource? _loopCancellation;
    private Task[] _loops = [];
    private volatile bool _isRunning;

    public ArtNetRuntime(NetworkInterface networkInterface, ArtNetRuntimeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(networkInterface);
        _networkInterface = networkInterface;
        _options = options ?? new ArtNetRuntimeOptions();

        // Directed broadcast of the interface's subnet, e.g. 2.0.0.10/255.0.0.0 gives 2.255.255.255.
        // Without a usable mask this ends as 255.255.255.255.
        byte[] address = networkInterface.IPAddress.GetAddressBytes();
        byte[] mask = networkInterface.Mask?.GetAddressBytes() ?? [];
        for (int i = 0; i < address.Length; i++)
        {
            address[i] |= (byte)~(mask.Length == address.Length ? mask[i] : 0);
        }

        BroadcastAddress = new IPAddress(address);
    }

    public event EventHandler<Exception>? BackgroundException;

    /// <summary>
    /// Raised on a runtime thread for every announcement of a node, not only for new ones.
    /// </summary>
    public event EventHandler<ArtNetNode>? NodeDiscovered;

    /// <summary>
    /// Raised on a runtime thread for every announcement of a device, not only for new ones.
    /// </summary>
    public event EventHandler<ArtNetRdmDevice>? DeviceDiscovered;

    public bool IsRunning => _isRunning;

    public IPAddress BroadcastAddress { get; }

    /// <summary>
    /// True when the socket is tied to the chosen interface, so unicast to a node's IP leaves
    /// through it; otherwise callers broadcast.
    /// </summary>
    public bool IsInterfacePinned { get; private set; }

    public ArtNetPortActivityRegistry PortActivity { get; } = new();

    /// <summary>
    /// Snapshot of the known nodes.
    /// </summary>
    public IEnumerable<ArtNetNode> Nodes => _nodes.Values.ToArray();

    /// <summary>
    /// Snapshot of the known RDM devices.
    /// </summary>
    public IEnumerable<ArtNetRdmDevice> Devices => _devices.Values.ToArray();

    public void RegisterNode(ArtNetNode node)
    {
        _nodes[node.Key] = node;
        NodeDiscovered?.Invoke(this, node);
    }

    /// <summary>
    /// A device already known by its UID is replaced, so LastSeen moves on.
    /// </summary>
    public void RegisterDevice(ArtNetRdmDevice device)
    {
        _devices[device.Uid] = device;
        DeviceDiscovered?.Invoke(this, device);
    }

    /// <summary>
    /// Removes every device that matches and returns the removed ones.
    /// </summary>
    public IReadOnlyList<ArtNetRdmDevice> RemoveDevices(Func<ArtNetRdmDevice, bool> predicate)
    {
        List<ArtNetRdmDevice> removed = [];
        foreach (var entry in _devices)
        {
            if (predicate(entry.Value) && _devices.TryRemove(entry))
            {
                removed.Add(entry.Value);
            }
        }

        return removed;
    }

    /// <summary>
    /// An operation added to a running runtime is started before this returns.
    /// </summary>
    public void AddOperation(IArtNetOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (_isRunning)
        {
            operation.StartAsync(this, _loopCancellation!.Token).AsTask().GetAwaiter().GetResult();
        }

        lock (_operationsLock)
        {
            _operations = [.. _operations, operation];
        }
    }

    /// <summary>
    /// A removed operation of a running runtime is stopped before this returns.
    /// </summary>
    public bool RemoveOperation(IArtNetOperation operation)
    {
        lock (_operationsLock)
        {
            if (!_operations.Contains(operation))
            {
                return false;
            }

            _operations = _operations.Where(o => o != operation).ToArray();
        }

        if (_isRunning)
        {
            operation.StopAsync(CancellationToken.None).AsTask().GetAwaiter().GetResult();
        }

        return true;
    }

    public ValueTask EnqueueBroadcastAsync(ArtNetPacket packet, CancellationToken cancellationToken)
        => EnqueueSendAsync(BroadcastAddress, packet, cancellationToken);

    /// <summary>
    /// Queues the packet for the sender loop; packets leave in the order they were queued. Waits
    /// while the queue is full.
    /// </summary>
    public ValueTask EnqueueSendAsync(IPAddress target, ArtNetPacket packet, CancellationToken cancellationToken)
    {
        byte[] data = ArtNetPacketSerializer.Serialize(packet);
        return _sendQueue.Writer.WriteAsync((new IPEndPoint(target, ArtNetPort), data, packet), cancellationToken);
    }

    /// <summary>
    /// Opens the socket, starts every added operation and then the loops. If this throws, the
    /// socket is closed again.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_isRunning)
        {
            return;
        }

        Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.EnableBroadcast = true;
            if (OperatingSystem.IsWindows())
            {
                // Windows delivers broadcasts to a socket bound to the interface address.
                socket.Bind(new IPEndPoint(_networkInterface.IPAddress, ArtNetPort));
                IsInterfacePinned = true;
            }
            else
            {
                // Elsewhere a socket bound to a unicast address gets no broadcasts, so bind to any
                // address and tie the socket to the device instead.
                IsInterfacePinned = TryBindToInterface(socket);
                socket.Bind(new IPEndPoint(IPAddress.Any, ArtNetPort));
            }

            _loopCancellation = new CancellationTokenSource();
            foreach (var operation in _operations)
            {
                await operation.StartAsync(this, cancellationToken).ConfigureAwait(false);
            }
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        _socket = socket;
        _isRunning = true;
        ArtNetLog.Info(LogSource, $"Started on '{_networkInterface.Name}' ({_networkInterface.IPAddress}), broadcast {BroadcastAddress}, pinned {IsInterfacePinned}.");

        CancellationToken token = _loopCancellation.Token;
        _loops =
        [
            Task.Run(() => ReceiveLoopAsync(socket, token)),
            Task.Run(() => SendLoopAsync(socket, token)),
            Task.Run(() => TickLoopAsync(token)),
        ];
    }

    /// <summary>
    /// Stops every operation, ends the loops and closes the socket.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_isRunning)
        {
            return;
        }

        _isRunning = false;
        _loopCancellation!.Cancel();
        foreach (var operation in _operations)
        {
            try
            {
                await operation.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                RaiseBackgroundException(exception);
            }
        }

        _socket!.Dispose();
        _sendQueue.Writer.TryComplete();
        await Task.WhenAll(_loops).ConfigureAwait(false);
        _loopCancellation.Dispose();
        ArtNetLog.Info(LogSource, $"Stopped on '{_networkInterface.Name}'.");
    }

    private bool TryBindToInterface(Socket socket)
    {
        try
        {
            if (OperatingSystem.IsLinux() || OperatingSystem.IsAndroid())
            {
                // SO_BINDTODEVICE (SOL_SOCKET, 25) with the interface name.
                socket.SetRawSocketOption(1, 25, System.Text.Encoding.ASCII.GetBytes(_networkInterface.Name + "\0"));
                return true;
            }

            int index = NativeNetworkInterfaceEnumerator.GetInterfaceIndex(_networkInterface.Name);
            if (index != 0)
            {
                // IP_BOUND_IF (IPPROTO_IP, 25) with the interface index on Apple platforms.
                socket.SetRawSocketOption(0, 25, BitConverter.GetBytes(index));
                return true;
            }
        }
        catch (Exception exception)
        {
            ArtNetLog.Debug(LogSource, $"Tying the socket to '{_networkInterface.Name}' failed, falling back to broadcast: {exception.Message}");
        }

        return false;
    }

    private async Task ReceiveLoopAsync(Socket socket, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[2048];
        EndPoint anyEndPoint = new IPEndPoint(IPAddress.Any, 0);
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                SocketReceiveFromResult result = await socket.ReceiveFromAsync(buffer, SocketFlags.None, anyEndPoint, cancellationToken).ConfigureAwait(false);
                ArtNetPacket? packet = ArtNetPacketParser.Parse(buffer[..result.ReceivedBytes]);
                if (packet is null)
                {
                    continue;
                }

                IPEndPoint remote = (IPEndPoint)result.RemoteEndPoint;
                if (ArtNetLog.IsPacketTraceEnabled)
                {
                    ArtNetLog.Debug(LogSource, $"Received {packet.OpCode} ({result.ReceivedBytes} bytes) from {remote}.");
                }

                foreach (var operation in _operations)
                {
                    try
                    {
                        await operation.HandlePacketAsync(this, packet, remote, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        RaiseBackgroundException(exception);
                    }
                }
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.ConnectionReset)
            {
                // An ICMP port unreachable for an earlier send; nothing was received.
            }
            catch (Exception exception)
            {
                RaiseBackgroundException(exception);
            }
        }
    }

    private async Task SendLoopAsync(Socket socket, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var (target, data, packet) in _sendQueue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    await socket.SendToAsync(data, SocketFlags.None, target, cancellationToken).ConfigureAwait(false);
                    if (ArtNetLog.IsPacketTraceEnabled)
                    {
                        ArtNetLog.Debug(LogSource, $"Sent {packet.OpCode} ({data.Length} bytes) to {target}.");
                    }
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    RaiseBackgroundException(exception);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The single heartbeat: every tick runs the operations' TickAsync one after another.
    /// </summary>
    private async Task TickLoopAsync(CancellationToken cancellationToken)
    {
        using PeriodicTimer timer = new(_options.TickInterval);
        try
        {
            do
            {
                foreach (var operation in _operations)
                {
                    try
                    {
                        await operation.TickAsync(this, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        RaiseBackgroundException(exception);
                    }
                }
            }
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void RaiseBackgroundException(Exception exception)
    {
        try
        {
            BackgroundException?.Invoke(this, exception);
        }
        catch (Exception handlerException)
        {
            ArtNetLog.Debug(LogSource, $"BackgroundException handler failed: {handlerException.Message}");
        }
    }
}
