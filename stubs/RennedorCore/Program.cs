// Stand-in for a RENNEDOR.core server (which cannot be had here): the calls RENNEDOR.start's
// RennedorCoreClient makes. Users sign in with a password and get a session; an upload header
// opens an upload whose files are posted one by one and kept, under the header's path, in the
// storage folder given at the start; a slide's files are listed and downloaded from there.
// Start: dotnet run --project stubs/RennedorCore -- --urls http://127.0.0.1:5099 --storage <folder> --users name:password[,name:password]
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace RennedorCore.StandIn
{
    public static class Program
    {
        private record Upload(string Path, List<UploadFile> Files, HashSet<string> Received);

        public record UploadFile(string Path, string LocalPath, long Length, bool IsMain);

        public record UploadHeader(string Path, List<UploadFile> Files);

        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        /// <summary>
        /// The server, configured by --storage (the folder of the kept files) and --users
        /// (name:password pairs, comma-separated).
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            var storage = Path.GetFullPath(app.Configuration["storage"] ?? throw new ArgumentException("--storage is required"));
            Directory.CreateDirectory(storage);
            var users = (app.Configuration["users"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(u => u.Split(':', 2)).ToDictionary(u => u[0], u => u.Length > 1 ? u[1] : string.Empty);
            var sessions = new ConcurrentDictionary<string, string>();
            var uploads = new ConcurrentDictionary<int, Upload>();
            int nextUpload = 0;

            bool SignedIn(HttpRequest request) =>
                sessions.ContainsKey((string)request.Query["sessionId"] ?? (string)request.Query["sessionID"] ?? string.Empty);

            // a path under the storage folder, or null when it would lie outside it
            string Stored(string path)
            {
                var full = Path.GetFullPath(Path.Combine(storage, (path ?? string.Empty).Replace('\\', '/').TrimStart('/')));
                return full.StartsWith(storage + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
            }

            app.MapGet("/api/json/Authenticate", (string username, string password) =>
            {
                if (username == null || !users.TryGetValue(username, out var expected) || expected != password)
                {
                    return Results.Json(new { Success = false, Reason = "Unknown user or wrong password" });
                }
                var session = Guid.NewGuid().ToString("N");
                sessions[session] = username;
                return Results.Json(new { Success = true, SessionId = session, Username = username });
            });

            app.MapPost("/transfer/Upload", (HttpRequest request, UploadHeader header) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }
                int id = System.Threading.Interlocked.Increment(ref nextUpload);
                uploads[id] = new Upload(header.Path ?? string.Empty, header.Files ?? new List<UploadFile>(), new HashSet<string>());
                return Results.Json(new { Id = id, UploadType = 0, Urls = (string[])null });
            });

            app.MapPost("/transfer/Upload/{id:int}", async (HttpRequest request, int id, string path) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }
                if (!uploads.TryGetValue(id, out var upload) || upload.Files.All(f => f.Path != path))
                {
                    return Results.NotFound();
                }
                var target = Stored(upload.Path + "/" + path);
                var file = (await request.ReadFormAsync()).Files.FirstOrDefault();
                if (target == null || file == null)
                {
                    return Results.BadRequest();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var output = File.Create(target))
                {
                    await file.CopyToAsync(output);
                }
                lock (upload.Received)
                {
                    upload.Received.Add(path);
                }
                return Results.Ok();
            });

            app.MapGet("/transfer/Upload/{id:int}", (HttpRequest request, int id) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }
                if (!uploads.TryGetValue(id, out var upload))
                {
                    return Results.NotFound();
                }
                lock (upload.Received)
                {
                    bool done = upload.Files.All(f => upload.Received.Contains(f.Path));
                    return Results.Json(new { Id = id, Status = done ? "Completed" : "InProgress", Received = upload.Received.Count, Total = upload.Files.Count });
                }
            });

            // the files of the slide whose main file is the path: those of its upload, else the file alone
            app.MapGet("/api/json/GetFilenames", (HttpRequest request, string pathOrUid) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }
                var slide = (pathOrUid ?? string.Empty).Replace('\\', '/').Trim('/');
                var upload = uploads.Values.LastOrDefault(u => u.Files.Any(f => f.IsMain && (u.Path.Trim('/') + "/" + f.Path).Trim('/') == slide));
                var paths = upload != null ? upload.Files.Select(f => (upload.Path.Trim('/') + "/" + f.Path).Trim('/')) : new[] { slide };
                var files = paths.Select(p => (Path: p, Stored: Stored(p))).Where(p => p.Stored != null && File.Exists(p.Stored))
                    .Select(p => new { p.Path, Size = new FileInfo(p.Stored).Length, LastModified = File.GetLastWriteTimeUtc(p.Stored) });
                return Results.Json(files.ToArray());
            });

            app.MapGet("/transfer/Download", (HttpRequest request, string image, string path) =>
            {
                if (!SignedIn(request))
                {
                    return Results.Unauthorized();
                }
                var folder = Path.GetDirectoryName((image ?? string.Empty).Replace('\\', '/')) ?? string.Empty;
                var file = Stored(folder + "/" + path);
                return file != null && File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
            });

            return app;
        }
    }
}
