/*
 * Declares async lookup of file info by id and of a presigned upload URL.
 */
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IStorageService
    {
        Task<FileInfo> GetFileInfoAsync(string fileId);
        Task<string> GetPresignUrlForUploadAsync(FileInfo fileInfo);
    }
}
