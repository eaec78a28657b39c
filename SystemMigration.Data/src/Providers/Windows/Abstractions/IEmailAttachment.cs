/*
 * Read-only view of an attachment: its name and type, location and estimated size, download state,
 * and a reference from which its bytes are opened.
 */
using Windows.ApplicationModel.Email;
using Windows.Storage.Streams;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

internal interface IEmailAttachment
{
    string FileName { get; }
    string MimeType { get; }
    string ContentLocation { get; }
    ulong EstimatedDownloadSizeInBytes { get; }
    EmailAttachmentDownloadState DownloadState { get; }
    IRandomAccessStreamReference Data { get; }
}
