/*
 * Turns one mail account into a migration component. Populate adds ".mbox" to the default folder
 * paths and copies the account's properties into Attributes. It then serializes every message once
 * to total the size and count. GetFiles serializes the messages again through one enumerator that
 * it keeps across calls, and buffers each file it produces so that a later call can replay it. A
 * message that fails to serialize is left out. An enumeration failure is recorded and ends the
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static SystemMigration.Core.Analytics;
using DrasaZa;
using SystemMigration.Analytics;
using SystemMigration.Core.Archives;
using SystemMigration.Data.Models;
using SystemMigration.Data.Providers;
using SystemMigration.Data.Serialization;
using SystemMigration.Data.Serialization.Mail;
using SystemMigration.Services;
using SystemMigration.SharedResources;
using File = SystemMigration.Core.Archives.File;
using MailMessage = SystemMigration.Data.Models.MailMessage;
using Event = SystemMigration.Analytics.Event;

namespace SystemMigration.Core.Components;

/// <summary>
/// One mail account, written out as one .emlx file per message under
/// "&lt;folder&gt;.mbox/Messages".
/// </summary>
public class MailAccountComponent : Component
{
    public override string Type => "MailAccount";

    public override string Name => _account.DisplayName;
    public override string LocalizedDescription => string.Format(Strings.MAIL_FROM_X, _account.DisplayName);

    private readonly FileBuffer _recentFiles;

    /// <summary>
    /// Created lazily on the first GetFiles call and never reset, so a later call resumes from
    /// where the previous consumer stopped instead of starting over.
    /// </summary>
    private IEnumerator<File> _fileEnumerator;

    /// <summary>
    /// Both totals are filled only by Populate, so GetSize and GetCount return 0 until it has run.
    /// </summary>
    private long _size;
    private int _count;

    private readonly string _username;
    private readonly MailAccount _account;

    private MailAccountComponent(string username, MailAccount account, string source)
    {
        _username = username;
        _account = account;
        Source = source;
        // Keeps the most recently produced messages, up to 20 MB, so a later GetFiles call can
        // replay them before resuming the enumerator.
        _recentFiles = new FileBuffer
        {
            MaximumSize = 20 * 1024 * 1024 // 20 MB
        };
    }

    /// <summary>
    /// Yields lazily, building each component as the caller iterates. The provider enumeration is
    /// given CancellationToken.None, so it cannot be cancelled from here.
    /// </summary>
    public static IEnumerable<MailAccountComponent> ComponentsFromProvider(string username, IDataProvider<MailAccount> dataProvider)
    {
        foreach (MailAccount account in dataProvider.EnumerateItems(CancellationToken.None))
            yield return new MailAccountComponent(username, account, dataProvider.Source);
    }

    protected override bool Populate(IProfilingProgressService progressService, CancellationToken cancellationToken)
    {
        progressService.SetCurrentComponent(string.Format(Strings.MAIL_FROM_X, _account.DisplayName));

        // Mutates the shared account object, so calling Populate twice would append ".mbox" twice.
        AddMboxExtensionToDefaultFolders();

        var accountDictionary = DictionaryConverter.FromObject(_account);

        foreach (var (key, value) in accountDictionary)
            Attributes[key] = value;

        // Serializes every message only to count and size them; the files are built again when
        // GetFiles runs.
        foreach (File file in EnumerateFiles())
        {
            _size += file.GetFileSize();
            _count++;

            progressService.IncrementProgress();
        }

        // Passing a null path gives the account's root URL, built from "mail", the source mail
        // client and the account name.
        Attributes[KnownAttributes.RootUrl] = GetArchiveUrl(null);

        return true;
    }

    public override long GetSize()
    {
        return _size;
    }

    public override int GetCount()
    {
        return _count;
    }

    /// <summary>
    /// Replays buffered files from their start, then continues the one enumerator kept across
    /// calls. A failure ends the sequence early rather than throwing to the consumer.
    /// </summary>
    public override IEnumerable<File> GetFiles()
    {
        foreach (File recentFile in _recentFiles.Files)
        {
            recentFile.SeekStream(0, SeekStart.Begin);
            yield return recentFile;
        }

        try
        {
            // The ??= keeps one enumerator for the life of the component. If creating it throws,
            // the error is logged, sent and recorded, and the sequence ends after the replayed
            // files.
            _fileEnumerator ??= EnumerateFiles().GetEnumerator();
        }
        catch (Exception e)
        {
            Logging.Log($"Failed to get file enumerator for mail account: {e}");
            Client.SendEvent(Event.ForError(ErrorSeverity.NonFatal, e));
            AddException(e);
            yield break;
        }

        while (true)
        {
            try
            {
                // Only the MoveNext call is guarded, because C# does not allow yield return inside
                // a try block that has a catch clause.
                if (!_fileEnumerator.MoveNext()) break;
            }
            catch (Exception e)
            {
                Logging.Log($"Failed to get next mail message: {e}");
                Client.SendEvent(Event.ForError(ErrorSeverity.NonFatal, e));
                AddException(e);
                break;
            }

            File file = _fileEnumerator.Current;
            // The file is buffered before it is yielded, so it is already kept for replay even if
            // the consumer stops at this point.
            _recentFiles.Enqueue(file);

            yield return file;
        }
    }

    private IEnumerable<File> EnumerateFiles()
    {
        foreach (MailFolder folder in _account.Folders)
        {
            // A folder path "Inbox\Work" becomes "Inbox.mbox/Work.mbox".
            string[] folderPathComponents = folder.Path.Split("\\");
            // Each path segment gets the suffix, so a three-level path ends up with three ".mbox"
            // segments.
            string folderPath = string.Join("/", folderPathComponents.Select(AddMboxExtension));
            string messagesPath = folderPath + "/Messages";

            foreach (MailMessage message in folder.Messages)
            {
                File file = null;

                try
                {
                    using var stream = new MemoryStream();
                    using (var writer = new EmlxWriter(stream, message))
                    {
                        writer.WriteMessage();
                        // The bytes are copied out with ToArray while the writer is still open.
                        // Each MemoryFile therefore owns its own array, independent of the stream
                        // that is disposed next.
                        file = new MemoryFile(stream.ToArray(), GenerateArchiveUrlForMessage(messagesPath));
                    }
                }
                catch (Exception e)
                {
                    Logging.Log($"Failed to serialize mail message: {e}");
                    Client.SendEvent(Event.ForError(ErrorSeverity.NonFatal, e));
                }

                // file is still null only when serialization threw. That message is skipped, so it
                // is neither counted in Populate nor returned by GetFiles.
                if (file is not null) yield return file;

                file = null;
            }
        }
    }

    private void AddMboxExtensionToDefaultFolders()
    {
        _account.DefaultInboxPath = AddMboxExtension(_account.DefaultInboxPath);
        _account.DefaultDraftboxPath = AddMboxExtension(_account.DefaultDraftboxPath);
        _account.DefaultOutboxPath = AddMboxExtension(_account.DefaultOutboxPath);
        _account.DefaultSentboxPath = AddMboxExtension(_account.DefaultSentboxPath);
        _account.DefaultJunkboxPath = AddMboxExtension(_account.DefaultJunkboxPath);
        _account.DefaultTrashboxPath = AddMboxExtension(_account.DefaultTrashboxPath);
    }

    private string AddMboxExtension(string folder)
    {
        // Plain concatenation: "Inbox" becomes "Inbox.mbox". A null folder becomes ".mbox",
        // because C# concatenation treats null as an empty string.
        return folder + ".mbox";
    }

    private string GenerateArchiveUrlForMessage(string folderPath)
    {
        // A new GUID per call, so each enumeration gives a message a different archive name.
        var filename = $"{folderPath}/{Guid.NewGuid()}.emlx";
        // The message's file name is passed as the path under the account root.
        return GetArchiveUrl(path: filename);
    }

    private string GetArchiveUrl(string path)
    {
        var archiveComponents = new[] { "mail", _account.SourceMailClient, _account.AccountName };
        return File.EncodedArchiveURLString(_username, archiveComponents, path);
    }

    public override string ToString()
    {
        // For example: "MailAccount (source, type, display name)", using this component's Source
        // and the account's AccountType and DisplayName.
        return $"{Type} ({Source}, {_account.AccountType}, {_account.DisplayName})";
    }
}
