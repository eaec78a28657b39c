/*
 * Checks how the message hub routes messages. A publish goes to each subscriber registered for the
 * exact type it is published as, in subscription order. A delegate that has been unsubscribed no
 * longer hears later publishes.
 */
using SystemMigration.Services.Messaging;
using SystemMigration.Services.Messaging.Messages;

namespace SystemMigration.Services.Tests;

public class MessageHubTests
{
    [Fact]
    public void PublishReachesTheSubscribersOfItsTypeUntilTheyUnsubscribe()
    {
        var hub = new MessageHub();
        var received = new List<string>();
        // Each delegate is kept in a variable so that Unsubscribe can be handed the same delegate
        // that was subscribed.
        IMessageHub.MessageDelegate<FatalErrorMessage> first = (_, m) => received.Add("first " + m.UserMessage);
        IMessageHub.MessageDelegate<FatalErrorMessage> second = (_, m) => received.Add("second " + m.UserMessage);
        hub.Subscribe(first);
        hub.Subscribe(second);
        hub.Subscribe<MigrationCancelledMessage>((_, _) => received.Add("cancelled"));
        hub.Subscribe<object>((_, m) => received.Add("object " + m.GetType().Name));

        hub.Publish(this, new FatalErrorMessage("Disk full", null));
        hub.Unsubscribe(first);
        hub.Publish(this, new FatalErrorMessage("Lost", null));
        // Published as its base type: the base type's subscribers get it.
        hub.Publish<object>(this, new MigrationCancelledMessage());

        // The first publish reaches first and then second. After first leaves, only second hears
        // "Lost". The object subscriber hears neither FatalErrorMessage, only the message
        // published as object. The MigrationCancelledMessage subscriber never hears that one.
        Assert.Equal(new[] { "first Disk full", "second Disk full", "second Lost", "object MigrationCancelledMessage" }, received);
    }
}
