/*
 * Wraps an EmailAttachment so that its metadata and content reference are reachable through
 * IEmailAttachment, reading each value from the attachment on access.
 */
using System.Runtime.Versioning;

using Windows.ApplicationModel.Email;
using Windows.Storage.Streams;

namespace SystemMigration.Data.Providers.Windows.Abstractions;

[SupportedOSPlatform("windows10.0.10240.0")]
internal class WindowsEmailAttachment : IEmailAttachment
{
    private readonly EmailAttachment _emailAttachment;

    public string FileName => _emailAttachment.FileName;

    public string MimeType => _emailAttachment.MimeType;

    public string ContentLocation => _emailAttachment.ContentLocation;

    public ulong EstimatedDownloadSizeInBytes => _emailAttachment.EstimatedDownloadSizeInBytes;

    public EmailAttachmentDownloadState DownloadState => _emailAttachment.DownloadState;

    /// <summary>
    /// Hands back the wrapped stream reference as it is; nothing is opened or read here, so the
    /// caller opens it when the content is needed.
    /// </summary>
    public IRandomAccessStreamReference Data => _emailAttachment.Data;

    public WindowsEmailAttachment(EmailAttachment emailAttachment)
    {
        _emailAttachment = emailAttachment;
    }
}
