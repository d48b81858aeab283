using CalraNo.solmelor.Protocol;

namespace CalraNo.solmelor.Simulation;

/// <summary>
/// Stream that behaves like the IPT's serial line, but is fed by <see cref="IpTesterSimulator"/> instead of a COM port.
/// </summary>
/// <remarks>
/// When the host writes a request frame, the bytes are collected until a complete frame arrived; the simulator then
/// produces its response asynchronously and the frame is returned through <see cref="Read(Span{byte})"/>.
/// </remarks>
internal sealed class SimulatedStream : Stream
{
    private readonly IpTesterSimulator _simulator;
    private readonly object _gate = new();
    private readonly Queue<byte> _input = new();
    private readonly List<byte> _pending = [];
    private bool _closed;

    public SimulatedStream(IpTesterSimulator simulator)
    {
        _simulator = simulator;
    }

    /// <summary>Whether the simulated port is closed.</summary>
    public bool IsClosed
    {
        get
        {
            lock (_gate)
            {
                return _closed;
            }
        }
    }

    /// <inheritdoc />
    public override bool CanRead => true;

    /// <inheritdoc />
    public override bool CanSeek => false;

    /// <inheritdoc />
    public override bool CanWrite => true;

    /// <inheritdoc />
    public override long Length => throw new NotSupportedException();

    /// <inheritdoc />
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>Delivers bytes sent by the simulated IPT to the host.</summary>
    public void Enqueue(ReadOnlySpan<byte> data)
    {
        lock (_gate)
        {
            // Data arriving after close is dropped, so a late asynchronous response cannot refill
            // a closed port.
            if (_closed)
            {
                return;
            }

            foreach (byte value in data)
            {
                _input.Enqueue(value);
            }

            // Wakes a reader blocked in Read as soon as response bytes are available.
            Monitor.PulseAll(_gate);
        }
    }

    /// <summary>Drops every unread byte of the host-visible input buffer.</summary>
    public void ClearInput()
    {
        lock (_gate)
        {
            _input.Clear();
        }
    }

    /// <summary>Closes the port and wakes pending readers.</summary>
    public void CloseStream()
    {
        lock (_gate)
        {
            _closed = true;
            // Clearing here, together with the closed check in Enqueue, keeps a closed port
            // permanently empty.
            _input.Clear();
            Monitor.PulseAll(_gate);
        }
    }

    /// <inheritdoc />
    public override int Read(Span<byte> buffer)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_closed, this);

            if (_input.Count == 0)
            {
                // Waits at most 100 ms, like a serial read timeout; a pulse can also come from
                // ClearInput's absence, so the count is re-checked below.
                _ = Monitor.Wait(_gate, millisecondsTimeout: 100);
            }

            // Close may have happened during the wait; a closed port throws instead of reporting a
            // timeout.
            ObjectDisposedException.ThrowIf(_closed, this);

            if (_input.Count == 0)
            {
                // An empty buffer after the wait is reported as TimeoutException, never as a
                // zero-byte read, which Stream callers would treat as end of stream.
                throw new TimeoutException();
            }

            int count = Math.Min(buffer.Length, _input.Count);
            for (int index = 0; index < count; index++)
            {
                buffer[index] = _input.Dequeue();
            }

            return count;
        }
    }

    /// <inheritdoc />
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    /// <inheritdoc />
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        // _pending is not locked, so writes are expected from a single host thread.
        ObjectDisposedException.ThrowIf(IsClosed, this);

        _pending.AddRange(buffer.ToArray());
        ProcessPending();
    }

    /// <inheritdoc />
    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    /// <inheritdoc />
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        Write(buffer.Span);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc />
    public override void Flush()
    {
    }

    /// <inheritdoc />
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    /// <inheritdoc />
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CloseStream();
        }

        base.Dispose(disposing);
    }

    /// <summary>Extracts complete frames from the bytes written by the host and hands them to the simulator.</summary>
    private void ProcessPending()
    {
        while (true)
        {
            int start = FindHeader();
            if (start < 0)
            {
                // Without a header the whole buffer is discarded, which also drops a lone trailing
                // 'I' that a later 'P' would have completed.
                _pending.Clear();
                return;
            }

            if (start > 0)
            {
                // Drops noise before the header so the frame always starts at index 0.
                _pending.RemoveRange(0, start);
            }

            // The length field sits at bytes 6..7, so at least 8 bytes are needed to read it.
            if (_pending.Count < 8)
            {
                return;
            }

            // Fixed frame overhead is 12 bytes: 8 header bytes, 2 CRC bytes and 2 end-marker
            // bytes; a 4-byte payload gives a 16-byte frame.
            int length = 12 + (_pending[6] << 8 | _pending[7]);
            if (_pending.Count < length)
            {
                return;
            }

            byte[] frame = _pending.GetRange(0, length).ToArray();
            // The bytes are removed before parsing, so a corrupt frame is skipped rather than
            // rescanned forever.
            _pending.RemoveRange(0, length);

            try
            {
                IpTesterFrame parsed = FrameCodec.Parse(frame);
                // The response is not awaited; it reaches the host later through Enqueue.
                _ = _simulator.RespondAsync(this, parsed, frame.Length);
            }
            catch (IpTesterProtocolException)
            {
                // The IPT drops corrupted frames without an answer.
            }
        }
    }

    private int FindHeader()
    {
        for (int index = 0; index + 1 < _pending.Count; index++)
        {
            if (_pending[index] == (byte)'I' && _pending[index + 1] == (byte)'P')
            {
                return index;
            }
        }

        return -1;
    }
}
