/*
 * Caches directory listings for five seconds, merging concurrent requests for one path into one
 * fetch and warming subdirectories through two background workers. One lock guards all state. Each
 * client mutation event clears the cache and bumps a generation number, so readers and fetches
 * that straddle a write discard their results. The mutations count blocks caching and preloading
 * while a write is under way.
 */
using System.Threading.Channels;

namespace DemeterMount;

internal sealed class DirectoryCache : IAsyncDisposable
{
    /// <summary>
    /// Access is a stamp from the access counter, so the lowest value marks the least recently used
    /// listing for eviction.
    /// </summary>
    private sealed record Listing(RemoteEntry[] Entries, DateTimeOffset Expires, long Access);
    private sealed record Pending(long Generation, Task<RemoteEntry[]> Task);
    private sealed record Preload(string Path, long Generation);
    private readonly DemeterClient client;
    private readonly TimeProvider clock;
    private readonly Dictionary<string, Listing> listings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Pending> pending = new(StringComparer.Ordinal);
    private readonly HashSet<Preload> queued = [];
    private readonly Channel<Preload> queue = Channel.CreateBounded<Preload>(32);
    private readonly CancellationTokenSource stopping = new();
    private readonly Task[] workers;
    private readonly object gate = new();
    private long generation;
    private long access;
    private int mutations;
    private bool disposed;

    internal DirectoryCache(DemeterClient client, TimeProvider? clock = null)
    {
        this.client = client;
        this.clock = clock ?? TimeProvider.System;
        client.Mutation += Invalidate;
        workers = [Worker(), Worker()];
    }

    /// <summary>
    /// Called with true as a write begins and false as it ends; bumping the generation makes
    /// in-flight fetches and waiting readers discard their results.
    /// </summary>
    private void Invalidate(bool starting) { lock (gate) { mutations += starting ? 1 : -1; generation++; listings.Clear(); } }

    internal async Task<RemoteEntry[]> List(string path, bool preload, CancellationToken ct = default)
    {
        RemoteEntry[] entries = await Get(DemeterClient.Normalize(path), ct);
        if (preload)
            lock (gate)
                if (!disposed && mutations == 0)
                    foreach (RemoteEntry entry in entries.Where(entry => entry.Directory).Take(16))
                    {
                        Preload item = new(entry.Path, generation);
                        // When the 32-slot queue is full the item is dropped and its marker
                        // removed, so a later listing can queue it again.
                        if (queued.Add(item) && !queue.Writer.TryWrite(item)) queued.Remove(item);
                    }
        return entries;
    }

    private async Task<RemoteEntry[]> Get(string path, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            Pending request;
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                // A hit rewrites the record with a fresh access stamp, which keeps it from
                // eviction.
                if (listings.TryGetValue(path, out Listing? cached) && cached.Expires > clock.GetUtcNow()) { listings[path] = cached with { Access = ++access }; return cached.Entries; }
                if (!pending.TryGetValue(path, out request!))
                {
                    // Fetch yields before doing its work, so its finally, which removes this
                    // entry, can only run after the Add below.
                    request = new Pending(generation, Fetch(path, generation));
                    pending.Add(path, request);
                }
            }
            RemoteEntry[] entries = await request.Task.WaitAsync(ct);
            // If a mutation bumped the generation meanwhile, the result may predate the write, so
            // the loop tries again.
            lock (gate) if (generation == request.Generation) return entries;
        }
    }

    private async Task<RemoteEntry[]> Fetch(string path, long revision)
    {
        // Fast metadata mutations must not wait behind slow enumeration callbacks.
        await Task.Yield();
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            RemoteEntry[] entries = await client.List(path, timeout.Token);
            // The value carries its own expiry, and the generation and mutation counters
            // prevent a completed read from overtaking an intervening write.
            lock (gate)
                if (!disposed && generation == revision && mutations == 0 && entries.Length <= 4096)
                {
                    listings.Remove(path);
                    // Evicts least recently used listings until fewer than 64 remain and the
                    // cached total plus the new entries fits within 16384; with 64 already cached,
                    // one is removed first.
                    while (listings.Count >= 64 || listings.Values.Sum(listing => listing.Entries.Length) + entries.Length > 16384)
                        listings.Remove(listings.MinBy(pair => pair.Value.Access).Key);
                    listings[path] = new Listing(entries, clock.GetUtcNow().AddSeconds(5), ++access);
                }
            return entries;
        }
        finally { lock (gate) pending.Remove(path); }
    }

    private async Task Worker()
    {
        await foreach (Preload item in queue.Reader.ReadAllAsync(stopping.Token))
        {
            // Preload is off here so that warming one level does not queue further levels.
            try { await List(item.Path, preload: false, stopping.Token); }
            catch (Exception error) { Log.Warn($"DirectoryCache.preload error=\"{Log.Escape(error.Message)}\""); }
            finally { lock (gate) queued.Remove(item); }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task[] active;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            client.Mutation -= Invalidate;
            queue.Writer.TryComplete();
            active = pending.Values.Select(request => request.Task).Concat(workers).ToArray();
            listings.Clear();
        }
        await stopping.CancelAsync();
        // Cancellation ends the workers and fetches with exceptions, which are expected here.
        try { await Task.WhenAll(active); } catch (Exception) { }
        stopping.Dispose();
    }
}
