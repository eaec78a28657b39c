#nullable enable

namespace SystemMigration.Services.Messaging.Messages;

/// <summary>
/// Carries no data; publishing it is the signal.
/// </summary>
public class ProfilingCompleteMessage
{
}
