/*
 * Checks RabbitMqConsumer end to end against a live broker. It covers delivery order, the
 * first-message task, exchange routing by type, rejection of a failing message, queue deletion by
 * expiry and by idle timeout, and that Close stops delivery. Each test uses fresh names from
 * Broker.NewName, and because the producer serialises to JSON every expected body carries quotes.
 */
using RabbitMQ.Client;
using System.Collections.Concurrent;

namespace RabbitMq.Tests
{
    public class RabbitMqConsumerTests
    {
        [Fact]
        public async Task ReceiveMessageHandsEachMessageToTheFunctionInOrder()
        {
            var queueName = Broker.NewName();
            var consumer = new RabbitMqConsumer(queueName);
            var received = new ConcurrentQueue<string>();
            // Subscribing declares the queue, so it exists before the producer sends to it.
            await consumer.ReceiveMessage<string, string>(Broker.Collect(received));
            var producer = new RabitMQProducer(queueName);
            foreach (var message in new[] { "1", "2", "3" })
            {
                Assert.True(await producer.SendMessage(message));
            }
            await Broker.Until(() => received.Count == 3);
            Assert.Equal(new[] { "\"1\"", "\"2\"", "\"3\"" }, received);
            await consumer.Close();
        }

        [Fact]
        public async Task ReceiveMessageCompletesWithTheFirstBody()
        {
            var queueName = Broker.NewName();
            var consumer = new RabbitMqConsumer(queueName);
            // Not awaited yet: the call only subscribes, and the task completes when the first
            // body arrives.
            var firstMessage = consumer.ReceiveMessage();
            var producer = new RabitMQProducer(queueName);
            Assert.True(await producer.SendMessage("first"));
            Assert.True(await producer.SendMessage("second"));
            // WaitAsync bounds the wait, so a lost message fails the test instead of hanging it.
            Assert.Equal("\"first\"", await firstMessage.WaitAsync(TimeSpan.FromSeconds(10)));
            await consumer.Close();
        }

        [Theory]
        [InlineData(ExchangeType.Topic, "*.global", "demo.global", "demo.other")]
        [InlineData(ExchangeType.Direct, "global", "global", "other")]
        [InlineData(ExchangeType.Headers, "global", "global", "other")]
        public async Task ExchangeConsumerReceivesOnlyMatchingMessages(string exchangeType, string bindingKey, string matchingKey, string otherKey)
        {
            var exchangeName = Broker.NewName();
            // An empty name gives a server-named queue, which ConsumerExchangeConfig declares and
            // binds.
            var consumer = new RabbitMqConsumer("");
            consumer.ConsumerExchangeConfig(exchangeName, exchangeType, bindingKey, Broker.Headers(exchangeType, bindingKey));
            var received = new ConcurrentQueue<string>();
            await consumer.ReceiveMessage<string, string>(Broker.Collect(received));
            Assert.True(await Broker.SendThrough(exchangeName, exchangeType, otherKey, "other"));
            Assert.True(await Broker.SendThrough(exchangeName, exchangeType, matchingKey, "matching"));
            await Broker.Until(() => received.Count > 0);
            // Comparing the whole queue shows the unmatched message never came.
            Assert.Equal(new[] { "\"matching\"" }, received);
            await consumer.Close();
        }

        [Fact]
        public async Task ReceiveMessageChannelsHandsOutTheWaitingMessagesPastOneThatFails()
        {
            // The messages wait in the queue before any consumer exists, so delivery is from a
            // backlog.
            var queueName = Broker.NewName();
            var producer = new RabitMQProducer(queueName);
            Assert.True(await producer.SendMessage("1"));
            Assert.True(await producer.SendMessage("bad"));
            Assert.True(await producer.SendMessage("2"));
            var consumer = new RabbitMqConsumer("");
            var received = new ConcurrentQueue<string>();
            var collect = Broker.Collect(received);
            // Bodies are JSON strings, so the failing one is matched with its quotes. It is
            // rejected without requeue, and prefetch 1 then lets "2" through.
            await consumer.ReceiveMessageChannels<string, string>(queueName, message => message == "\"bad\"" ? throw new FormatException(message) : collect(message));
            await Broker.Until(() => received.Count == 2);
            Assert.Equal(new[] { "\"1\"", "\"2\"" }, received);
            await consumer.Close();
        }

        [Fact]
        public async Task ChannelQueuesAreDeletedAfterTheirExpiryOrIdleTimeout()
        {
            var expiringQueue = Broker.NewName();
            var idleQueue = Broker.NewName();
            var consumer = new RabbitMqConsumer("");
            Func<string, string> func = message => message;
            // x-expires 1000 lets the broker delete the queue after 1 s without consumers; while
            // this consumer is attached, the queue stays.
            await consumer.ReceiveMessageChannels(expiringQueue, func, false, new Dictionary<string, object> { ["x-expires"] = 1000 });
            await consumer.ReceiveMessageChannels(idleQueue, func, TimeSpan.FromSeconds(1), null);
            Assert.True(Broker.QueueExists(expiringQueue));
            Assert.True(Broker.QueueExists(idleQueue));

            // The idle queue goes after 1 s without messages, while the expiring one still has its
            // consumer.
            await Broker.Until(() => !Broker.QueueExists(idleQueue));
            Assert.True(Broker.QueueExists(expiringQueue));
            // Close cancels the consumer, which starts the expiry clock of expiringQueue.
            await consumer.Close();
            // a look at the queue renews its lease, so look once after it has expired
            await Task.Delay(2500);
            Assert.False(Broker.QueueExists(expiringQueue));
        }

        [Fact]
        public async Task NothingIsDeliveredAfterClose()
        {
            var queueName = Broker.NewName();
            var consumer = new RabbitMqConsumer(queueName);
            var received = new ConcurrentQueue<string>();
            await consumer.ReceiveMessage<string, string>(Broker.Collect(received));
            var producer = new RabitMQProducer(queueName);
            Assert.True(await producer.SendMessage("before"));
            await Broker.Until(() => received.Count == 1);
            await consumer.Close();
            Assert.True(await producer.SendMessage("after"));
            // After Close the message stays in the queue, where Get finds it; the closed consumer
            // never saw it.
            Assert.Equal("\"after\"", Broker.Get(queueName));
            Assert.Equal(new[] { "\"before\"" }, received);
        }
    }
}
