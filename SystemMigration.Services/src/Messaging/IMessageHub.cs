/*
 * Declares a typed publish/subscribe hub keyed by the message class T.
 */
namespace SystemMigration.Services.Messaging;

public interface IMessageHub
{
    void Subscribe<T>(MessageDelegate<T> messageDelegate) where T : class;
    void Unsubscribe<T>(MessageDelegate<T> messageDelegate) where T : class;
    void Publish<T>(object sender, T message) where T : class;

    /// <summary>
    /// The delegate is contravariant in T, so a handler for a base message type also fits a derived
    /// one.
    /// </summary>
    public delegate void MessageDelegate<in T>(object sender, T message)
        where T : class;
}
