/*
 * Checks client-side pieces against a live server: the directory cache shows a change made through
 * the client at once, the read cache serves ranges across blocks and keeps a shared load alive,
 * the path helpers normalize, and saved manifests are validated.
 */
namespace DemeterMount.Tests;

public class ClientTests : ServerTests
{
    [Fact]
    public async Task DirectoryCache_shows_a_change_made_through_the_client_right_after_listing()
    {
        File.WriteAllText(OnServer("a.txt"), "a");
        await using DirectoryCache cache = new(Client);

        // The first listing holds only a.txt, so the /b in the second listing can only come from
        // the Create made through the same client.
        Assert.Equal(["/a.txt"], (await cache.List("/", preload: false)).Select(entry => entry.Path));
        await Client.Create("/b", directory: true);

        Assert.Equal(["/a.txt", "/b"], (await cache.List("/", preload: false)).Select(entry => entry.Path).Order());
    }

    [Fact]
    public async Task ReadCache_reads_across_the_block_boundary_and_nothing_at_the_end()
    {
        byte[] data = Bytes(5 * 512 * 1024);
        File.WriteAllBytes(OnServer("big.bin"), data);
        RemoteEntry entry = await Client.Stat("/big.bin");
        ReadCache cache = new(Client);
        byte[] buffer = new byte[4096];

        // The read starts at 1,048,476 and takes 4,096 bytes, ending at 1,052,572, so it crosses 1
        // MiB; all 4,096 bytes still come back.
        Assert.Equal(4096, await cache.Read(entry, 1024 * 1024 - 100, buffer, default));
        Assert.Equal(data[(1024 * 1024 - 100)..(1024 * 1024 + 3996)], buffer);
        // Only 100 bytes remain before the end, so a full-buffer request returns 100, and a read
        // at the very end returns 0.
        Assert.Equal(100, await cache.Read(entry, data.Length - 100, buffer, default));
        Assert.Equal(data[^100..], buffer[..100]);
        Assert.Equal(0, await cache.Read(entry, data.Length, buffer, default));

        // A reader that gives up does not cancel the load another reader of the block waits on.
        using CancellationTokenSource cancel = new();
        ReadCache shared = new(Client);
        Task<int> first = shared.Read(entry, 0, new byte[10], cancel.Token);
        Task<int> second = shared.Read(entry, 0, buffer, default);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => first);
        Assert.Equal(4096, await second);
    }

    [Fact]
    public void Normalize_and_Name_follow_the_path_rules()
    {
        // Backslashes become slashes, empty and trailing parts are dropped, a leading slash is
        // added, and .. stays as written.
        Assert.Equal("/", DemeterClient.Normalize(""));
        Assert.Equal("/a/b", DemeterClient.Normalize(@"\a\\b\"));
        Assert.Equal("/a/../b", DemeterClient.Normalize("a/../b/"));
        Assert.Equal("b.txt", DemeterClient.Name("/a/b.txt"));
        Assert.Equal("", DemeterClient.Name("/"));
    }

    [Fact]
    public void ReadAll_refuses_a_manifest_whose_BaseETag_is_not_40_hex_characters()
    {
        Directory.CreateDirectory(Cache);
        // 40 'g' characters have the right length but are not hex, so only the character check can
        // reject this manifest.
        new EditJournal { RemotePath = "/a.txt", BaseETag = new string('g', 40) }.Save(Cache);

        Assert.Throws<IOException>(() => EditJournal.ReadAll(Cache).ToList());
    }
}
