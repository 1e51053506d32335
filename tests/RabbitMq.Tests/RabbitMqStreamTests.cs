/*
 * Checks RabbitMqStream against a live broker using the stream client. A handler gets each message
 * with its stream's name, and a handler failure is written to the console as stream name and
 * exception message. A stream with a timeout is deleted once idle, and Close deletes streams. The
 * console swap puts the class in the Alone collection.
 */
using RabbitMQ.Stream.Client;
using RabbitMQ.Stream.Client.Reliable;
using System.Collections.Concurrent;
using System.Text;

namespace RabbitMq.Tests
{
    [Collection(nameof(Alone))]
    public class RabbitMqStreamTests
    {
        [Fact]
        public async Task PublishedMessageReachesTheFunctionWithTheStreamNameAndAFailureIsWritten()
        {
            var streamName = Broker.NewName();
            var rabbitMqStream = new RabbitMqStream();
            var received = new ConcurrentQueue<string>();
            await rabbitMqStream.ReceiveStreamMessages<string, string>(streamName, (message, stream) =>
            {
                // The throw happens while the argument is built, so "bad" is never enqueued.
                received.Enqueue(message == "bad" ? throw new FormatException("not handled") : $"{stream}: {message}");
                return message;
            });
            var console = new StringWriter();
            var standardOutput = Console.Out;
            Console.SetOut(console);
            // The producer uses the consumer's own StreamSystem and is created after the
            // subscription, so the stream already exists.
            var producer = await Producer.Create(new ProducerConfig(rabbitMqStream.StreamSystem, streamName));
            await producer.Send(new Message(Encoding.UTF8.GetBytes("bad")));
            await producer.Send(new Message(Encoding.UTF8.GetBytes("hello")));
            // Only "hello" is counted; the failure of "bad", sent first, shows up in the console
            // instead.
            await Broker.Until(() => received.Count == 1);
            Console.SetOut(standardOutput);
            Assert.Equal($"{streamName}: hello", received.Single());
            Assert.Contains($"{streamName}: not handled", console.ToString());
            await producer.Close();
            await rabbitMqStream.Close();
        }

        [Fact]
        public async Task StreamIsDeletedOnceNoMessageHasComeForTheTimeout()
        {
            var streamName = Broker.NewName();
            var rabbitMqStream = new RabbitMqStream();
            await rabbitMqStream.ReceiveStreamMessages<string, string>(streamName, (message, stream) => message, TimeSpan.FromSeconds(2));
            Assert.True(await rabbitMqStream.StreamSystem.StreamExists(streamName));
            // .Result blocks because Until takes a synchronous condition.
            await Broker.Until(() => !rabbitMqStream.StreamSystem.StreamExists(streamName).Result);
        }

        [Fact]
        public async Task CloseDeletesTheStreamsOfItsConsumers()
        {
            var streamName = Broker.NewName();
            var plainStreamName = Broker.NewName();
            var rabbitMqStream = new RabbitMqStream();
            await rabbitMqStream.ReceiveStreamMessages(plainStreamName);
            await rabbitMqStream.ReceiveStreamMessages<string, string>(streamName, (message, stream) => message);
            Assert.True(await rabbitMqStream.StreamSystem.StreamExists(plainStreamName));

            // Closing by name deletes only that stream; the stream subscribed without a function
            // stays until the full Close.
            await rabbitMqStream.Close(streamName);
            Assert.False(await rabbitMqStream.StreamSystem.StreamExists(streamName));
            Assert.True(await rabbitMqStream.StreamSystem.StreamExists(plainStreamName));
            await rabbitMqStream.Close();
            Assert.False(await rabbitMqStream.StreamSystem.StreamExists(plainStreamName));
        }
    }
}
