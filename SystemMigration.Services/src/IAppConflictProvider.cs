/*
 * Declares a source that supplies the AppConflict entries to check.
 */
using System.Collections.Generic;

namespace SystemMigration.Services
{
    public interface IAppConflictProvider
    {
        IEnumerable<AppConflict> GetConflicts();
    }
}
