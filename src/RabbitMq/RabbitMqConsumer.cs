/*
 * Consumes RabbitMQ messages with manual acknowledgement over one connection per instance, opened
 * in the constructor either from the given objects or from Settings. A default channel serves one
 * queue. That queue is declared lazily, by ConsumerQueueConfig, ConsumerExchangeConfig or the
 * first ReceiveMessage call, so its name and bindings must be set before consuming.
 * ReceiveMessageChannels instead opens a new channel with prefetch 1 for each queue it is given.
 * Every channel goes into a list that Close shuts before the connection. All paths end in Consume,
 * which decodes each body as UTF-8, converts it to T, calls the function and then acks, or rejects
 * without requeue when that throws.
 */
using CommonTypes;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System.Text;

namespace RabbitMq
{
    public class RabbitMqConsumer : IRabbitMqConsumer
    {
        private string queueName;
        /// <summary>
        /// False until DeclareQueue runs; WithQueueName resets it so the next consume or binding
        /// declares the new name.
        /// </summary>
        private bool queueDeclared;
        /// <summary>
        /// Declare arguments, set only by ConsumerQueueConfig and null otherwise.
        /// </summary>
        private Dictionary<string, object> arguments;
        private readonly IModel channel;
        /// <summary>
        /// Every channel opened through CreateChannel, the default one included, so that Close can
        /// shut them all.
        /// </summary>
        private readonly List<IModel> channels = new();
        public ConnectionFactory Factory { get; }
        public IConnection Connetion { get; }
        public RabbitMqConsumer(string queueName)
        {
            // A non-empty AMQP URL takes precedence; otherwise the host settings are used, and an
            // unset or non-numeric port falls back to 5672.
            if (!string.IsNullOrEmpty(Settings.AMQPUrlRabbitMq))
            {
                Factory = new ConnectionFactory() { Uri = new(Settings.AMQPUrlRabbitMq) };
            }
            else
            {
                Factory = new ConnectionFactory()
                {
                    HostName = Settings.HostNameRabbitMq,
                    Port = Settings.PortRabbitMq ?? 5672,
                    UserName = Settings.UserNameRabbitMq,
                    Password = Settings.PasswordRabbitMq,
                };
            }
            // The connection opens here, so an unreachable broker makes the constructor throw.
            Connetion = Factory.CreateConnection();
            this.queueName = queueName.ToLower();
            channel = CreateChannel();
        }
        /// <summary>
        /// Leaves queueName null, which DeclareQueue treats like an empty name unless WithQueueName
        /// or ConsumerQueueConfig sets one first.
        /// </summary>
        public RabbitMqConsumer(ConnectionFactory factory, IConnection connection)
        {
            Factory = factory;
            Connetion = connection;
            channel = CreateChannel();
        }
        public void WithQueueName(string queueName)
        {
            this.queueName = queueName.ToLower();
            queueDeclared = false;
        }
        public void ConsumerQueueConfig(string queueName, Dictionary<string, object> settingArguments)
        {
            // Unlike the constructor and WithQueueName, this keeps the name's case, and it
            // declares the queue at once with the given arguments.
            this.queueName = queueName;
            arguments = settingArguments;
            DeclareQueue();
        }
        public void ConsumerExchangeConfig(string exchangeName, string exchangeType, string exchangeRoutingKey, Dictionary<string, object> exchangeHeaders)
        {
            // The exchange is durable and never auto-deleted; declaring an existing exchange again
            // with another type or other flags makes the broker close the channel.
            channel.ExchangeDeclare(exchange: exchangeName,
                type: exchangeType,
                durable: true,
                autoDelete: false
            );
            // Binding needs the queue to exist, and a server-named queue only gets its name here.
            if (!queueDeclared)
            {
                DeclareQueue();
            }
            // A null routing key becomes empty; on a headers exchange the headers decide the match
            // and the key is ignored.
            channel.QueueBind(
                queue: queueName,
                exchange: exchangeName,
                routingKey: exchangeRoutingKey ?? string.Empty,
                arguments: exchangeHeaders
                );
        }
        public void ConsumerExchangeConfig(string exchangeName, string exchangeType, string exchangeRoutingKey)
        {
            ConsumerExchangeConfig(exchangeName, exchangeType, exchangeRoutingKey, null);
        }
        public void ConsumerExchangeConfig(string exchangeName, string exchangeType, Dictionary<string, object> exchangeHeaders)
        {
            ConsumerExchangeConfig(exchangeName, exchangeType, string.Empty, exchangeHeaders);
        }
        public Task<string> ReceiveMessage()
        {
            var firstMessage = new TaskCompletionSource<string>();
            // The consumer stays subscribed after the first message: later ones are still logged
            // and acked, and TrySetResult ignores them.
            Func<string, string> func = (string message) =>
            {
                firstMessage.TrySetResult(message);
                return message;
            };
            ConsumeQueue(func, true);
            return firstMessage.Task;
        }
        /// <summary>
        /// Returns at once after subscribing; messages arrive later on the client's own thread,
        /// without console output.
        /// </summary>
        public Task ReceiveMessage<T, TH>(Func<T, TH> func)
        {
            ConsumeQueue(func, false);
            return Task.CompletedTask;
        }
        public Task ReceiveMessageChannels(string queueName)
        {
            // With no function, each message is only written to the console and acked.
            return ReceiveMessageChannels<string, string>(queueName, null);
        }
        public Task ReceiveMessageChannels<T, TH>(string queueName, Func<T, TH> func)
        {
            return ReceiveMessageChannels(queueName, func, false, null);
        }
        public Task ReceiveMessageChannels<T, TH>(string queueName, Func<T, TH> func, bool autoDelete, Dictionary<string, object> args)
        {
            // A null function turns on console output, so the messages are at least logged.
            Consume(CreateQueueChannel(queueName, autoDelete, args), queueName, func, func == null);
            return Task.CompletedTask;
        }
        public Task ReceiveMessageChannels<T, TH>(string queueName, Func<T, TH> func, TimeSpan timeOut, Dictionary<string, object> args)
        {
            var queueChannel = CreateQueueChannel(queueName, false, args);
            var lastMessageTime = DateTime.UtcNow;
            Consume(queueChannel, queueName, (T message) =>
            {
                // Updated before the function runs, so a slow handler still counts as activity.
                lastMessageTime = DateTime.UtcNow;
                return func == null ? default : func.Invoke(message);
            }, func == null);
            // The timer fires every timeOut and deletes the queue and closes its channel once the
            // last message is more than timeOut old. With timeOut 1 s and the last message at 0 s,
            // the tick at 1 s sees about 1 s, not more, so deletion usually happens at the 2 s
            // tick.
            var timer = new System.Timers.Timer(timeOut.TotalMilliseconds);
            timer.Elapsed += (sender, e) =>
            {
                if (DateTime.UtcNow - lastMessageTime > timeOut)
                {
                    timer.Stop();
                    queueChannel.QueueDelete(queueName);
                    queueChannel.Close();
                }
            };
            timer.Start();
            return Task.CompletedTask;
        }
        public Task Close()
        {
            // Channels are closed before the connection that owns them.
            foreach (var openChannel in channels.Where(i => i.IsOpen))
            {
                openChannel.Close();
            }
            if (Connetion.IsOpen)
            {
                Connetion.Close();
            }
            return Task.CompletedTask;
        }
        private IModel CreateChannel()
        {
            var newChannel = Connetion.CreateModel();
            channels.Add(newChannel);
            return newChannel;
        }
        private IModel CreateQueueChannel(string queueName, bool autoDelete, Dictionary<string, object> args)
        {
            var queueChannel = CreateChannel();
            // Durable and not exclusive, so the queue outlives this consumer unless autoDelete or
            // arguments such as x-expires say otherwise.
            queueChannel.QueueDeclare(queue: queueName,
                durable: true,
                exclusive: false,
                autoDelete: autoDelete,
                arguments: args
            );
            // Allows one unacknowledged message at a time per channel: the next is delivered only
            // after Consume acks or rejects the current one.
            queueChannel.BasicQos(prefetchSize: 0, prefetchCount: 1, global: false);
            return queueChannel;
        }
        private void DeclareQueue()
        {
            // an empty name gets a server-named queue that lives as long as the connection
            queueName = string.IsNullOrEmpty(queueName)
                ? channel.QueueDeclare().QueueName
                : channel.QueueDeclare(queue: queueName, durable: true, exclusive: false, autoDelete: false, arguments: arguments).QueueName;
            // Set for a server-named queue too, whose generated name was just stored in queueName.
            queueDeclared = true;
        }
        private void ConsumeQueue<T, TH>(Func<T, TH> func, bool writeMessage)
        {
            if (!queueDeclared)
            {
                DeclareQueue();
            }
            Consume(channel, queueName, func, writeMessage);
        }
        private static void Consume<T, TH>(IModel consumerChannel, string queueName, Func<T, TH> func, bool writeMessage)
        {
            var consumer = new EventingBasicConsumer(consumerChannel);
            consumer.Received += (model, ea) =>
            {
                var message = Encoding.UTF8.GetString(ea.Body.ToArray());
                if (writeMessage)
                {
                    Console.WriteLine($"{queueName}: {message}");
                }
                try
                {
                    // Convert.ChangeType leaves the text as it is when T is string; a body that
                    // cannot be converted to T throws and is rejected like a handler failure.
                    func?.Invoke((T)Convert.ChangeType(message, typeof(T)));
                }
                catch (Exception)
                {
                    // a message that cannot be handled is rejected, so that the next one comes
                    consumerChannel.BasicReject(deliveryTag: ea.DeliveryTag, requeue: false);
                    // The rethrow skips the ack below, so each delivery is either acked or
                    // rejected, never both.
                    throw;
                }
                consumerChannel.BasicAck(deliveryTag: ea.DeliveryTag, multiple: false);
            };
            // autoAck false keeps each message on the broker until the ack or reject above.
            consumerChannel.BasicConsume(queue: queueName, autoAck: false, consumer: consumer);
        }
    }
}
