namespace DemeterMount;

/// <summary>
/// What the drive shows, under Root on the server. Paths come relative to the mount, as WinFsp
/// gives them ("\a\b.txt"); one OpenFile serves every open of the same remote path.
/// </summary>
public sealed class MountStore : IAsyncDisposable
{
    const int PartSize = 1024 * 1024;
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

    void Writable()
    {
        if (ReadOnly) throw new UnauthorizedAccessException("The mount is read-only.");
    }

    /// <summary>
    /// A new file replaces any entry of a deleted one under the same path.
    /// </summary>
    public async Task<OpenFile> Create(string path, bool directory, CancellationToken ct, long allocationSize)
    {
        Writable();
        OpenFile file = new(await Client.Create(Remote(path), directory, ct)) { References = 1, CopyLengthHint = allocationSize };
        lock (open) open[file.Entry.Path] = file;
        return file;
    }

    /// <summary>
    /// The first change copies the file's first keep bytes to a data file in Cache. The manifest
    /// is saved only once the data file is whole, so recovery never saves a partial copy.
    /// </summary>
    async Task Edit(OpenFile file, long keep, CancellationToken ct = default)
    {
        if (file.Local is not null) return;
        EditJournal journal = new() { Endpoint = Client.Endpoint.ToString(), RemotePath = file.Entry.Path, BaseETag = file.Entry.ETag! };
        FileStream local = new(journal.DataPath(Cache), FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        try
        {
            byte[] part = new byte[PartSize];
            for (long offset = 0; offset < keep;)
            {
                int read = await blocks.Read(file.Entry, offset, part.AsMemory(0, (int)Math.Min(PartSize, keep - offset)), ct);
                await local.WriteAsync(part.AsMemory(0, read), ct);
                offset += read;
            }
            await local.FlushAsync(ct);
            journal.Save(Cache);
        }
        catch
        {
            local.Dispose();
            File.Delete(journal.DataPath(Cache));
            throw;
        }
        file.Local = local;
        file.Journal = journal;
    }

    public async Task Write(OpenFile file, long offset, ReadOnlyMemory<byte> data, bool append)
    {
        Writable();
        await file.Gate.WaitAsync();
        try
        {
            if (file.Copy is null && !append && offset == 0 && file.Length == 0 && file.CopyLengthHint > 0)
                await BeginCopy(file);
            if (file.Copy is { Failed: false } copy && !append && offset == copy.Written && offset + data.Length <= copy.Length)
            {
                await WriteLocal(file, offset, data);
                copy.Hash.AppendData(data.Span);
                copy.Written += data.Length;
                if (copy.Written - copy.Uploaded >= PartSize || copy.Written == copy.Length) await SendCopy(file, copy);
                return;
            }
            if (file.Copy is { } broken) broken.Failed = true;
            await Edit(file, file.Entry.Length);
            await WriteLocal(file, append ? file.Local!.Length : offset, data);
        }
        finally { file.Gate.Release(); }
    }

    async Task WriteLocal(OpenFile file, long offset, ReadOnlyMemory<byte> data)
    {
        file.Local!.Position = offset;
        await file.Local.WriteAsync(data);
        file.Dirty = true;
    }

    /// <summary>
    /// A copy in streams to one upload session as it is written, instead of waiting for the close.
    /// </summary>
    async Task BeginCopy(OpenFile file)
    {
        await Edit(file, 0);
        CopyUpload copy = file.Copy = new CopyUpload(file.CopyLengthHint);
        try
        {
            UploadProgress progress = await Client.BeginUpload(file.Entry.Path, copy.Length, file.Journal!.BaseETag);
            file.Journal.UploadId = progress.Id;
            file.Journal.CopyLength = copy.Length;
            file.Journal.Save(Cache);
        }
        catch (Exception error) when (error is IOException or HttpRequestException) { copy.Failed = true; }
    }

    /// <summary>
    /// Sends what the copy wrote since the last part. Once the server has it all, its ETag must be
    /// the hash of what was written; anything else leaves the file to be saved whole.
    /// </summary>
    async Task SendCopy(OpenFile file, CopyUpload copy)
    {
        try
        {
            byte[] part = new byte[copy.Written - copy.Uploaded];
            file.Local!.Position = copy.Uploaded;
            await file.Local.ReadExactlyAsync(part);
            UploadProgress progress = await Client.Upload(file.Journal!.UploadId!, copy.Uploaded, part);
            copy.Uploaded = progress.Offset;
            file.Journal.CopyWritten = copy.Written;
            file.Journal.Save(Cache);
            if (!progress.Complete) return;
            RemoteEntry entry = await Client.Stat(file.Entry.Path);
            if (entry.ETag != Convert.ToHexStringLower(copy.Hash.GetCurrentHash()))
            {
                copy.Failed = true;
                return;
            }
            Saved(file, entry);
        }
        catch (Exception error) when (error is IOException or HttpRequestException) { copy.Failed = true; }
    }

    void Saved(OpenFile file, RemoteEntry entry)
    {
        file.Entry = entry;
        file.Journal!.BaseETag = entry.ETag!;
        file.Journal.Save(Cache);
        file.Dirty = false;
        file.SaveFailure = null;
    }

    /// <summary>
    /// Keeps only the bytes that the new length leaves, without fetching the rest.
    /// </summary>
    public async Task SetLength(OpenFile file, long length, CancellationToken ct, long allocationSize)
    {
        Writable();
        await file.Gate.WaitAsync(ct);
        try
        {
            if (file.Copy is { } copy) copy.Failed = true;
            await Edit(file, Math.Min(length, file.Entry.Length), ct);
            file.Local!.SetLength(length);
            file.Dirty = true;
            file.CopyLengthHint = allocationSize;
        }
        finally { file.Gate.Release(); }
    }

    /// <summary>
    /// An allocation on an empty file announces a copy in of that length.
    /// </summary>
    public Task ReserveAllocation(OpenFile file, long size)
    {
        Writable();
        if (file.Length == 0) file.CopyLengthHint = size;
        return Task.CompletedTask;
    }

    public async Task Flush(OpenFile file)
    {
        await file.Gate.WaitAsync();
        try { await Save(file); }
        finally { file.Gate.Release(); }
    }

    public async Task FlushAll()
    {
        OpenFile[] files;
        lock (open) files = [.. open.Values];
        foreach (OpenFile file in files) await Flush(file);
    }

    /// <summary>
    /// Sends the whole data file against the journal's base, so a change made on the server
    /// meanwhile is refused (412) instead of overwritten. A new delete mark cancels the save.
    /// </summary>
    async Task Save(OpenFile file)
    {
        if (!file.Dirty || file.Deleted) return;
        using CancellationTokenSource cancel = new();
        lock (file.SaveGate)
        {
            if (file.PendingDeletes > 0) return;
            file.ActiveSave = cancel;
        }
        try
        {
            if (file.Copy is { } copy) copy.Failed = true;
            UploadProgress progress = await Client.BeginUpload(file.Entry.Path, file.Local!.Length, file.Journal!.BaseETag, cancel.Token);
            await Send(file.Local, progress, cancel.Token);
            Saved(file, await Client.Stat(file.Entry.Path, cancel.Token));
        }
        catch (RemoteException error)
        {
            file.SaveFailure = error;
            throw;
        }
        finally { lock (file.SaveGate) file.ActiveSave = null; }
    }

    async Task Send(FileStream data, UploadProgress progress, CancellationToken ct)
    {
        byte[] part = new byte[PartSize];
        while (!progress.Complete)
        {
            Memory<byte> next = part.AsMemory(0, (int)Math.Min(PartSize, progress.Length - progress.Offset));
            data.Position = progress.Offset;
            await data.ReadExactlyAsync(next, ct);
            progress = await Client.Upload(progress.Id, progress.Offset, next, ct);
        }
    }

    /// <summary>
    /// The mount root and folders with children are refused before Windows marks them.
    /// </summary>
    public async Task ValidateDelete(OpenFile file)
    {
        Writable();
        if (file.Entry.Path == Root) throw new UnauthorizedAccessException("The mount root cannot be deleted.");
        if (file.Entry.Directory && (await directories.List(file.Entry.Path, preload: false)).Length > 0)
            throw new IOException($"{file.Entry.Path} is not empty.", unchecked((int)0x80070091));
    }

    /// <summary>
    /// Called once per handle that sets or clears its mark; a file about to go is not saved.
    /// </summary>
    public void SetDeletePending(OpenFile file, bool pending)
    {
        lock (file.SaveGate)
        {
            file.PendingDeletes += pending ? 1 : -1;
            if (pending) file.ActiveSave?.Cancel();
        }
    }

    public async Task Delete(OpenFile file)
    {
        Writable();
        await file.Gate.WaitAsync();
        try
        {
            await Client.Delete(file.Entry.Path);
            file.Deleted = true;
            file.Dirty = false;
            file.Local?.Dispose();
            file.Local = null;
            file.Copy?.Dispose();
            file.Copy = null;
            if (file.Journal is { } journal) Remove(journal);
            file.Journal = null;
        }
        finally { file.Gate.Release(); }
    }

    /// <summary>
    /// Unsaved edits move with the file: the journal then saves them under the new name.
    /// </summary>
    public async Task Rename(OpenFile file, string newPath, bool replace)
    {
        Writable();
        string target = Remote(newPath);
        await file.Gate.WaitAsync();
        try
        {
            RemoteEntry moved;
            try { moved = await Client.Move(file.Entry.Path, target, replace); }
            catch (RemoteException error) when (error.Status == 412 && !replace)
            {
                throw new IOException($"{target} already exists.", unchecked((int)0x800700B7));
            }
            lock (open)
            {
                if (open.GetValueOrDefault(file.Entry.Path) == file) open.Remove(file.Entry.Path);
                open[target] = file;
            }
            file.Entry = moved;
            if (file.Journal is { } journal)
            {
                journal.RemotePath = target;
                journal.Save(Cache);
            }
        }
        finally { file.Gate.Release(); }
    }

    void Remove(EditJournal journal)
    {
        File.Delete(journal.DataPath(Cache));
        File.Delete(journal.ManifestPath(Cache));
    }

    /// <summary>
    /// The last close saves (when asked) and releases the file. Unsaved data stays in Cache for
    /// Recover, and the close fails.
    /// </summary>
    public async Task Close(OpenFile file, bool flush)
    {
        lock (open)
            if (--file.References > 0) return;
        bool last = false;
        await file.Gate.WaitAsync();
        try
        {
            if (flush) await Save(file);
        }
        finally
        {
            // An open during the save takes the file back, and it stays.
            lock (open)
                if ((last = file.References == 0) && open.GetValueOrDefault(file.Entry.Path) == file) open.Remove(file.Entry.Path);
            if (last)
            {
                file.Local?.Dispose();
                file.Copy?.Dispose();
                if (!file.Dirty && file.Journal is { } journal) Remove(journal);
            }
            file.Gate.Release();
        }
        if (last && file.Dirty)
            throw file.SaveFailure ?? new IOException($"Unsaved changes of {file.Entry.Path} are kept in {Cache}.");
    }

    /// <summary>
    /// Saves the edits that a crash or a failed save left in Cache. An invalid manifest stops the
    /// start; one that cannot be saved now stays for the next start.
    /// </summary>
    public async Task Recover(CancellationToken ct)
    {
        foreach (EditJournal journal in EditJournal.ReadAll(Cache))
        {
            if (journal.Endpoint != Client.Endpoint.ToString()) continue;
            string files = $"{journal.ManifestPath(Cache)} {journal.DataPath(Cache)}";
            if (journal.CopyLength is { } length && journal.CopyWritten < length)
            {
                Log.Warn($"MountStore.recover kept=\"{Log.Escape(files)}\" reason=\"the copy to {Log.Escape(journal.RemotePath)} never finished\"");
                continue;
            }
            try
            {
                using (FileStream data = File.OpenRead(journal.DataPath(Cache)))
                {
                    UploadProgress? progress = null;
                    if (journal.UploadId is { } id)
                        try { progress = await Client.UploadStatus(id, ct); }
                        catch (RemoteException error) when (error.Status == 404) { }
                    progress ??= await Client.BeginUpload(journal.RemotePath, data.Length, journal.BaseETag, ct);
                    await Send(data, progress, ct);
                }
                Remove(journal);
            }
            catch (Exception error) when (error is IOException or HttpRequestException)
            {
                Log.Warn($"MountStore.recover kept=\"{Log.Escape(files)}\" error=\"{Log.Escape(error.Message)}\"");
            }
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
