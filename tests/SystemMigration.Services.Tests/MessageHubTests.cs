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
        IMessageHub.MessageDelegate<FatalErrorMessage> first = (_, m) => received.Add("first " + m.UserMessage);
        IMessageHub.MessageDelegate<FatalErrorMessage> second = (_, m) => received.Add("second " + m.UserMessage);
        hub.Subscribe(first);
        hub.Subscribe(second);
        hub.Subscribe<MigrationCancelledMessage>((_, _) => received.Add("cancelled"));

        hub.Publish(this, new FatalErrorMessage("Disk full", null));
        hub.Unsubscribe(first);
        hub.Publish(this, new FatalErrorMessage("Lost", null));

        Assert.Equal(new[] { "first Disk full", "second Disk full", "second Lost" }, received);
    }
}
