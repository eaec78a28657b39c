/*
 * Tells apart the two kinds of bookmark dictionary: a list and a URL.
 */
namespace SystemMigration.Core.Components
{
    internal enum BookmarkDictionaryType
    {
        List,
        Url
    }
}
