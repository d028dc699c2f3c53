using Alvofen.App.Models.Export;
using Alvofen.App.Services.Api;

namespace Alvofen.App.Services.Export;

/// <summary>
/// Downloads a document's attached file via the API and returns the raw bytes.
/// </summary>
public static class DocumentArchiveDownloadService
{
    public static async Task<byte[]> DownloadFileAsync(
        DocumentArchiveRecord record,
        CancellationToken cancellationToken = default)
    {
        if (!record.HasFile)
        {
            throw new InvalidOperationException($"\"{record.DocumentName}\" has no file attached yet — nothing to download.");
        }

        // Returns the raw bytes without checking them; a cancellation or API error propagates to
        // the caller.
        return await ApiClient.GetBytesAsync(record.FileAttachment, cancellationToken);
    }
}
