/*
 * Names two kinds of bookmark dictionary: a list or a URL.
 */
using System.Collections.Generic;

namespace SystemMigration.Core
{
    enum BookmarkDictionaryType
    {
        List,
        Url
    }
}
