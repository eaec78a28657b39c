/*
 * Passes messages between parts of the program, with subscribers grouped by the message type they
 * subscribe to. Subscribe creates a SubscriptionList for typeof(T) the first time that type is
 * seen, and these lists are never removed, even when empty. Two locks are used: the outer one
 * guards the dictionary and each list has its own lock. Publish finds the list under the outer
 * lock, then takes a copy of the subscribers and calls them one after another on the publishing
 * thread, holding no lock.
 */
using Microsoft.Extensions.DependencyInjection;

namespace SystemMigration.Services.Messaging;

[Service(ServiceLifetime.Singleton)]
public class MessageHub : IMessageHub
{
    private readonly object _subscriptionsLock = new();
    private readonly Dictionary<Type, SubscriptionList> _subscriptions = new();
    private class SubscriptionList
    {
        private readonly object _subscribersLock = new();
        private readonly List<object> _subscribers = new();

        public void AddSubscriber(object subscriber)
        {
            lock (_subscribersLock)
            {
                _subscribers.Add(subscriber);
            }
        }

        public void RemoveSubscriber(object subscriber)
        {
            lock (_subscribersLock)
            {
                // List.Remove drops only the first equal entry, so a delegate subscribed twice
                // gets messages twice and needs two unsubscribes.
                _subscribers.Remove(subscriber);
            }
        }

        public IEnumerable<object> GetSubscribers()
        {
            lock (_subscribersLock)
            {
                // The copy lets Publish loop outside the lock, so handlers may subscribe or
                // unsubscribe while it runs; a handler removed during a publish still gets that
                // message.
                return _subscribers.ToList();
            }
        }
    }

    public virtual void Subscribe<T>(IMessageHub.MessageDelegate<T> messageDelegate) where T : class
    {
        lock (_subscriptionsLock)
        {
            if (!_subscriptions.TryGetValue(typeof(T), out var list))
            {
                _subscriptions[typeof(T)] = list = new SubscriptionList();
            }

            list.AddSubscriber(messageDelegate);
        }
    }

    public virtual void Unsubscribe<T>(IMessageHub.MessageDelegate<T> messageDelegate) where T : class
    {
        lock (_subscriptionsLock)
        {
            if (_subscriptions.TryGetValue(typeof(T), out var list))
            {
                list.RemoveSubscriber(messageDelegate);
            }
        }
    }

    public virtual void Publish<T>(object sender, T message) where T : class
    {
        SubscriptionList list;
        lock (_subscriptionsLock)
        {
            // Looks up T, the type the message is published as, whatever its runtime type.
            if (!_subscriptions.TryGetValue(typeof(T), out list)) return;
        }

        foreach (var subscriber in list.GetSubscribers())
        {
            if (subscriber is IMessageHub.MessageDelegate<T> messageDelegate)
            {
                // An exception from a handler goes straight to the publisher and skips the
                // subscribers after it.
                messageDelegate(sender, message);
            }
        }
    }
}
