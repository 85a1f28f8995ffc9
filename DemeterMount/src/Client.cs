/*
 * Talks to a remote file server over HTTP and caches file reads in memory. DemeterClient sends
 * each request with Basic credentials, parses JSON answers into the records declared here, turns
 * non-success statuses into RemoteException, and raises Mutation around every non-GET request.
 * ReadCache splits a read into 1 MiB aligned blocks and fetches missing ones through
 * DemeterClient.Read. It shares each pending fetch between concurrent readers and keeps at most 64
 * blocks in least-recently-used order. OpenFile only holds per-file state: locks, a local stream,
 * a journal, counters and flags.
 */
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
/// JsonRequired makes deserialization throw when any of the three counts is absent, instead of
/// silently reading it as 0.
/// </summary>
public sealed record RemoteVolume([property: JsonRequired] ulong Total, [property: JsonRequired] ulong Used, [property: JsonRequired] ulong Available);
public sealed record UploadProgress(string Id, long Offset, long Length, bool Complete);

public sealed class RemoteException : IOException
{
    /// <summary>
    /// Holds the HTTP status code, for example 412 when an If-Match precondition fails.
    /// </summary>
    public int Status { get; }
    public RemoteException(int status, string message) : base(message) => Status = status;
}

public sealed class OpenFile
{
    /// <summary>
    /// A one-slot SemaphoreSlim, so only one holder at a time and it can be awaited; SaveGate is a
    /// separate monitor lock object.
    /// </summary>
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
    /// Uses the local copy's length once a local stream is set, otherwise the length the server
    /// reported.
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
        // The last block of a file is shorter: a 2.5 MiB file read at offset 2 MiB loads 512 KiB.
        var length = (int)Math.Min(BlockSize, entry.Length - offset);
        byte[] data = new byte[length];
        // A short answer throws, so a truncated block is never cached as good data; Get then drops
        // the failed entry.
        if (await client.Read(entry, offset, data, ct) != length)
            throw new EndOfStreamException("Incomplete remote read block.");
        return data;
    }

    async Task<byte[]> Get(RemoteEntry entry, long offset, CancellationToken ct)
    {
        // ETag and Length in the key make a changed remote file miss its old blocks instead of
        // reusing them.
        var key = new BlockKey(entry.Path, entry.ETag, entry.Length, offset);
        LinkedListNode<Block> node;
        lock (sync)
        {
            if (blocks.TryGetValue(key, out var existing))
            {
                node = existing;
                // A hit moves the node to the front, so the list runs from most to least recently
                // used.
                recent.Remove(node);
                recent.AddFirst(node);
            }
            else
            {
                // Lazy makes concurrent readers of the same block share one Load instead of each
                // fetching it. The Load takes no reader's token, since each reader waits with its own.
                node = recent.AddFirst(new Block(key, new Lazy<Task<byte[]>>(() => Load(entry, offset, CancellationToken.None))));
                blocks.Add(key, node);
                // Evicts the least recently used block once a 65th is added; readers already
                // awaiting the evicted task still get its result.
                if (blocks.Count > MaximumBlocks)
                {
                    var victim = recent.Last!;
                    recent.RemoveLast();
                    blocks.Remove(victim.Value.Key);
                }
            }
        }
        // WaitAsync lets this reader stop waiting on cancellation while the shared load keeps
        // running for the others.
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
        // Clamps to the bytes left in the file: a 3 MiB file read at 2.5 MiB with a 1 MiB buffer
        // copies 0.5 MiB, and an offset past the end copies nothing.
        var wanted = (int)Math.Min(buffer.Length, Math.Max(0, entry.Length - offset));
        var copied = 0;
        while (copied < wanted)
        {
            var position = offset + copied;
            // Rounds down to a block boundary: position 1.5 MiB gives blockOffset 1 MiB and
            // blockIndex 0.5 MiB.
            var blockOffset = position / BlockSize * BlockSize;
            var block = await Get(entry, blockOffset, ct);
            var blockIndex = (int)(position - blockOffset);
            // A read that crosses a block boundary is limited to the rest of this block, so it
            // takes one loop pass per block.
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

/// <summary>
/// The remote file server's HTTP API. Every call that is not a GET changes the server, so it
/// raises Mutation around itself; non-success answers become RemoteException.
/// </summary>
public sealed class DemeterClient
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching for every request and
    /// answer.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    readonly HttpClient http;

    public DemeterClient(Uri endpoint, string key, string secret)
    {
        Endpoint = endpoint;
        http = new HttpClient { BaseAddress = endpoint };
        // Credentials are "key:secret" in UTF-8, base64-encoded, and sent as a default header on
        // every request.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{key}:{secret}")));
    }

    public Uri Endpoint { get; }
    public string ServiceName => Endpoint.Host;
    public event Action<bool>? Mutation;

    /// <summary>
    /// "\a\\b\" becomes "/a/b" and "" becomes "/". "." and ".." stay: callers refuse them.
    /// </summary>
    public static string Normalize(string path) =>
        "/" + string.Join('/', path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Returns the last segment: "\a\b" gives "b", and the root gives an empty string.
    /// </summary>
    public static string Name(string path)
    {
        string normalized = Normalize(path);
        return normalized[(normalized.LastIndexOf('/') + 1)..];
    }

    public Task<RemoteEntry> Stat(string path, CancellationToken ct = default) => Json<RemoteEntry>(new(HttpMethod.Get, Query("entries", path)), ct);
    public Task<RemoteEntry[]> List(string path, CancellationToken ct = default) => Json<RemoteEntry[]>(new(HttpMethod.Get, Query("list", path)), ct);
    public Task<RemoteVolume> Volume(CancellationToken ct = default) => Json<RemoteVolume>(new(HttpMethod.Get, "volume"), ct);

    /// <summary>
    /// If-Match makes the server refuse (412) a file that changed since entry was read, so blocks
    /// of two versions never mix.
    /// </summary>
    public async Task<int> Read(RemoteEntry entry, long offset, Memory<byte> buffer, CancellationToken ct = default)
    {
        HttpRequestMessage request = new(HttpMethod.Get, Query("content", entry.Path));
        // HTTP ranges are inclusive, hence the end at offset + buffer.Length - 1.
        request.Headers.Range = new RangeHeaderValue(offset, offset + buffer.Length - 1);
        request.Headers.IfMatch.Add(Tag(entry.ETag!));
        using HttpResponseMessage response = await Send(request, ct);
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct);
        // With throwOnEndOfStream false, a body that ends early returns a smaller count instead of
        // throwing.
        return await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);
    }

    public Task<RemoteEntry> Create(string path, bool directory, CancellationToken ct = default) =>
        Json<RemoteEntry>(new(HttpMethod.Post, Query("entries", path) + $"&directory={directory}"), ct);

    /// <summary>
    /// A null baseETag asks for a file that does not exist yet (If-None-Match: *).
    /// </summary>
    public Task<UploadProgress> BeginUpload(string path, long length, string? baseETag, CancellationToken ct = default)
    {
        HttpRequestMessage request = new(HttpMethod.Post, Query("uploads", path) + $"&length={length}");
        // When baseETag is set, If-Match makes the upload apply only over that exact version.
        if (baseETag is null) request.Headers.IfNoneMatch.Add(EntityTagHeaderValue.Any);
        else request.Headers.IfMatch.Add(Tag(baseETag));
        return Json<UploadProgress>(request, ct);
    }

    public Task<UploadProgress> Upload(string id, long offset, ReadOnlyMemory<byte> data, CancellationToken ct = default) =>
        Json<UploadProgress>(new(HttpMethod.Put, $"uploads/{Uri.EscapeDataString(id)}?offset={offset}") { Content = new ReadOnlyMemoryContent(data) }, ct);

    public Task<UploadProgress> UploadStatus(string id, CancellationToken ct = default) =>
        Json<UploadProgress>(new(HttpMethod.Get, $"uploads/{Uri.EscapeDataString(id)}"), ct);

    public async Task Delete(string path, CancellationToken ct = default) =>
        (await Send(new(HttpMethod.Delete, Query("entries", path)), ct)).Dispose();

    public Task<RemoteEntry> Move(string path, string target, bool replace, CancellationToken ct = default) =>
        Json<RemoteEntry>(new(HttpMethod.Post, Query("move", path) + $"&target={Uri.EscapeDataString(target)}&replace={replace}"), ct);

    /// <summary>
    /// Escaping keeps '/', '&amp;' and '?' in a path from splitting the query string.
    /// </summary>
    static string Query(string route, string path) => $"{route}?path={Uri.EscapeDataString(path)}";
    /// <summary>
    /// The quotes are required by entity-tag syntax; the server's ETag is stored without them.
    /// </summary>
    static EntityTagHeaderValue Tag(string eTag) => new($"\"{eTag}\"");

    async Task<T> Json<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using HttpResponseMessage response = await Send(request, ct);
        // The null-forgiving operator hides a JSON "null" body, which would deserialize to null.
        return (await response.Content.ReadFromJsonAsync<T>(Options, ct))!;
    }

    async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct)
    {
        // The request is disposed after one send, so every call builds a new HttpRequestMessage.
        using (request)
        {
            bool change = request.Method != HttpMethod.Get;
            // Mutation(true) fires before sending and Mutation(false) fires in finally, so a
            // failed or cancelled request also signals the end.
            if (change) Mutation?.Invoke(true);
            try
            {
                HttpResponseMessage response = await http.SendAsync(request, ct);
                if (response.IsSuccessStatusCode) return response;
                using (response)
                    throw new RemoteException((int)response.StatusCode,
                        $"{request.Method} {request.RequestUri}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync(ct)}");
            }
            finally { if (change) Mutation?.Invoke(false); }
        }
    }
}
