// Stand-in for the remote file server: not the real one. It serves the routes that DemeterClient
// calls from a real folder on disk (--root), with HTTP Basic authentication (--key, --secret) and
// a quota in bytes (--quota). Upload sessions live in memory and end with the process.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using DemeterMount;
using Microsoft.Net.Http.Headers;

namespace DemeterServer;

public static class Program
{
    sealed class Upload(string id, string path, long length, string? baseETag)
    {
        public string Id { get; } = id;
        public string Path { get; } = path;
        public long Length { get; } = length;
        public string? BaseETag { get; } = baseETag;
        public MemoryStream Data { get; } = new();
    }

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        IConfiguration config = builder.Configuration;
        string root = Path.GetFullPath(config["root"] ?? throw new ArgumentException("--root is required."));
        string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{config["key"]}:{config["secret"]}"));
        ulong quota = ulong.Parse(config["quota"] ?? "10737418240");
        ConcurrentDictionary<string, Upload> uploads = new();
        if (config["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:50000");
        WebApplication app = builder.Build();

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization == credentials) { await next(context); return; }
            context.Response.Headers.WWWAuthenticate = "Basic";
            context.Response.StatusCode = 401;
        });

        string Local(string path) => Path.Join(root, DemeterClient.Normalize(path));
        IResult Fail(int status, string message) => Results.Text(message, statusCode: status);
        ulong Used() => (ulong)new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);

        // A file's ETag is the hex SHA-1 of its content; folders have none.
        RemoteEntry? Entry(string path)
        {
            string local = Local(path);
            path = DemeterClient.Normalize(path);
            if (Directory.Exists(local)) return new(path, true, 0, Directory.GetLastWriteTimeUtc(local));
            if (!File.Exists(local)) return null;
            using FileStream content = File.OpenRead(local);
            return new(path, false, content.Length, File.GetLastWriteTimeUtc(local), Convert.ToHexStringLower(SHA1.HashData(content)));
        }

        // A null base means the file must not exist.
        bool Changed(RemoteEntry? current, string? baseETag) => current is { } entry ? entry.Directory || entry.ETag != baseETag : baseETag is not null;
        UploadProgress Progress(Upload upload, bool complete) => new(upload.Id, upload.Data.Length, upload.Length, complete);

        IResult Complete(Upload upload)
        {
            uploads.TryRemove(upload.Id, out _);
            if (Changed(Entry(upload.Path), upload.BaseETag)) return Fail(412, $"{upload.Path} changed during the upload.");
            File.WriteAllBytes(Local(upload.Path), upload.Data.ToArray());
            return Results.Ok(Progress(upload, true));
        }

        app.MapGet("/entries", (string path) => Entry(path) is { } entry ? Results.Ok(entry) : Fail(404, $"{path} does not exist."));

        app.MapGet("/list", (string path) => Directory.Exists(Local(path))
            ? Results.Ok(Directory.EnumerateFileSystemEntries(Local(path)).Select(child => Entry(path + "/" + Path.GetFileName(child))).OfType<RemoteEntry>().ToArray())
            : Fail(404, $"{path} is not a folder."));

        // ASP.NET answers the Range (206) and checks If-Match (412) against the entity tag.
        app.MapGet("/content", (string path) => Entry(path) is { Directory: false } entry
            ? Results.File(Local(path), "application/octet-stream", entityTag: new EntityTagHeaderValue($"\"{entry.ETag}\""), enableRangeProcessing: true)
            : Fail(404, $"{path} is not a file."));

        app.MapGet("/volume", () =>
        {
            ulong used = Used();
            return new RemoteVolume(quota, used, quota > used ? quota - used : 0);
        });

        app.MapPost("/entries", (string path, bool directory) =>
        {
            string local = Local(path);
            if (Path.Exists(local)) return Fail(409, $"{path} already exists.");
            if (!Directory.Exists(Path.GetDirectoryName(local))) return Fail(404, $"The folder of {path} does not exist.");
            if (directory) Directory.CreateDirectory(local);
            else File.WriteAllBytes(local, []);
            return Results.Ok(Entry(path));
        });

        app.MapPost("/uploads", (HttpRequest request, string path, long length) =>
        {
            string? baseETag = request.Headers.IfMatch.Count > 0 ? request.Headers.IfMatch.ToString().Trim('"') : null;
            RemoteEntry? current = Entry(path);
            if (Changed(current, baseETag)) return Fail(412, $"{path} changed on the server.");
            if (Used() - (ulong)(current?.Length ?? 0) + (ulong)length > quota) return Fail(507, "The quota is exceeded.");
            Upload upload = new(Guid.NewGuid().ToString("N"), DemeterClient.Normalize(path), length, baseETag);
            if (length == 0) return Complete(upload);
            uploads[upload.Id] = upload;
            return Results.Ok(Progress(upload, false));
        });

        app.MapPut("/uploads/{id}", async (HttpRequest request, string id, long offset) =>
        {
            if (!uploads.TryGetValue(id, out Upload? upload)) return Fail(404, $"Upload {id} is unknown.");
            MemoryStream body = new();
            await request.Body.CopyToAsync(body);
            lock (upload)
            {
                if (offset != upload.Data.Length || offset + body.Length > upload.Length) return Fail(409, $"Upload {id} is at {upload.Data.Length} of {upload.Length}.");
                body.WriteTo(upload.Data);
                return upload.Data.Length == upload.Length ? Complete(upload) : Results.Ok(Progress(upload, false));
            }
        });

        app.MapGet("/uploads/{id}", (string id) => uploads.TryGetValue(id, out Upload? upload) ? Results.Ok(Progress(upload, false)) : Fail(404, $"Upload {id} is unknown."));

        app.MapDelete("/entries", (string path) =>
        {
            string local = Local(path);
            if (File.Exists(local)) File.Delete(local);
            else if (!Directory.Exists(local)) return Fail(404, $"{path} does not exist.");
            else if (Directory.EnumerateFileSystemEntries(local).Any()) return Fail(409, $"{path} is not empty.");
            else Directory.Delete(local);
            return Results.Ok();
        });

        app.MapPost("/move", (string path, string target, bool replace) =>
        {
            string from = Local(path), to = Local(target);
            if (!Path.Exists(from)) return Fail(404, $"{path} does not exist.");
            if (Path.Exists(to) && !replace) return Fail(412, $"{target} already exists.");
            if (Directory.Exists(from)) Directory.Move(from, to);
            else File.Move(from, to, overwrite: true);
            return Results.Ok(Entry(target));
        });

        return app;
    }
}
