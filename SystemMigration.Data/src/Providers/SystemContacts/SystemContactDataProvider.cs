/*
 * Provides contacts found as .contact files under a root folder. It reads the files of each folder
 * before descending into its subfolders, depth first. The work is lazy: no file is read until the
 * returned sequence is enumerated, and each file is parsed by ContactConverter.FromContactXml.
 */
using SystemMigration.Data.Models;
using SystemMigration.SharedResources;
using DrasaZa;

namespace SystemMigration.Data.Providers.SystemContacts;

public class SystemContactDataProvider : IDataProvider<Contact>
{
    private readonly string _contactsPath;
    
    public SystemContactDataProvider(string contactsPath)
    {
        _contactsPath = contactsPath;
    }
    
    /// <summary>
    /// Source is a fixed key, while LocalizedSource is the display text.
    /// </summary>
    public string Source { get; } = "System";
    public string LocalizedSource => Strings.WINDOWS;

    public IEnumerable<Contact> EnumerateItems(CancellationToken cancellationToken)
    {
        return GetContacts(_contactsPath, cancellationToken);
    }

    static IEnumerable<Contact> GetContacts(string path, CancellationToken cancellationToken)
    {
        // Get contact files
        foreach (var file in Directory.EnumerateFiles(path, "*.contact"))
        {
            // Cancellation is checked once per file and outside the try block. The
            // OperationCanceledException it throws therefore ends enumeration rather than being
            // logged and skipped.
            cancellationToken.ThrowIfCancellationRequested();
			
            Contact contact;
            try
            {
                contact = ContactConverter.FromContactXml(File.ReadAllText(file));
            }
            catch (Exception e)
            {
                // A file that fails to read or parse is logged with only the exception message and
                // skipped, so one bad file does not stop the rest.
                Logging.Log("Failed to load contact from XML: " + e.Message);
                continue;
            }
            
            if (contact != null)
                yield return contact;
        }
        
        // Get subfolders
        foreach (var folder in Directory.EnumerateDirectories(path))
            foreach (var contact in GetContacts(folder, cancellationToken))
                yield return contact;
    }
}
