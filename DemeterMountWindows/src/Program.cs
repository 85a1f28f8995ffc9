using Fsp;

namespace DemeterMount.Windows
{
    /// <summary>
    /// DemeterMountWindows &lt;mount link&gt; [mount point] [--read-only]. Without a mount point,
    /// WinFsp takes the next free drive letter.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            string[] positional = args.Where(arg => arg != "--read-only").ToArray();
            if (positional.Length is < 1 or > 2)
            {
                Console.Error.WriteLine("Usage: DemeterMountWindows <mount link> [mount point] [--read-only]");
                return 1;
            }
            try
            {
                MountLink link = MountLink.Parse(positional[0]);
                DemeterClient client = new(link.Endpoint, link.Key, link.Secret);
                string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DemeterMount", "Recovery");
                await using MountStore store = new(client, link.Root, cache, args.Contains("--read-only"));
                // Edits that an earlier run could not save go first, before anything can change them.
                await store.Recover(default);
                FileSystemHost host = new(new DemeterFileSystem(store));
                int status = host.Mount(positional.ElementAtOrDefault(1));
                if (status < 0) throw new IOException($"WinFsp could not mount the drive (NTSTATUS 0x{status:X8}).");
                try
                {
                    // Ctrl+C unmounts instead of ending the process, so open files are saved first.
                    TaskCompletionSource stop = new();
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
                    Console.WriteLine($"Mounted {link.Root} of {client.ServiceName}. Press Ctrl+C to unmount.");
                    await stop.Task;
                }
                finally { host.Unmount(); }
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }
    }
}
