using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalraNo.zalleria;

namespace LanteTra.Services;

/// <summary>
/// Reads NFC tags chunk-aware and resumes across interruption.
///
/// A long read is split into several sessions: when a session is interrupted, call
/// <see cref="MarkInterrupted"/>, present the tag again and call <see cref="ContinueAsync"/>;
/// chunks that were already read are not read again.
/// </summary>
public sealed class NfcResumableRead
{
    /// <summary>
    /// The size of one chunk read from the tag.
    /// </summary>
    public const int ChunkSize = 128;

    /// <summary>
    /// The memory size covered by the read, not necessarily the size of the NFC chip. Areas
    /// beyond it are rejected with <see cref="NfcDataException"/>.
    /// </summary>
    public const int MemorySize = 8192;

    /// <summary>
    /// The size of the header itself — independent of the chunk size.
    /// </summary>
    private const int HeaderSize = 32;

    private readonly Func<BelritoHeader, IEnumerable<(int Start, int Length)>> _areaSelector;
    private readonly byte[] _buffer = new byte[MemorySize];
    /// <summary>
    /// One flag per chunk: 8192 / 128 = 64 chunks.
    /// </summary>
    private readonly bool[] _chunkRead = new bool[MemorySize / ChunkSize];

    private int[] _requiredChunks = Array.Empty<int>();

    public NfcResumableRead(Func<BelritoHeader, IEnumerable<(int Start, int Length)>> areaSelector)
    {
        _areaSelector = areaSelector;
    }

    /// <summary>
    /// The header; <c>null</c> until the first read.
    /// </summary>
    public BelritoHeader? Header { get; private set; }

    /// <summary>
    /// The raw bytes of the header and of the areas requested by <see cref="_areaSelector"/>;
    /// everything else stays zero.
    /// </summary>
    public byte[] Buffer => _buffer;

    /// <summary>
    /// The number of session interruptions so far — for diagnostics only.
    /// </summary>
    public int Interruptions { get; private set; }

    /// <summary>
    /// The progress in percent, updated after every chunk. The progress notification relies on
    /// this instead of counting chunks itself.
    /// </summary>
    public int Percent
    {
        get
        {
            if (_requiredChunks.Length == 0)
            {
                return 0;
            }

            // Integer percent over required chunks only; 10 of 64 read gives 15.
            return _requiredChunks.Count(i => _chunkRead[i]) * 100 / _requiredChunks.Length;
        }
    }

    /// <summary>
    /// <c>true</c> as soon as header and all required chunks are available.
    /// </summary>
    public bool IsComplete => Header != null && _requiredChunks.All(i => _chunkRead[i]);

    public void Reset()
    {
        Array.Clear(_buffer);
        Array.Clear(_chunkRead);
        _requiredChunks = Array.Empty<int>();
        Header = null;
        Interruptions = 0;
    }

    public void MarkInterrupted()
    {
        Interruptions++;
    }

    /// <summary>
    /// Continues reading with the given tag. Every required chunk is read at most once — a
    /// resumed session only fetches the remainder. Throws <see cref="NfcDataException"/> on
    /// invalid memory data.
    /// </summary>
    public async Task ContinueAsync(INFCService tag, Action<int>? progress = null)
    {
        // The header is read again every session to detect a different tag before any chunk is
        // reused.
        byte[] headerData = await tag.Read(0, HeaderSize);

        BelritoHeader header;
        try
        {
            header = BelritoNFC.ReadHeader(headerData);
        }
        catch (ArgumentException ex)
        {
            throw new NfcDataException("The NFC header of the fixture is invalid", ex);
        }

        // Another tag than the one being read: discard instead of mixing the areas.
        // The tags are told apart by the raw header bytes.
        if (Header != null && !Header.RawData.AsSpan().SequenceEqual(headerData))
        {
            LogService.Instance.Info("NFC", "Different tag detected, restarting the read.");
            // The interruption count survives the restart so diagnostics still cover the whole
            // read.
            int interruptions = Interruptions;
            Reset();
            Interruptions = interruptions;
        }

        if (Header == null)
        {
            Header = header;
            // Read once; a resumed session on the same tag keeps the header and chunk list from
            // the first session.
            System.Buffer.BlockCopy(headerData, 0, _buffer, 0, HeaderSize);
            _requiredChunks = GetRequiredChunks(header);
        }

        // After an interruption the progress shows the already read part immediately, instead of
        // counting up from zero.
        progress?.Invoke(Percent);

        foreach (int index in _requiredChunks)
        {
            if (_chunkRead[index])
            {
                continue;
            }

            int start = index * ChunkSize;

            // A reader that rejects the length returns null, so the result is checked instead of
            // letting the copy fail with an unhelpful exception.
            byte[]? chunk = await tag.Read((ushort)start, ChunkSize);
            if (chunk == null || chunk.Length != ChunkSize)
            {
                throw new InvalidOperationException($"Chunk at {start} returned {chunk?.Length ?? 0} bytes instead of {ChunkSize}");
            }

            System.Buffer.BlockCopy(chunk, 0, _buffer, start, ChunkSize);
            // Marked only after the copy, so a chunk interrupted mid-read is fetched again next
            // session.
            _chunkRead[index] = true;
            progress?.Invoke(Percent);
        }
    }

    /// <summary>
    /// The chunks that cover the areas requested for this header.
    /// </summary>
    private int[] GetRequiredChunks(BelritoHeader header)
    {
        var chunks = new SortedSet<int>();

        foreach ((int start, int length) in _areaSelector(header))
        {
            if (length <= 0)
            {
                continue;
            }

            // Start 8100 with length 200 ends at 8300 and is rejected; zero or negative lengths
            // were skipped before this check.
            if (start < 0 || start + length > MemorySize)
            {
                throw new NfcDataException($"Area {start}+{length} exceeds the NFC memory");
            }

            // Chunks covering the inclusive byte range: start 100, length 60 covers bytes 100 to
            // 159, so chunks 0 and 1.
            for (int chunk = start / ChunkSize; chunk <= (start + length - 1) / ChunkSize; chunk++)
            {
                chunks.Add(chunk);
            }
        }

        // The sorted set removes overlaps between areas and yields ascending order, so chunks are
        // read front to back.
        return chunks.ToArray();
    }
}
