/*
 * Packages one already-loaded mail account and its folders as archive content. Attributes
 * serializes the account model. PopulateFiles converts every message in every folder with
 * EmlxConverter and queues it as an in-memory UTF-8 file. GetArchiveUrl builds both the root URL
 * and each message URL from the owner shortname and the domains mail, source client and account
 * name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SystemMigration.Core.Archives;
using SystemMigration.Data.Models;
using SystemMigration.Data.Serialization;

namespace SystemMigration.Core
{
    public class MailAccountComponent : IBackingObject
    {
        private readonly string _ownerShortName;
        private readonly SystemMigration.Data.Models.MailAccount _account;
        private readonly IEnumerable<MailFolder> _mailFolders;
        private readonly LinkedList<File> _files = new LinkedList<File>();

        public MailAccountComponent(string ownerShortName, SystemMigration.Data.Models.MailAccount account,
                                    IEnumerable<MailFolder> mailFolders)
        {
            _ownerShortName = ownerShortName;
            _account = account;
            _mailFolders = mailFolders;
        }

        #region IBackingObject Interface

        /// <summary>
        /// Builds a new dictionary from the account model on each call and adds RootURL with no
        /// path part.
        /// </summary>
        public Dictionary<string, object> Attributes()
        {
            var dict = DictionaryConverter.FromObject(_account);
            dict["RootURL"] = GetArchiveUrl(null);
            return dict;
        }
        public LinkedList<File> Files()
        {
            return _files;
        }
        /// <summary>
        /// Each call appends to _files without clearing it, so a second call queues every message
        /// again under new GUID names.
        /// </summary>
        public void PopulateFiles(ref bool cancel)
        {
            var converter = EmlxConverter.Create();
            foreach(var messageFolder in _mailFolders)
            {
                foreach(var message in messageFolder.Messages) {
                    var contents = converter.ConvertMailMessage(message);
                    var bytes = Encoding.UTF8.GetBytes(contents);
                    var file = new MemoryFile(bytes, GetArchiveUrlForMessage(messageFolder.Path));

                    _files.AddLast(file);
                }
            }
        }

        private string GetArchiveUrlForMessage(string folderPath)
        {
            // Example: folder path Inbox\Work becomes Inbox/Work.mbox/Messages/<new GUID>.emlx.
            folderPath = folderPath.Replace("\\", "/");
            var path = String.Format("{0}.mbox/Messages/{1}.emlx", folderPath, Guid.NewGuid());
            return GetArchiveUrl(path);
        }

        private string GetArchiveUrl(string path)
        {
            var domains = new[] {"mail", _account.SourceMailClient, _account.AccountName};
            return File.EncodedArchiveURLString(_ownerShortName, domains, path);
        }

        public void CleanUp() {}

        #endregion
    }
}
