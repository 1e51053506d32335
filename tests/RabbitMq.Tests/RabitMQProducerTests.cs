/*
 * Checks RabitMQProducer against a live broker. SendMessage declares its queue and sends indented
 * camelCase JSON, while GetMessage sends compact JSON with the property names as declared. It also
 * checks that exchange bindings route by key or header, that queue arguments apply, and that every
 * call closes its connection even when the broker refuses it. A last test reads recipients from an
 * array or a comma-separated string. Counting connections puts the class in the Alone collection.
 */
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace RabbitMq.Tests
{
    [Collection(nameof(Alone))]
    public class RabitMQProducerTests
    {
        [Fact]
        public async Task SendMessageDeclaresTheQueueAndHoldsCamelCaseJson()
        {
            var queueName = Broker.NewName();
            Assert.True(await new RabitMQProducer(queueName).SendMessage(new DataModel.Request.Atlantis.SendNotiMsgExtractRequest { ExtractId = 7 }));
            // The space after the colon shows indented output.
            Assert.Contains("\"extractId\": 7", await Broker.Next(queueName));
        }

        [Theory]
        [InlineData(ExchangeType.Topic, "*.global", "demo.global", "demo.other")]
        [InlineData(ExchangeType.Headers, "global", "global", "other")]
        public async Task ExchangeMessageReachesOnlyAQueueBoundWithAMatchingKeyOrHeader(string exchangeType, string bindingKey, string matchingKey, string otherKey)
        {
            var exchangeName = Broker.NewName();
            var queueName = Broker.NewName();
            using (var channel = Broker.OpenChannel())
            {
                // Declared directly, so only the binding made below can route to it.
                channel.QueueDeclare(queueName, durable: false, exclusive: false, autoDelete: false);
            }
            var binding = new RabitMQProducer();
            binding.ExchangeConfig(exchangeName, exchangeType, bindingKey, Broker.Headers(exchangeType, bindingKey));
            binding.SetExchangeBiding(queueName);

            Assert.True(await Broker.SendThrough(exchangeName, exchangeType, otherKey, "other"));
            Assert.True(await Broker.SendThrough(exchangeName, exchangeType, matchingKey, "matching"));
            Assert.Equal("\"matching\"", await Broker.Next(queueName));
            // Null after the one message shows the other key was not routed here.
            Assert.Null(Broker.Get(queueName));
        }

        [Fact]
        public async Task SendMessageDeclaresTheQueueWithTheArguments()
        {
            var queueName = Broker.NewName();
            var producer = new RabitMQProducer(queueName);
            // x-max-length 1 keeps only the newest message; both sends pass the same arguments,
            // since the broker refuses a redeclare with different ones.
            var arguments = new Dictionary<string, object> { ["x-max-length"] = 1 };
            Assert.True(await producer.SendMessage("first", false, arguments));
            Assert.True(await producer.SendMessage("second", false, arguments));
            Assert.Equal("\"second\"", await Broker.Next(queueName));
            Assert.Null(Broker.Get(queueName));
        }

        [Fact]
        public async Task GetMessagePutsPlainJsonInTheQueue()
        {
            var queueName = Broker.NewName();
            new RabitMQProducer(queueName).GetMessage(new DataModel.Request.Atlantis.SendNotiMsgExtractRequest { ExtractId = 7 });
            // Compact and PascalCase, unlike the SendMessage output.
            Assert.Equal("{\"ExtractId\":7}", await Broker.Next(queueName));
        }

        [Fact]
        public async Task EachCallClosesItsConnectionAlsoWhenTheBrokerRefusesIt()
        {
            var lockedQueue = Broker.NewName();
            // Opening this channel first makes sure the static helper connection is already in the
            // baseline count.
            using var channel = Broker.OpenChannel();
            // Exclusive to the helper's connection, so the broker refuses the producer's own
            // connection when it declares or uses the queue.
            channel.QueueDeclare(lockedQueue, durable: false, exclusive: true, autoDelete: false);
            var openConnections = Broker.OpenConnections();
            var producer = new RabitMQProducer(lockedQueue);
            Assert.False(await producer.SendMessage("locked"));
            Assert.False(await producer.SendMessage("locked", false, null));
            producer.ExchangeConfig(Broker.NewName(), ExchangeType.Direct, "global");
            // Binding to a queue that does not exist fails, and the exception reaches the caller.
            Assert.Throws<OperationInterruptedException>(() => producer.SetExchangeBiding(Broker.NewName()));
            new RabitMQProducer(Broker.NewName()).GetMessage("plain");
            // Connections close asynchronously, so the test waits until the count is back at the
            // baseline.
            await Broker.Until(() => Broker.OpenConnections() == openConnections);
        }

        [Fact]
        public void RecipientsAreReadFromAnArrayOrACommaSeparatedString()
        {
            foreach (var recipients in new[] { "[1,2,3]", "\"1,2,3\"" })
            {
                // Lowercase "recipients" still fills Recipients because Newtonsoft matches
                // property names case-insensitively.
                var request = JsonConvert.DeserializeObject<DataModel.Response.MPI.CreateMPIResponse>("{\"recipients\":" + recipients + "}");
                Assert.Equal(new[] { 1, 2, 3 }, request.Recipients);
                // Both input forms are written back as an array.
                Assert.Contains("\"Recipients\":[1,2,3]", JsonConvert.SerializeObject(request));
            }
        }
    }
}
