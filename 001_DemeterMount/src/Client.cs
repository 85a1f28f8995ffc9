using System.Buffers;
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DemeterMount;

public sealed record RemoteEntry(string Path, bool Directory, long Length, DateTimeOffset Modified, string? ETag = null);
/// <summary>
/// Deserialization fails if any of the three values is absent.
/// </summary>
public sealed record RemoteVolume([property: JsonRequired] ulong Total, [property: JsonRequired] ulong Used, [property: JsonRequired] ulong Available);
public sealed record UploadProgress(string Id, long Offset, long Length, bool Complete);

public sealed class RemoteException : IOException
{
    public int Status { get; }
    public RemoteException(int status, string message) : base(message) => Status = status;
}

public sealed class OpenFile
{
    internal SemaphoreSlim Gate { get; } = new(1);
    internal object SaveGate { get; } = new();

    internal OpenFile(RemoteEntry entry) => Entry = entry;
    internal FileStream? Local { get; set; }
    internal EditJournal? Journal { get; set; }
    internal int References { get; set; }
    public RemoteEntry Entry { get; internal set; }
    public bool Dirty { get; internal set; }
    public bool Deleted { get; internal set; }
    internal RemoteException? SaveFailure { get; set; }
    internal CancellationTokenSource? ActiveSave { get; set; }
    internal int DeleteRequests { get; set; }
    internal int PendingDeletes { get; set; }
    internal long CopyLengthHint { get; set; }
    internal CopyUpload? Copy { get; set; }
    /// <summary>
    /// Prefers the local copy's length once one exists, since it may differ from the remote.
    /// </summary>
    public long Length => Local?.Length ?? Entry.Length;
}

sealed class ReadCache(DemeterClient client)
{
    const int BlockSize = 1024 * 1024;
    const int MaximumBlocks = 64;
    readonly object sync = new();
    readonly Dictionary<BlockKey, LinkedListNode<Block>> blocks = [];
    readonly LinkedList<Block> recent = [];

    async Task<byte[]> Load(RemoteEntry entry, long offset, CancellationToken ct)
    {
        // The final block can be short: for a 2.5 MiB file, the block at 2 MiB holds 512 KiB.
        var length = (int)Math.Min(BlockSize, entry.Length - offset);
        byte[] data = new byte[length];
        if (await client.Read(entry, offset, data, ct) != length)
            throw new EndOfStreamException("Incomplete remote read block.");
        return data;
    }

    async Task<byte[]> Get(RemoteEntry entry, long offset, CancellationToken ct)
    {
        var key = new BlockKey(entry.Path, entry.ETag, entry.Length, offset);
        LinkedListNode<Block> node;
        lock (sync)
        {
            if (blocks.TryGetValue(key, out var existing))
            {
                node = existing;
                recent.Remove(node);
                recent.AddFirst(node);
            }
            else
            {
                // Lazy makes concurrent readers of the same block share one Load instead of each
                // fetching it.
                node = recent.AddFirst(new Block(key, new Lazy<Task<byte[]>>(() => Load(entry, offset, ct))));
                blocks.Add(key, node);
                // Keeps at most 64 blocks (64 MiB) by evicting the least recently used one from
                // the tail.
                if (blocks.Count > MaximumBlocks)
                {
                    var victim = recent.Last!;
                    recent.RemoveLast();
                    blocks.Remove(victim.Value.Key);
                }
            }
        }
        try { return await node.Value.Data.Value.WaitAsync(ct); }
        catch
        {
            lock (sync)
                if (blocks.TryGetValue(key, out var current) && current == node)
                {
                    blocks.Remove(key);
                    recent.Remove(node);
                }
            throw;
        }
    }

    public async Task<int> Read(RemoteEntry entry, long offset, Memory<byte> buffer, CancellationToken ct)
    {
        // Reads at or past the end return 0. Longer buffers are clamped to the bytes that remain.
        var wanted = (int)Math.Min(buffer.Length, Math.Max(0, entry.Length - offset));
        var copied = 0;
        while (copied < wanted)
        {
            var position = offset + copied;
            // Offsets map to aligned blocks: position 2,621,440 lies in block 2,097,152 at index
            // 524,288.
            var blockOffset = position / BlockSize * BlockSize;
            var block = await Get(entry, blockOffset, ct);
            var blockIndex = (int)(position - blockOffset);
            var count = Math.Min(wanted - copied, block.Length - blockIndex);
            block.AsMemory(blockIndex, count).CopyTo(buffer[copied..]);
            copied += count;
        }
        return copied;
    }

    // Key equality includes remote identity and the read parameters.
    sealed record BlockKey(string Path, string? ETag, long Length, long Offset);
    sealed record Block(BlockKey Key, Lazy<Task<byte[]>> Data);
}
