namespace DemeterMount;

/// <summary>
/// What the drive shows, under Root on the server. Paths come relative to the mount, as WinFsp
/// gives them ("\a\b.txt"); one OpenFile serves every open of the same remote path.
/// </summary>
public sealed class MountStore : IAsyncDisposable
{
    readonly DirectoryCache directories;
    readonly ReadCache blocks;
    readonly Dictionary<string, OpenFile> open = new(StringComparer.Ordinal);

    public MountStore(DemeterClient client, string root, string cache, bool readOnly)
    {
        Client = client;
        Root = DemeterClient.Normalize(root);
        Cache = Directory.CreateDirectory(cache).FullName;
        ReadOnly = readOnly;
        directories = new DirectoryCache(client);
        blocks = new ReadCache(client);
    }

    public DemeterClient Client { get; }
    public string Root { get; }
    public string Cache { get; }
    public bool ReadOnly { get; }

    string Remote(string path) => DemeterClient.Normalize(Root + "/" + path);

    /// <summary>
    /// When not required, a failure gives null so that the drive still answers (with size 0).
    /// </summary>
    public async Task<RemoteVolume?> Volume(CancellationToken ct, bool required)
    {
        try { return await Client.Volume(ct); }
        catch (Exception error) when (!required)
        {
            Log.Warn($"MountStore.volume error=\"{Log.Escape(error.Message)}\"");
            return null;
        }
    }

    /// <summary>
    /// Answers from the parent's cached listing, so that the many lookups of a browse cost one
    /// listing per folder.
    /// </summary>
    public async Task<RemoteEntry> Stat(string path)
    {
        string remote = Remote(path);
        if (remote == Root) return await Client.Stat(remote);
        RemoteEntry[] siblings = await directories.List(remote[..remote.LastIndexOf('/')], preload: false);
        return siblings.FirstOrDefault(entry => entry.Path == remote) ?? throw new RemoteException(404, $"{remote} does not exist.");
    }

    public Task<RemoteEntry[]> List(string path) => directories.List(Remote(path), preload: true);

    public async Task<OpenFile> Open(string path, bool writable)
    {
        string remote = Remote(path);
        lock (open)
            if (open.TryGetValue(remote, out OpenFile? shared))
            {
                shared.References++;
                return shared;
            }
        OpenFile file = new(await Stat(path));
        lock (open)
        {
            if (open.TryAdd(remote, file)) file.References = 1;
            else (file = open[remote]).References++;
        }
        return file;
    }

    public async Task<int> Read(OpenFile file, long offset, Memory<byte> buffer)
    {
        await file.Gate.WaitAsync();
        try
        {
            if (file.Local is not { } local) return await blocks.Read(file.Entry, offset, buffer, default);
            local.Position = offset;
            return await local.ReadAsync(buffer);
        }
        finally { file.Gate.Release(); }
    }

    /// <summary>
    /// The last close releases the file.
    /// </summary>
    public async Task Close(OpenFile file, bool flush)
    {
        lock (open)
        {
            if (--file.References > 0) return;
            if (open.GetValueOrDefault(file.Entry.Path) == file) open.Remove(file.Entry.Path);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await directories.DisposeAsync();
        lock (open)
            foreach (OpenFile file in open.Values)
            {
                file.Local?.Dispose();
                file.Copy?.Dispose();
            }
    }
}
