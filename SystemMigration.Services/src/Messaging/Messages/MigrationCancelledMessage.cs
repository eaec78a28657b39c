/*
 * Empty message with no members; only its type carries meaning.
 */
#nullable enable

namespace SystemMigration.Services.Messaging.Messages;

public class MigrationCancelledMessage
{
}
