using RabbitMQ.Stream.Client;
using RabbitMQ.Stream.Client.Reliable;
using System.Collections.Concurrent;
using System.Text;

namespace RabbitMq.Tests
{
    public class RabbitMqStreamTests
    {
        private static async Task<RabbitMqStream> Connected()
        {
            var rabbitMqStream = new RabbitMqStream();
            await Broker.Until(() => rabbitMqStream.StreamSystem != null);
            return rabbitMqStream;
        }

        [Fact]
        public async Task PublishedMessageReachesTheFunctionWithTheStreamName()
        {
            var streamName = Broker.NewName();
            var rabbitMqStream = await Connected();
            var received = new ConcurrentQueue<string>();
            await rabbitMqStream.ReceiveStreamMessages<string, string>(streamName, (message, stream) =>
            {
                received.Enqueue($"{stream}: {message}");
                return message;
            });
            var producer = await Producer.Create(new ProducerConfig(rabbitMqStream.StreamSystem, streamName));
            await producer.Send(new Message(Encoding.UTF8.GetBytes("hello")));
            await Broker.Until(() => received.Count == 1);
            Assert.Equal($"{streamName}: hello", received.Single());
            await producer.Close();
            await rabbitMqStream.Close();
        }

        [Fact]
        public async Task StreamIsDeletedOnceNoMessageHasComeForTheTimeout()
        {
            var streamName = Broker.NewName();
            // right after new RabbitMqStream() the first try finds no stream system yet, so this goes through the retry
            var rabbitMqStream = new RabbitMqStream();
            await rabbitMqStream.ReceiveStreamMessages<string, string>(streamName, (message, stream) => message, TimeSpan.FromSeconds(2));
            Assert.True(await rabbitMqStream.StreamSystem.StreamExists(streamName));
            await Broker.Until(() => !rabbitMqStream.StreamSystem.StreamExists(streamName).Result);
        }

        [Fact]
        public async Task CloseDeletesTheStreamsOfItsConsumers()
        {
            var streamName = Broker.NewName();
            var plainStreamName = Broker.NewName();
            var rabbitMqStream = await Connected();
            await rabbitMqStream.ReceiveStreamMessages<string, string>(streamName, (message, stream) => message);
            await rabbitMqStream.ReceiveStreamMessages(plainStreamName);
            Assert.True(await rabbitMqStream.StreamSystem.StreamExists(plainStreamName));

            await rabbitMqStream.Close(streamName);
            Assert.False(await rabbitMqStream.StreamSystem.StreamExists(streamName));
            Assert.True(await rabbitMqStream.StreamSystem.StreamExists(plainStreamName));
            await rabbitMqStream.Close();
            Assert.False(await rabbitMqStream.StreamSystem.StreamExists(plainStreamName));
        }
    }
}
