// Stand-in for the platform's file storage: files live in a local folder (setting StorageFolder), and
// upload and file URLs point at this service (setting StorageBaseUrl), which accepts the upload with
// PUT and serves the file with GET under /storage/{fileId}.
using System;
using System.IO;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using FileInfo = Dalsalix.Zalvalor.PlatformDataService.Infrastructure.FileInfo;

namespace Dalsalix.Zalvalor.PlatformDataService.Stubs
{
    /// <summary>
    /// Stores each file's name in a sidecar file (the id plus .name), which the PUT route writes
    /// from the upload URL's name parameter; GetFileInfoAsync reads the name back, or uses the id
    /// when the sidecar is missing, and the URLs resolve only once MapRoutes is registered.
    /// </summary>
    public class LocalStorageService : IStorageService
    {
        private readonly string folder;
        private readonly string baseUrl;

        public LocalStorageService(IConfiguration configuration)
        {
            this.folder = Folder(configuration);
            this.baseUrl = configuration["StorageBaseUrl"].TrimEnd('/');
        }

        private static string Folder(IConfiguration configuration)
        {
            return Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, configuration["StorageFolder"])).FullName;
        }

        public Task<FileInfo> GetFileInfoAsync(string fileId)
        {
            var namePath = Path.Combine(this.folder, fileId + ".name");
            return Task.FromResult(new FileInfo
            {
                ItemId = fileId,
                Name = System.IO.File.Exists(namePath) ? System.IO.File.ReadAllText(namePath) : fileId,
                Url = $"{this.baseUrl}/{Uri.EscapeDataString(fileId)}"
            });
        }

        public Task<string> GetPresignUrlForUploadAsync(FileInfo fileInfo)
        {
            return Task.FromResult($"{this.baseUrl}/{Uri.EscapeDataString(fileInfo.ItemId)}?name={Uri.EscapeDataString(fileInfo.Name ?? string.Empty)}");
        }

        public static void MapRoutes(WebApplication app)
        {
            var folder = Folder(app.Configuration);
            app.MapPut("/storage/{fileId}", async (string fileId, HttpRequest request) =>
            {
                using (var file = System.IO.File.Create(Path.Combine(folder, Path.GetFileName(fileId))))
                {
                    await request.Body.CopyToAsync(file);
                }

                await System.IO.File.WriteAllTextAsync(Path.Combine(folder, Path.GetFileName(fileId) + ".name"), request.Query["name"].ToString());
                return Results.Ok();
            });
            app.MapGet("/storage/{fileId}", (string fileId) =>
            {
                var path = Path.Combine(folder, Path.GetFileName(fileId));
                return System.IO.File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
            });
        }
    }
}
