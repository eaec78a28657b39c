/*
 * Holds the details of a fatal error and never changes after it is built: an optional exception,
 * text for the user and text for the log. Each shorter constructor passes null for the parts it
 * lacks to the three-argument constructor.
 */
#nullable enable

namespace SystemMigration.Services.Messaging.Messages;

public class FatalErrorMessage
{
    public Exception? Exception { get; }
    public string? UserMessage { get; }
    public string? LogMessage { get; }

    public FatalErrorMessage(Exception? exception) : this(exception, null, null)
    {
    }

    public FatalErrorMessage(Exception? exception, string? userMessage) : this(exception, userMessage, null)
    {
    }

    public FatalErrorMessage(string? userMessage, string? logMessage) : this(null, userMessage, logMessage)
    {
    }

    public FatalErrorMessage(Exception? exception, string? userMessage, string? logMessage)
    {
        Exception = exception;
        UserMessage = userMessage;
        LogMessage = logMessage;
    }
}
