/*
 * Drives MountStore, rooted at /share on the test server, through the calls a mounted drive makes:
 * list, stat, open and read, volume, create, write, resize, rename and delete. Each test then
 * checks the outcome on the server's disk and in the Cache folder. An edit stays in Cache as a
 * .json journal plus a .data file until it is saved. LeaveEdit abandons an edit so that a later
 * store over the same Cache can run Recover on it.
 */
using System.Security.Cryptography;

namespace DemeterMount.Tests;

public class StoreTests : ServerTests
{
    // The store is rooted at a sub-folder, as a mount link's path usually is.
    MountStore Store(bool readOnly = false) => new(Client, "/share", Cache, readOnly);

    /// <summary>
    /// Field initializers run before this body, so Root already exists when the share folder is
    /// created.
    /// </summary>
    public StoreTests() => Directory.CreateDirectory(OnServer("share"));

    [Fact]
    public async Task Browse_lists_files_and_folders_under_the_root()
    {
        File.WriteAllText(OnServer("share/a.txt"), "abc");
        Directory.CreateDirectory(OnServer("share/sub"));
        await using MountStore store = Store();

        // The backslash root maps onto /share, and entries come back with full server paths; a
        // folder reports length 0.
        RemoteEntry[] entries = await store.List(@"\");

        Assert.Equal([("/share/a.txt", false, 3L), ("/share/sub", true, 0L)],
            entries.Select(entry => (entry.Path, entry.Directory, entry.Length)).Order());
    }

    [Fact]
    public async Task Stat_finds_a_name_and_refuses_a_missing_one_with_404()
    {
        File.WriteAllText(OnServer("share/a.txt"), "abc");
        await using MountStore store = Store();

        Assert.Equal("/share/a.txt", (await store.Stat(@"\a.txt")).Path);
        // A missing name surfaces as a RemoteException that carries the server's HTTP status.
        Assert.Equal(404, (await Assert.ThrowsAsync<RemoteException>(() => store.Stat(@"\b.txt"))).Status);
    }

    [Fact]
    public async Task Open_shares_one_file_and_reads_it_whole_across_blocks()
    {
        byte[] data = Bytes(5 * 512 * 1024);
        File.WriteAllBytes(OnServer("share/big.bin"), data);
        await using MountStore store = Store();

        OpenFile file = await store.Open(@"\big.bin", false);
        // Opening the same path again returns the same OpenFile object rather than a second one.
        Assert.Same(file, await store.Open(@"\big.bin", false));
        byte[] read = new byte[data.Length + 10];
        // The buffer is 10 bytes longer than the 2,621,440-byte file, so the read returns exactly
        // the file length, spanning every block.
        Assert.Equal(data.Length, await store.Read(file, 0, read));
        Assert.Equal(data, read[..data.Length]);
        Assert.Equal(0, await store.Read(file, data.Length, read));
    }

    [Fact]
    public async Task Volume_shows_the_quota_and_use_and_null_when_the_server_is_gone()
    {
        File.WriteAllBytes(OnServer("share/a.bin"), new byte[1000]);
        await using MountStore store = Store();

        // Free space is the quota minus use: 100,000,000 - 1,000 = 99,999,000.
        Assert.Equal(new RemoteVolume(100000000, 1000, 99999000), await store.Volume(default, true));
        await Server.StopAsync();
        // Once the server is stopped, the call with its flag false returns null instead of
        // throwing.
        Assert.Null(await store.Volume(default, false));
    }

    [Fact]
    public async Task Create_a_folder_and_a_file_in_it_write_append_and_close_saves_the_bytes()
    {
        await using MountStore store = Store();
        await store.Close(await store.Create(@"\docs", true, default, 0), true);

        OpenFile file = await store.Create(@"\docs\new.txt", false, default, 0);
        await store.Write(file, 0, "hello "u8.ToArray(), false);
        // With the flag true this write appends: it lands after "hello " even though its offset is
        // 0.
        await store.Write(file, 0, "world"u8.ToArray(), true);
        await store.Close(file, true);

        Assert.Equal("hello world", File.ReadAllText(OnServer("share/docs/new.txt")));
        // The stored ETag is the lowercase hex SHA-1 of the saved bytes, and a successful save
        // leaves no files in Cache.
        Assert.Equal(Convert.ToHexStringLower(SHA1.HashData("hello world"u8)), (await Client.Stat("/share/docs/new.txt")).ETag);
        Assert.Empty(Directory.GetFiles(Cache));
    }

    [Fact]
    public async Task SetLength_truncates_and_extends_and_close_saves_the_new_length()
    {
        File.WriteAllText(OnServer("share/a.txt"), "abcdef");
        await using MountStore store = Store();

        OpenFile file = await store.Open(@"\a.txt", true);
        // Cutting 6 bytes to 2 and then growing to 4 fills the new bytes with zeros, not the old
        // "cd".
        await store.SetLength(file, 2, default, 0);
        await store.SetLength(file, 4, default, 0);
        await store.Close(file, true);

        Assert.Equal("ab\0\0"u8.ToArray(), File.ReadAllBytes(OnServer("share/a.txt")));
    }

    [Fact]
    public async Task A_save_over_a_change_on_the_server_fails_with_412_and_keeps_the_edit_in_the_cache()
    {
        File.WriteAllText(OnServer("share/a.txt"), "old");
        await using MountStore store = Store();

        OpenFile file = await store.Open(@"\a.txt", true);
        await store.Write(file, 0, "mine"u8.ToArray(), false);
        // The server copy changes behind the open file, so at close the save no longer matches the
        // content that was opened.
        File.WriteAllText(OnServer("share/a.txt"), "theirs");

        Assert.Equal(412, (await Assert.ThrowsAsync<RemoteException>(() => store.Close(file, true))).Status);
        Assert.Equal("theirs", File.ReadAllText(OnServer("share/a.txt")));
        // The refused edit stays in Cache as one .json and one .data file.
        Assert.Equal([".data", ".json"], Directory.GetFiles(Cache).Select(Path.GetExtension).Order());
    }

    [Fact]
    public async Task A_read_only_store_refuses_a_write()
    {
        File.WriteAllText(OnServer("share/a.txt"), "abc");
        await using MountStore store = Store(readOnly: true);

        OpenFile file = await store.Open(@"\a.txt", false);
        // Opening succeeds on a read-only store; only the write is refused.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => store.Write(file, 0, "x"u8.ToArray(), false));
    }

    [Fact]
    public async Task A_copy_in_order_is_on_the_server_once_its_last_piece_is_written()
    {
        byte[] data = Bytes(3 * 1024 * 1024);
        await using MountStore store = Store();

        // The allocation size announces the final 3 MiB length, so after the third in-order 1 MiB
        // write the file is on the server without any Close and is no longer dirty.
        OpenFile file = await store.Create(@"\copy.bin", false, default, data.Length);
        for (int offset = 0; offset < data.Length; offset += 1024 * 1024)
            await store.Write(file, offset, data.AsMemory(offset, 1024 * 1024), false);

        Assert.Equal(data, File.ReadAllBytes(OnServer("share/copy.bin")));
        Assert.False(file.Dirty);
    }

    [Fact]
    public async Task A_copy_out_of_order_lands_whole_after_close()
    {
        byte[] data = Bytes(3 * 1024 * 1024);
        await using MountStore store = Store();

        OpenFile file = await store.Create(@"\copy.bin", false, default, data.Length);
        // The pieces land at 0, 2 MiB and 1 MiB, so the file is checked only after Close.
        foreach (int offset in new[] { 0, 2, 1 }.Select(piece => piece * 1024 * 1024))
            await store.Write(file, offset, data.AsMemory(offset, 1024 * 1024), false);
        await store.Close(file, true);

        Assert.Equal(data, File.ReadAllBytes(OnServer("share/copy.bin")));
    }

    [Fact]
    public async Task Delete_removes_a_file_and_an_empty_folder()
    {
        File.WriteAllText(OnServer("share/a.txt"), "abc");
        Directory.CreateDirectory(OnServer("share/empty"));
        await using MountStore store = Store();
        Assert.Equal(2, (await store.List(@"\")).Length);

        foreach (string path in new[] { @"\a.txt", @"\empty" })
        {
            // Each entry goes through the same sequence: open writable, validate, mark delete
            // pending, delete, then close.
            OpenFile file = await store.Open(path, true);
            await store.ValidateDelete(file);
            store.SetDeletePending(file, true);
            await store.Delete(file);
            await store.Close(file, true);
        }

        Assert.Empty(Directory.GetFileSystemEntries(OnServer("share")));
        Assert.Empty(await store.List(@"\"));
    }

    [Fact]
    public async Task ValidateDelete_refuses_the_root_and_a_folder_with_children()
    {
        File.WriteAllText(OnServer("share/a.txt"), "abc");
        await using MountStore store = Store();

        await Assert.ThrowsAsync<UnauthorizedAccessException>(async () => await store.ValidateDelete(await store.Open(@"\", true)));
        Directory.CreateDirectory(OnServer("share/full"));
        File.WriteAllText(OnServer("share/full/b.txt"), "b");
        IOException error = await Assert.ThrowsAsync<IOException>(async () => await store.ValidateDelete(await store.Open(@"\full", true)));
        Assert.Equal(unchecked((int)0x80070091), error.HResult);
    }

    [Fact]
    public async Task Rename_keeps_unsaved_edits_and_saves_them_under_the_new_name()
    {
        File.WriteAllText(OnServer("share/a.txt"), "old");
        await using MountStore store = Store();

        OpenFile file = await store.Open(@"\a.txt", true);
        // The edit is still unsaved at the rename, and Close then saves it under the new name,
        // leaving no a.txt.
        await store.Write(file, 0, "new"u8.ToArray(), false);
        await store.Rename(file, @"\b.txt", false);
        await store.Close(file, true);

        Assert.False(File.Exists(OnServer("share/a.txt")));
        Assert.Equal("new", File.ReadAllText(OnServer("share/b.txt")));
    }

    [Fact]
    public async Task Rename_onto_an_existing_name_needs_replace()
    {
        File.WriteAllText(OnServer("share/a.txt"), "a");
        File.WriteAllText(OnServer("share/b.txt"), "b");
        await using MountStore store = Store();
        OpenFile file = await store.Open(@"\a.txt", true);

        // Without replace, the rename fails with this HResult; with replace, b.txt is overwritten
        // with a.txt's content.
        IOException error = await Assert.ThrowsAsync<IOException>(() => store.Rename(file, @"\b.txt", false));
        Assert.Equal(unchecked((int)0x800700B7), error.HResult);
        await store.Rename(file, @"\b.txt", true);

        Assert.False(File.Exists(OnServer("share/a.txt")));
        Assert.Equal("a", File.ReadAllText(OnServer("share/b.txt")));
    }

    // Drops the store without closing, as a crash would.
    async Task LeaveEdit(string path, byte[] data, long allocationSize = 0)
    {
        await using MountStore store = Store();
        // A positive allocation size creates a new file that announces that size; otherwise the
        // existing file is opened for writing. The OpenFile is never closed, so its edit stays in
        // Cache.
        OpenFile file = allocationSize > 0 ? await store.Create(path, false, default, allocationSize) : await store.Open(path, true);
        await store.Write(file, 0, data, false);
    }

    [Fact]
    public async Task Recover_saves_an_edit_left_behind()
    {
        File.WriteAllText(OnServer("share/a.txt"), "old");
        await LeaveEdit(@"\a.txt", "new"u8.ToArray());

        await using MountStore store = Store();
        // Recover picks up the journal the earlier store left, saves "new" because the server copy
        // has not changed since, and empties Cache.
        await store.Recover(default);

        Assert.Equal("new", File.ReadAllText(OnServer("share/a.txt")));
        Assert.Empty(Directory.GetFiles(Cache));
    }

    [Fact]
    public async Task Recover_keeps_a_conflict_a_short_copy_and_another_endpoint()
    {
        File.WriteAllText(OnServer("share/a.txt"), "old");
        await LeaveEdit(@"\a.txt", "new"u8.ToArray());
        File.WriteAllText(OnServer("share/a.txt"), "theirs");
        // Only 1 MiB of the announced 2 MiB is written, so this copy is short.
        await LeaveEdit(@"\copy.bin", Bytes(1024 * 1024), allocationSize: 2 * 1024 * 1024);
        File.WriteAllText(OnServer("share/b.txt"), "b");
        // This journal's BaseETag matches the current server file, so its different Endpoint is
        // the only reason to keep it.
        EditJournal other = new() { Endpoint = "https://elsewhere:50000/", RemotePath = "/share/b.txt", BaseETag = (await Client.Stat("/share/b.txt")).ETag! };
        File.WriteAllText(other.DataPath(Cache), "other");
        other.Save(Cache);

        await using MountStore store = Store();
        await store.Recover(default);

        Assert.Equal("theirs", File.ReadAllText(OnServer("share/a.txt")));
        // copy.bin exists on the server but stays empty, because the short copy is not saved.
        Assert.Empty(File.ReadAllBytes(OnServer("share/copy.bin")));
        Assert.Equal("b", File.ReadAllText(OnServer("share/b.txt")));
        // Three kept edits, each a .json plus a .data file, make 6 files.
        Assert.Equal(6, Directory.GetFiles(Cache).Length);
    }
}
