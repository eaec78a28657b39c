/*
 * Empty class with no members; only its type carries meaning.
 */
#nullable enable

namespace SystemMigration.Services;

public class ProfilingCompleteEvent
{
}
