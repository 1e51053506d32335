/*
 * Wraps a RabbitMQ stream connection that is opened in the background when the object is built,
 * and every receive call awaits it before touching the server. Each receive call creates the
 * stream if it is absent, attaches a consumer and adds it to a shared list. The close methods look
 * consumers up in that list by stream name, delete the stream on the server, then close and drop
 * the consumer. The typed receive can also close its own stream after a set time without messages.
 */
using CommonTypes;
using Microsoft.Extensions.Logging;
using RabbitMQ.Stream.Client;
using RabbitMQ.Stream.Client.AMQP;
using RabbitMQ.Stream.Client.Reliable;
using System.Buffers;
using System.Net;
using System.Text;

namespace RabbitMq
{
    public class RabbitMqStream : IRabbitMqStream
    {
        /// <summary>
        /// Null until Init succeeds, so every method that uses it awaits _init first.
        /// </summary>
        private StreamSystem? _streamSystem;
        public StreamSystem? StreamSystem => _streamSystem;
        private readonly TimeSpan timeDelayReconnect = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Consumers opened by the receive methods; Close matches them by Info.Stream and removes
        /// the first match.
        /// </summary>
        private List<Consumer> _consumers = new();
        private readonly Task _init;
        

        public RabbitMqStream()
        {
            // Started without awaiting so construction does not block; receive methods await this
            // same task, so they wait for the one connection rather than opening another.
            _init = Init();
        }

        private async Task Init()
        {
            try
            {
                _streamSystem = await StreamSystem.Create(new StreamSystemConfig
                {
                    UserName = Settings.UserNameRabbitMq,
                    Password = Settings.PasswordRabbitMq,
                    Endpoints = new List<EndPoint>() { new DnsEndPoint(Settings.HostNameRabbitMq, Settings.PortRabbitMqStream ?? 5552) }
                });
            }
            catch (Exception)
            {
                // Any failure waits five seconds and tries again with no limit on attempts, so
                // _init completes only once a stream system exists.
                await Task.Delay(timeDelayReconnect);
                await Init();
            }
            
        }

        public async Task ReceiveStreamMessages(string streamName)
        {
            await _init;
            if (!(await _streamSystem.StreamExists(streamName)))
            {
                // Streams created here keep messages for thirty minutes.
                await _streamSystem.CreateStream(new StreamSpec(streamName)
                {
                    MaxAge = TimeSpan.FromMinutes(30)
                });
            }

            // Starts at the first stored message, so everything still kept in the stream is
            // replayed and each message's UTF-8 text is written to the console.
            Consumer consumer = await Consumer.Create(
                new ConsumerConfig(_streamSystem, streamName)
                {
                    OffsetSpec = new OffsetTypeFirst(),
                    MessageHandler = async (
                        string stream,
                        RawConsumer consumer,
                        MessageContext context,
                        Message message) =>
                    {
                        var str = Encoding.UTF8.GetString(message.Data.Contents);
                        Console.WriteLine($"{stream}: {str}");
                    }
                });
            _consumers.Add(consumer);
        }

        public async Task ReceiveStreamMessages<T, TH>(string streamName, Func<T, string, TH> func, TimeSpan? timeout = null)
        {
            await _init;
            try
            {
                if (!(await _streamSystem.StreamExists(streamName)))
                {
                    // Retention follows the idle timeout when one is given, otherwise one day.
                    await _streamSystem.CreateStream(new StreamSpec(streamName)
                    {
                        MaxAge = timeout ?? TimeSpan.FromDays(1)
                    });
                }
                // Shared through the closure by the handler and the timer below; it starts at
                // attach time, so an idle stream is measured from now.
                var lastMessageTime = DateTime.UtcNow;

                // OffsetTypeNext delivers only messages published after the consumer attaches.
                Consumer consumer = await Consumer.Create(
                    new ConsumerConfig(_streamSystem, streamName)
                    {
                        OffsetSpec = new OffsetTypeNext(),
                        MessageHandler = async (
                            string stream,
                            RawConsumer consumer,
                            MessageContext context,
                            Message message) =>
                        {
                            try
                            {
                                var str = Encoding.UTF8.GetString(message.Data.Contents);
                                // Convert.ChangeType only handles IConvertible targets such as
                                // string or int; for other T it throws and the message is just
                                // logged below.
                                T obj = (T)Convert.ChangeType(str, typeof(T));

                                // The callback's TH result is discarded; the time and offset are
                                // stored only if it returns without throwing.
                                func.Invoke(obj, streamName);  
                                lastMessageTime = DateTime.UtcNow;
                                await consumer.StoreOffset(context.Offset).ConfigureAwait(false);
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine($"{streamName}: {e.Message}");
                            }
                        }
                    });
                _consumers.Add(consumer);
                if (timeout != null)
                {
                    // The interval equals the timeout, e.g. 10 minutes: with the last message at
                    // minute 3, the check at minute 10 sees 7 minutes and keeps waiting, and the
                    // check at minute 20 sees 17 and closes the stream.
                    var timer = new System.Timers.Timer(timeout.Value.TotalMilliseconds);
                    timer.Elapsed += async (sender, e) =>
                    {
                        TimeSpan timeSinceLastMessage = DateTime.UtcNow - lastMessageTime;

                        // The list check skips closing when the consumer is already gone, e.g.
                        // after Close() was called.
                        if (timeSinceLastMessage > timeout && _consumers.FindIndex( i => i.Info.Stream == streamName) > -1)
                        {
                            timer.Stop();
                            await Close(streamName);
                        }
                    };
                    timer.Start();
                }
                
            }
            catch (Exception)
            {
                // Any setup failure waits five seconds and reruns the whole method with the same
                // arguments.
                await Task.Delay(timeDelayReconnect);
                await ReceiveStreamMessages(streamName, func, timeout);
            }
            
        }

        public async Task Close(string streamName)
        {
            // Any exception is discarded, so callers get no signal when deleting or closing fails.
            try
            {
                var found = _consumers.FindIndex(e => e.Info.Stream == streamName);
                if (found > -1)
                {
                    // Deletes the stream itself on the server, not just the subscription; a name
                    // with no listed consumer leaves the stream untouched.
                    await _streamSystem.DeleteStream(streamName);
                    await _consumers[found].Close();
                    _consumers.RemoveAt(found);
                }
                
            }
            catch (Exception)
            {

            }
        }

        public async Task Close()
        {
            // Iterates a copy because Close(streamName) removes entries from _consumers during the
            // loop.
            foreach (var consumer in _consumers.ToList())
            {
                await Close(consumer.Info.Stream);
            }
        }
    }
}
